/*
 * Builds and runs one in-game panel that lists courses and scored rounds, or shows a hole card,
 * for the sign the player opened; its look is copied from the game's own text prompt. Opening
 * sends an ask to the server with the sign's position. Each answer comes back through Show, which
 * caches it per place and, when it matches the open sign, rebuilds the rows through Fill and Fit.
 * Buttons send text commands straight to the server, and ClickSay plus a fresh ask turn the reply
 * into status lines and new rows. Tick closes the panel and handles the server's silence, while
 * Harmony patches keep the game's cursor, hover text, hotbar, building and Escape menu out of the
 * way. The same cache feeds CardHover and TeeNumber for signs the panel is not showing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using ShieldGolf.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ShieldGolf
{
    /// <summary>The round picker, and the hole card's click panel: a panel of buttons built by
    /// copying the game's own text prompt (font, textures, material). One panel, shown at one
    /// time.
    ///
    /// It stays open on its own, since other players start and finish rounds. While it shows,
    /// the cursor is free, the hover text is blank, and the hotbar and building take no input.
    /// Walking away closes it, and so do dying, Escape, Use or reopening the sign.</summary>
    public static class RoundMenuGui
    {
        /// <summary>
        /// True only once Build has made the root and it is active.
        /// </summary>
        public static bool IsOpen
        {
            get { return _root != null && _root.activeSelf; }
        }

        public static void Open(Sign sign)
        {
            OpenKind(sign, PanelKind.Rounds);
        }

        public static void OpenCard(Sign sign)
        {
            OpenKind(sign, PanelKind.Card);
        }

        /// <summary>
        /// Any exception while opening is logged rather than thrown into the sign's interaction.
        /// </summary>
        private static void OpenKind(Sign sign, PanelKind kind)
        {
            try { OpenOrToggle(sign, kind); }
            catch (Exception e) { Plugin.Log.LogError("[shieldgolf] round menu could not open: " + e); }
        }

        private static void OpenOrToggle(Sign sign, PanelKind kind)
        {
            // Opening either kind while the panel is up closes it instead, so using a sign again
            // acts as a toggle, whichever sign or kind it is.
            if (IsOpen)
            {
                Close();
                return;
            }
            // The frame check stops the key press that just closed the panel, in Tick or by
            // toggle, from reopening it on the same frame; a null sign opens nothing.
            if (sign == null || Time.frameCount == _closeFrame) { return; }
            Player me = Player.m_localPlayer;
            // Build does real work only on the first opening; if it fails the panel stays closed
            // and the next opening tries again.
            if (me == null || !Build()) { return; }

            _kind = kind;
            SetTitle(kind == PanelKind.Card ? "Hole card" : "Scored rounds");
            _signPos = sign.transform.position;
            // The walk-away radius, measured on the ground, is at least WalkClose and never less
            // than the distance at opening: opened from 7 units away it closes beyond 7, opened
            // from 3 it closes beyond 5.
            _closeBeyond = Mathf.Max(WalkClose, Flat(me.transform.position, _signPos));
            // Recorded so Tick ignores the Use press of the opening frame.
            _openFrame = Time.frameCount;
            // Status lines and any click left from an earlier opening are cleared so their replies
            // do not show here.
            _status.Clear();
            ShowStatus();
            ForgetClick();
            // Activated before the first Fill, because Fit does nothing while the panel is hidden.
            _root.SetActive(true);

            // These start Tick's wait: if no matching answer reaches Show within AskWaitSec, the
            // placeholder is replaced by the OldServer line.
            _gotState = false;
            _askedAt = Time.time;
            // With no server, the OldServer line is shown at once and no ask is sent.
            if (TournamentClient.NoServer)
            {
                _gotState = true;
                Fill(Line(OldServer, Body));
                return;
            }
            // A placeholder until an answer for this sign's position arrives in Show.
            Fill(Line("…", Body));
            TournamentClient.AskMenu(_signPos);
        }

        private static void SetTitle(string text)
        {
            // The title may be either text component, depending on whether Build copied the game's
            // font, so both are tried.
            if (_title == null) { return; }
            TMP_Text tmp = _title.GetComponent<TMP_Text>();
            if (tmp != null) { tmp.text = text; }
            Text plain = _title.GetComponent<Text>();
            if (plain != null) { plain.text = text; }
        }

        public static void Close()
        {
            // Closing an already closed panel does nothing and leaves _closeFrame as it was.
            if (!IsOpen) { return; }
            _root.SetActive(false);
            // OpenOrToggle refuses to open again on this frame.
            _closeFrame = Time.frameCount;
            // The game's prompt is hidden only when its queued receiver is this panel's own name
            // prompt, so a prompt opened for anything else stays up; without the reflected field
            // the prompt is left alone.
            if (_prompt != null && TextInput.instance != null && TextInput.IsVisible() && QueuedReceiver != null
                && QueuedReceiver.GetValue(TextInput.instance) == _prompt)
            {
                TextInput.instance.Hide();
            }
            // Dropping the reference makes a name typed after closing do nothing, since
            // NamePrompt.SetText checks it.
            _prompt = null;
            PlayerController.SetTakeInputDelay(0.2f);
        }

        /// <summary>The server's answer: remembered as the card for its sign, and shown only
        /// while the panel is open for that sign.</summary>
        public static void Show(RoundMenuView m)
        {
            if (m == null) { return; }
            // Cached even while the panel is closed or shows another sign, so hover text and sign
            // faces stay current.
            RememberCard(m);
            // Answers for any other place are not drawn; positions within half a unit count as the
            // same sign.
            if (!IsOpen || !SamePlace(_signPos, m.X, m.Y, m.Z)) { return; }
            // A click the server has already spoken to through ClickSay ends here, when the fresh
            // rows it asked for arrive.
            if (_clickPending && _clickSaid) { _clickPending = false; }
            // Stops Tick from replacing these rows with the OldServer line.
            _gotState = true;
            Fill(_kind == PanelKind.Card ? CardRows(m) : Rows(m));
        }

        /// <summary>The last card heard for each sign, a few of them.</summary>
        private static readonly List<CachedCard> _cardCache = new List<CachedCard>();
        /// <summary>
        /// Far in the past, so the first lookup may ask at once.
        /// </summary>
        private static float _cardAskAt = -100f;
        /// <summary>
        /// The last place asked about; a different place is not held back by CardAskSec.
        /// </summary>
        private static Vector3 _cardAskPos;
        private const float CardFreshSec = 5f;
        private const float CardAskSec = 1.5f;

        /// <summary>The card's Hover: what was last heard from the server for that place, its
        /// name when nothing has arrived, and a fresh ask when it is missing or stale.</summary>
        public static string CardHover(Vector3 pos)
        {
            string text = null;
            // A missing entry gets an age past CardFreshSec, so it counts as stale.
            float age = CardFreshSec + 1f;
            for (int i = 0; i < _cardCache.Count; i++)
            {
                if (SamePlace(pos, _cardCache[i].Pos))
                {
                    text = _cardCache[i].Text;
                    age = Time.time - _cardCache[i].At;
                    break;
                }
            }
            // An ask goes out when nothing is cached or the entry is at least 5 seconds old, never
            // while the panel is open and never without a server; the throttle is shared with
            // TeeNumber. Example: after an ask at 10.0, a hover at 11.0 on the same spot sends
            // nothing, one at 11.6 sends again.
            if ((text == null || age >= CardFreshSec) && !IsOpen && !TournamentClient.NoServer
                && (Time.time - _cardAskAt >= CardAskSec || !SamePlace(pos, _cardAskPos)))
            {
                _cardAskPos = pos;
                _cardAskAt = Time.time;
                TournamentClient.AskMenu(pos);
            }
            // Until an answer arrives the hover shows the generic name.
            return text ?? "Hole card";
        }

        public static void ForgetCards()
        {
            _cardCache.Clear();
            // Resetting the ask time lets the next lookup ask at once instead of waiting out
            // CardAskSec.
            _cardAskAt = -100f;
        }

        /// <summary>The number for the sign's face, from the card last heard for that place;
        /// asked for again when it is missing or stale.</summary>
        public static string TeeNumber(Vector3 pos)
        {
            string face = null;
            // Same rule as CardHover: an absent card is treated as older than CardFreshSec.
            float age = CardFreshSec + 1f;
            for (int i = 0; i < _cardCache.Count; i++)
            {
                if (SamePlace(pos, _cardCache[i].Pos))
                {
                    face = _cardCache[i].Face;
                    age = Time.time - _cardCache[i].At;
                    break;
                }
            }
            if ((face == null || age >= CardFreshSec) && !IsOpen && !TournamentClient.NoServer
                && (Time.time - _cardAskAt >= CardAskSec || !SamePlace(pos, _cardAskPos)))
            {
                _cardAskPos = pos;
                _cardAskAt = Time.time;
                TournamentClient.AskMenu(pos);
                // A hosted world answers within the ask, so the card is read again.
                return TeeNumber(pos);
            }
            // Null while nothing has been heard for this place.
            return face;
        }

        private static void RememberCard(RoundMenuView m)
        {
            Vector3 pos = new Vector3(m.X, m.Y, m.Z);
            // Text and face are worked out once here, stamped with the time, so hovers and sign
            // faces only read the cache.
            string text = RoundMenu.CardText(m);
            CachedCard fresh = new CachedCard { Pos = pos, Text = text, Face = RoundMenu.NumberFace(m.TeeHoles), At = Time.time };
            for (int i = 0; i < _cardCache.Count; i++)
            {
                // An entry for the same place is replaced in its slot, and the sign there is
                // redrawn.
                if (SamePlace(pos, _cardCache[i].Pos)) { _cardCache[i] = fresh; SignFace.Refresh(pos); return; }
            }
            // At most eight places are kept; removal is by slot, the first in the list going, and
            // a replaced entry keeps its slot.
            if (_cardCache.Count >= 8) { _cardCache.RemoveAt(0); }
            _cardCache.Add(fresh);
            SignFace.Refresh(pos);
        }

        private static bool SamePlace(Vector3 a, Vector3 b)
        {
            // Compared as a squared distance to avoid a square root: points 0.3 apart on x and 0.4
            // on z give 0.09 + 0.16 = 0.25, just within.
            const float Near = 0.5f * 0.5f;
            float x = a.x - b.x, y = a.y - b.y, z = a.z - b.z;
            return x * x + y * y + z * z <= Near;
        }

        private static bool SamePlace(Vector3 a, float x, float y, float z)
        {
            return SamePlace(a, new Vector3(x, y, z));
        }

        /// <summary>While it is open, the game treats the player as in a menu.</summary>
        [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
        private static class InInventoryEtcPatch
        {
            /// <summary>
            /// The game acts as if a menu were open whenever the panel is up; otherwise its own
            /// answer stands.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (IsOpen) { __result = true; }
            }
        }

        /// <summary>The mouse stays free while it is open.</summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class MouseCapturePatch
        {
            private static bool Prefix()
            {
                // Returning false skips the game's mouse capture, leaving the cursor unlocked and
                // shown.
                if (!IsOpen) { return true; }
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                return false;
            }
        }

        /// <summary>No hover name under the panel.</summary>
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static class HoverTextPatch
        {
            private static void Postfix(Hud __instance)
            {
                // Runs after the game writes the hover name, so the blank wins for this frame.
                if (IsOpen && __instance.m_hoverName != null) { __instance.m_hoverName.text = ""; }
            }
        }

        /// <summary>The hotbar keys do nothing for the local player while it is open.</summary>
        [HarmonyPatch(typeof(Player), "UseHotbarItem")]
        private static class HotbarPatch
        {
            private static bool Prefix(Player __instance)
            {
                // Returning false skips the item use; other players, and any call while the panel
                // is closed, go through.
                return !IsOpen || __instance != Player.m_localPlayer;
            }
        }

        /// <summary>Building takes no input from the local player while it is open.</summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class PlacementPatch
        {
            private static void Prefix(Player __instance, ref bool takeInput)
            {
                // Only the argument changes; placement still runs, without input.
                if (IsOpen && __instance == Player.m_localPlayer) { takeInput = false; }
            }
        }

        /// <summary>The panel's own Escape consumer, for the game's Menu opening (kept small;
        /// one consumer of the key per frame is enough for whatever is open).</summary>
        [HarmonyPatch(typeof(Menu), "Show")]
        private static class MenuShowPatch
        {
            /// <summary>
            /// Menu.Show is let through unless Escape is down and either the panel is open or Tick
            /// closed it with Escape this frame. The first case covers Menu.Show running before
            /// Tick, the second after, so one Escape never both closes the panel and opens the
            /// menu.
            /// </summary>
            private static bool Prefix()
            {
                // While it is open, and on the frame it closes on the same key.
                return !ZInput.GetKeyDown(KeyCode.Escape, true)
                    || (!IsOpen && _escapeFrame != Time.frameCount);
            }
        }

        /// <summary>Closes the panel when the player walks away, dies, presses Escape or Use,
        /// and says so when the server has not answered in time.</summary>
        public static void Tick()
        {
            if (!IsOpen) { return; }
            Player me = Player.m_localPlayer;
            // No local player, a dead one, or one farther on the ground than _closeBeyond closes
            // the panel before any key is read.
            if (me == null || me.IsDead() || Flat(me.transform.position, _signPos) > _closeBeyond)
            {
                Close();
                return;
            }
            // After AskWaitSec without a matching answer, the OldServer line replaces the
            // placeholder once.
            if (!_gotState && Time.time - _askedAt > AskWaitSec)
            {
                _gotState = true;
                Fill(Line(OldServer, Body));
            }
            // While the prompt, chat or console takes typing, Escape and Use belong to it and must
            // not close the panel.
            if (TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible())
            {
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                // Marked before closing so MenuShowPatch holds the game menu back on this frame.
                _escapeFrame = Time.frameCount;
                Close();
                return;
            }
            // The Use press of the opening frame is the one that opened the panel and would
            // otherwise close it at once.
            if (ZInput.GetButtonDown("Use") && Time.frameCount != _openFrame) { Close(); }
        }

        /// <summary>Distance on the ground; the sign aims from above as well as across.</summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            // Height is dropped so a sign reached from above or below measures only the walk
            // across.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>A click goes straight to the server; the rows come back with the answer, so
        /// what this sees is the server's rules, not a guess of them here.</summary>
        private static void Click(string text)
        {
            // Earlier status lines go, so the reply to this click stands alone.
            _status.Clear();
            ShowStatus();
            SendClick(text);
        }

        private static void SendClick(string text)
        {
            // _clickPending lets ClickSay accept the reply; Show ends the pending click once
            // _clickSaid is also set.
            _clickPending = true;
            _clickSaid = false;
            _clickAt = Time.time;
            TournamentClient.SendAdmin(text);
        }

        public static void ForgetClick()
        {
            _clickPending = _clickSaid = false;
            // The click time is pushed far back so ClickSayWindowSec no longer admits a late
            // reply.
            _clickAt = -100f;
        }

        /// <summary>The server's word on a click of this panel's: shown as status, and the
        /// rounds asked for again.</summary>
        public static void ClickSay(string text)
        {
            // A reply counts when a click is pending or the last one was sent under
            // ClickSayWindowSec ago.
            if (!_clickPending && Time.time - _clickAt > ClickSayWindowSec) { return; }
            // A reply for a panel that has since closed is dropped with its click.
            if (!IsOpen)
            {
                ForgetClick();
                return;
            }
            _clickSaid = true;
            Status(text);
            // Asked again so the rows show the click's outcome; that answer ends the pending click
            // in Show.
            TournamentClient.AskMenu(_signPos);
        }

        /// <summary>Naming a new round: the game's own text prompt, asking for a name; blank
        /// means a random one.</summary>
        private sealed class NamePrompt : TextReceiver
        {
            private readonly string _course;

            public NamePrompt(string course)
            {
                _course = course;
            }

            public string GetText()
            {
                // The prompt starts empty each time.
                return "";
            }

            public void SetText(string text)
            {
                // Only the prompt this panel opened, and only while its panel is still up.
                if (this != _prompt || !IsOpen) { return; }
                // Cleared first, so a second SetText from the same prompt sends nothing.
                _prompt = null;
                // Example: "  Sunday  " for course 3 sends "create 3 Sunday"; blank or null sends
                // "create 3".
                string name = (text ?? "").Trim();
                Click(name.Length == 0 ? "create " + _course : "create " + _course + " " + name);
            }
        }

        /// <summary>
        /// The one name prompt whose text is acted on; replaced by each AskName and cleared by
        /// Close.
        /// </summary>
        private static NamePrompt _prompt;

        /// <summary>A new round asks for its name (blank means a random one) through a prompt
        /// put up the same way the game's own text prompts are — and when that prompt is not
        /// there, the round is made with a random name, the click just done. What joins a
        /// round has no name to ask for.</summary>
        private static void AskName(int course)
        {
            // Invariant culture keeps the number in plain digits whatever the locale.
            string n = course.ToString(CultureInfo.InvariantCulture);
            if (TextInput.instance == null)
            {
                Click("create " + n);
                return;
            }
            _prompt = new NamePrompt(n);
            // A later AskName replaces _prompt, so an older prompt's answer is ignored.
            TextInput.instance.RequestText(_prompt, NameTopic, NameLimit);
        }

        /// <summary>Puts the new rows where the old were; each row builds its own, so a new list
        /// simply replaces the old. No long-lived reference to any of them, so no Destroy of
        /// a tracked object.</summary>
        private static void Fill(Func<Transform, GameObject> row)
        {
            Fill(new List<Func<Transform, GameObject>> { row });
        }

        private static void Fill(List<Func<Transform, GameObject>> rows)
        {
            // Before Build has made the body there is nowhere to put rows.
            if (_body == null) { return; }
            foreach (Transform child in _body.transform)
            {
                // Destroy takes effect only at the end of the frame, so old rows are hidden first
                // to keep them out of the layout Fit rebuilds at once.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            foreach (Func<Transform, GameObject> row in rows) { row(_body.transform); }
            // The row count changes the size, so the panel is fitted again.
            Fit();
        }

        /// <summary>The panel grows with full rounds laid out; below this it is scaled to the
        /// screen, so nothing that is there is ever cut off.</summary>
        private static void Fit()
        {
            // Hidden or unbuilt panels are not measured, which is why OpenOrToggle activates the
            // root before filling.
            if (!IsOpen || _panel == null) { return; }
            // A previous scale must not feed the height being measured.
            _panel.localScale = Vector3.one;
            // Settles the layout groups and size fitter now, so the size read below belongs to the
            // new rows.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_panel);
            // Room is the root's size less ScreenMargin on every side.
            Vector2 avail = ((RectTransform)_root.transform).rect.size - new Vector2(ScreenMargin, ScreenMargin) * 2f;
            Vector2 size = _panel.rect.size;
            // The scale only shrinks and the smaller axis wins: with 1000 units of room and a
            // 1250-unit panel it becomes 0.8, while a 600-unit panel stays at 1.
            float scale = 1f;
            if (size.x > 0f && avail.x > 0f) { scale = Mathf.Min(scale, avail.x / size.x); }
            if (size.y > 0f && avail.y > 0f) { scale = Mathf.Min(scale, avail.y / size.y); }
            _panel.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>A line of text with a button after it; a long label gets a wider button.</summary>
        private static Func<Transform, GameObject> Row(string text, string label, Action onClick)
        {
            const float ButtonWide = 308f;
            // Built later, when Fill calls it with the body as parent.
            return parent =>
            {
                var row = New("row", parent);
                var group = row.AddComponent<HorizontalLayoutGroup>();
                group.spacing = 10f;
                group.childAlignment = TextAnchor.MiddleLeft;
                group.childControlWidth = group.childControlHeight = true;
                group.childForceExpandWidth = group.childForceExpandHeight = false;
                var t = MakeText(row.transform, text ?? "", RowSize, Body);
                // The text takes whatever width the button leaves.
                t.AddComponent<LayoutElement>().flexibleWidth = 1f;
                // A null label gives a text-only row; Rows uses this to hide buttons from a player
                // already in a round.
                if (label != null)
                {
                    // Labels longer than WideLabelLength get the wide button: "New round" (9
                    // characters) uses ButtonWidth, "Leave — abandons your round" (27) uses 308.
                    MakeButton(row.transform, label, onClick, label.Length > WideLabelLength ? ButtonWide : ButtonWidth);
                }
                return row;
            };
        }

        /// <summary>A line of text alone.</summary>
        private static Func<Transform, GameObject> Line(string text, Color color)
        {
            return parent => MakeText(parent, text, RowSize, color);
        }

        /// <summary>How many more rounds there are than the list shows.</summary>
        private static string More(int n)
        {
            // Example: 4 gives "and 4 more (round list)".
            return "and " + n.ToString(CultureInfo.InvariantCulture) + " more (round list)";
        }

        private static List<Func<Transform, GameObject>> CardRows(RoundMenuView m)
        {
            List<Func<Transform, GameObject>> rows = new List<Func<Transform, GameObject>>();
            // With no holes listed, the whole card text is the one line.
            if (m.TeeHoles.Count == 0) { rows.Add(Line(RoundMenu.CardText(m), Body)); return rows; }
            foreach (MenuHole hole in m.TeeHoles) { rows.Add(Line(hole.Line, Body)); }
            return rows;
        }

        private static List<Func<Transform, GameObject>> Rows(RoundMenuView m)
        {
            List<Func<Transform, GameObject>> rows = new List<Func<Transform, GameObject>>();
            // A null MineName means no round of one's own; only then are New round and Join
            // offered.
            bool free = m.MineName == null;
            // Anything but the open list carries only its reason.
            if (m.Kind != RoundMenuKind.Courses)
            {
                // Without a reason, such a list shows nothing above the player's own round.
                if (m.Reason != null) { rows.Add(Line(m.Reason, Body)); }
            }
            else
            {
                foreach (CourseOffer c in m.Courses)
                {
                    // Copied to a local so each button's closure keeps its own course number.
                    int course = c.Number;
                    rows.Add(Line(c.Name, Heading));
                    rows.Add(Row(c.Line, free ? "New round" : null, () => AskName(course)));
                }
                // The heading also appears when only the count beyond the list is non-zero.
                if (m.Open.Count > 0 || m.OpenMore > 0)
                {
                    rows.Add(Line("Open rounds", Heading));
                    foreach (MenuRound r in m.Open)
                    {
                        string roundName = r.Name;
                        List<string> people = new List<string>();
                        foreach (MenuPlayer f in r.Players) { people.Add(f.Name); }
                        rows.Add(Row(r.Name + " · " + r.Creator + " · " + string.Join(", ", people.ToArray()),
                            free ? "Join" : null, () => Click("join " + roundName)));
                    }
                    if (m.OpenMore > 0) { rows.Add(Line(More(m.OpenMore), Dim)); }
                }
                if (m.UnderWay.Count > 0 || m.UnderWayMore > 0)
                {
                    rows.Add(Line("Under way", Heading));
                    foreach (MenuRound r in m.UnderWay)
                    {
                        string text = r.Name;
                        foreach (MenuPlayer f in r.Players)
                        {
                            // Only players on a hole above zero, or finished, get a line; any
                            // other status is left out.
                            if (f.Status == CardStatus.Playing && f.Hole > 0)
                            {
                                text += "\n   " + f.Name + " · hole " + f.Hole.ToString(CultureInfo.InvariantCulture)
                                    + " · " + Scorecard.ToParText(f.ToPar);
                            }
                            else if (f.Status == CardStatus.Finished)
                            {
                                text += "\n   " + f.Name + " · finished"
                                    + " · " + Scorecard.ToParText(f.ToPar);
                            }
                        }
                        rows.Add(Line(text, Body));
                    }
                    if (m.UnderWayMore > 0) { rows.Add(Line(More(m.UnderWayMore), Dim)); }
                }
            }
            if (!free)
            {
                rows.Add(Line("You are in " + m.MineName + (m.MineWhere != null ? " (" + m.MineWhere + ")." : "."), Body));
                // "not started" is the one case with the short label; otherwise the label warns of
                // abandoning and, being long, gets the wide button.
                rows.Add(Row(null, m.MineWhere == "not started" ? "Leave"
                    : "Leave — abandons your round", () => Click("leave")));
            }
            return rows;
        }

        /// <summary>Shows the status lines under the rounds; hidden while there are none.</summary>
        private static void ShowStatus()
        {
            // Lines are joined oldest first.
            string text = string.Join("\n", _status.ToArray());
            TMP_Text tmp = _statusText as TMP_Text;
            if (tmp != null) { tmp.text = text; }
            Text plain = _statusText as Text;
            if (plain != null) { plain.text = text; }
            // An empty status line would still cost a row of height.
            if (_statusText != null) { _statusText.gameObject.SetActive(text.Length > 0); }
            // Showing or hiding the line changes the height, so the panel is fitted again.
            Fit();
        }

        private static GameObject New(string name, Transform parent)
        {
            // Made with a RectTransform so layout groups can size it.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            if (parent != null) { go.layer = parent.gameObject.layer; }
            return go;
        }

        private static GameObject MakeText(Transform parent, string text, float size, Color color)
        {
            GameObject go = New("text", parent);
            // TextMesh Pro is used only with the font copied from the game's prompt; otherwise
            // legacy Text with PlainFont stands in.
            if (_font != null)
            {
                var t = go.AddComponent<TextMeshProUGUI>();
                t.font = _font;
                if (_fontMaterial != null) { t.fontSharedMaterial = _fontMaterial; }
                t.fontSize = size;
                t.color = color;
                // Rich text is off so server-supplied names show as typed.
                t.richText = false;
                t.textWrappingMode = TextWrappingModes.Normal;
                t.alignment = TextAlignmentOptions.Left;
                // Text catches no clicks, leaving them to the buttons.
                t.raycastTarget = false;
                t.text = text;
            }
            else
            {
                var t = go.AddComponent<Text>();
                t.font = PlainFont();
                // Legacy Text takes a whole size, so the float is rounded.
                t.fontSize = Mathf.RoundToInt(size);
                t.color = color;
                t.supportRichText = false;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.alignment = TextAnchor.MiddleLeft;
                t.raycastTarget = false;
                t.text = text;
            }
            return go;
        }

        /// <summary>The game's own button, copied whole (both textures' states, its sound and
        /// animations) and stripped of its gamepad parts. Right for the panel; a stock button
        /// otherwise.</summary>
        private static GameObject MakeButton(Transform parent, string label, Action onClick, float width)
        {
            GameObject button;
            if (_buttonTemplate != null)
            {
                button = UnityEngine.Object.Instantiate(_buttonTemplate, parent, false);
                // Copies of the inactive template come out inactive, hence the activation.
                button.SetActive(true);
                TMP_Text t = button.GetComponentInChildren<TMP_Text>(true);
                if (t != null) { t.text = label; }
            }
            else
            {
                button = New("button", parent);
                var img = button.AddComponent<Image>();
                img.color = new Color(0.25f, 0.19f, 0.13f, 0.95f);
                button.AddComponent<Button>();
                GameObject tg = MakeText(button.transform, label, ButtonTextSize, Heading);
                RectTransform tr = (RectTransform)tg.transform;
                tr.anchorMin = Vector2.zero;
                tr.anchorMax = Vector2.one;
                tr.offsetMin = tr.offsetMax = Vector2.zero;
                Text plain = tg.GetComponent<Text>();
                if (plain != null) { plain.alignment = TextAnchor.MiddleCenter; }
                TMP_Text tmp = tg.GetComponent<TMP_Text>();
                if (tmp != null) { tmp.alignment = TextAlignmentOptions.Center; }
            }
            // Every button gets its action through this wrapper, which logs an exception instead
            // of letting it escape the UI event.
            button.GetComponent<Button>().onClick.AddListener(() =>
            {
                try { onClick(); }
                catch (Exception e) { Plugin.Log.LogError("[shieldgolf] round menu click failed: " + e); }
            });
            // A copied button may already carry a LayoutElement; it is reused rather than doubled.
            LayoutElement le = button.GetComponent<LayoutElement>();
            if (le == null) { le = button.AddComponent<LayoutElement>(); }
            // Minimum and preferred sizes match, so the layout neither shrinks nor grows the
            // button.
            le.preferredWidth = le.minWidth = width;
            le.preferredHeight = le.minHeight = ButtonHeight;
            le.flexibleWidth = 0f;
            return button;
        }

        private static Font PlainFont()
        {
            if (_plainFont != null) { return _plainFont; }
            // A missing built-in font throws ArgumentException, logged only at debug level.
            try { _plainFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch (ArgumentException e) { Plugin.Log.LogDebug("[shieldgolf] round menu: " + e.Message + "; using the OS font"); }
            if (_plainFont == null) { _plainFont = Font.CreateDynamicFontFromOSFont("Arial", 18); }
            return _plainFont;
        }

        private const string OldServer = "The host or server does not offer scored rounds (no ShieldGolf there, or another version).";
        private const string NameTopic = "Round name (leave blank for a random one)";
        /// <summary>
        /// Passed to the game's prompt as its length limit.
        /// </summary>
        private const int NameLimit = 40;
        private const int MaxStatusLines = 3;

        private static readonly Color Heading = new Color(1f, 0.72f, 0.36f);
        private static readonly Color Body = new Color(0.92f, 0.9f, 0.86f);
        private static readonly Color Dim = new Color(0.7f, 0.68f, 0.64f);

        /// <summary>One canvas over everything, the prompt's own sorting lifted past it.</summary>
        private const int SortingOrder = 1050;
        /// <summary>
        /// Only the width is fixed; the height comes from the size fitter.
        /// </summary>
        private const float PanelWidth = 620f;
        private const float ButtonWidth = 140f;
        private const float ButtonHeight = 36f;
        private const float ScreenMargin = 40f;
        /// <summary>How far on the ground the player may walk from the sign at least.</summary>
        private const float WalkClose = 5f;
        private static GameObject _root;
        private static GameObject _body;
        /// <summary>The game's own button (Take all), copied once as the template for every
        /// button here; a fresh button gets neither the game's frame textures nor its sound.</summary>
        private static GameObject _buttonTemplate;

        private static GameObject _title;

        /// <summary>The panel, scaled to fit the screen.</summary>
        private static RectTransform _panel;
        /// <summary>The last few things said about clicks of its own, so it cannot grow without bound.</summary>
        private static readonly List<string> _status = new List<string>();
        /// <summary>The server's refusal of a click, when it has sent one: the panel's own text.</summary>
        private static Component _statusText;

        /// <summary>Which panel is up: the rounds list or the hole card.</summary>
        private enum PanelKind { Rounds, Card }
        /// <summary>
        /// Set at each opening; Show uses it to choose card rows or round rows.
        /// </summary>
        private static PanelKind _kind;
        /// <summary>
        /// Both frames start at -1, a frame never current.
        /// </summary>
        private static int _openFrame = -1;
        private static int _closeFrame = -1;
        /// <summary>
        /// Frame on which Escape closed the panel; read by MenuShowPatch.
        /// </summary>
        private static int _escapeFrame = -1;
        private struct CachedCard { public Vector3 Pos; public string Text; public string Face; public float At; }
        /// <summary>
        /// Answers and the walk-away check compare against this position.
        /// </summary>
        private static Vector3 _signPos;
        private static float _closeBeyond;
        private static float _askedAt;
        /// <summary>
        /// True once a matching answer arrived or the OldServer line was shown.
        /// </summary>
        private static bool _gotState;
        private static TMP_FontAsset _font;
        private static Material _fontMaterial;
        private static Image _panelSource;
        /// <summary>
        /// Keeps the fallback warning to one log line.
        /// </summary>
        private static bool _fallbackWarned;
        private static Font _plainFont;

        /// <summary>Whether the panel could be built: the prompt's widgets found, and a root
        /// put up with a title strip and a row to close. A missing piece leaves a plain panel
        /// rather than none; only a failure below loses the whole build.</summary>
        private static bool Build()
        {
            // Built once; later openings reuse the same root.
            if (_root != null) { return true; }
            try
            {
                // The look is copied from the game's own text prompts; a back that is not there
                // (or no prompt widget at all) leaves a plain panel of Arial rather than none.
                _font = null;
                _fontMaterial = null;
                _panelSource = null;
                _buttonTemplate = null;
                // The copied look was cleared above, so a retry after a failed build starts from
                // nothing.
                TextInput prompt = TextInput.instance;
                InventoryGui inventory = InventoryGui.instance;
                // The panel goes under the root canvas of the prompt's panel, found even while
                // that panel is inactive.
                Canvas promptCanvas = prompt != null && prompt.m_panel != null ? prompt.m_panel.GetComponentInParent<Canvas>(true) : null;
                Transform parent = promptCanvas != null ? promptCanvas.rootCanvas.transform : null;
                if (prompt != null && prompt.m_topic != null && prompt.m_topic.font != null)
                {
                    _font = prompt.m_topic.font;
                    _fontMaterial = prompt.m_topic.fontSharedMaterial;
                }
                if (prompt != null && prompt.m_panel != null)
                {
                    _panelSource = prompt.m_panel.GetComponent<Image>();
                }
                // The full look needs every piece: a parent canvas, the font, the prompt's back
                // image and the inventory's Take all button.
                bool full = parent != null && _font != null && _panelSource != null && inventory != null
                    && inventory.m_takeAllButton != null;
                if (!full)
                {
                    // Warned once.
                    if (!_fallbackWarned)
                    {
                        Plugin.Log.LogWarning("[shieldgolf] round menu: the game's text prompt, font or inventory button is missing; using a plain panel");
                    }
                    _fallbackWarned = true;
                    // On fallback every copied piece is dropped together and the root has no
                    // parent, so the look is all plain rather than mixed.
                    parent = null;
                    _font = null;
                    _panelSource = null;
                }

                _root = New("ShieldGolfRoundMenu", parent);
                _root.SetActive(false);
                _root.transform.SetAsFirstSibling();
                RectTransform rt = (RectTransform)_root.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                var canvas = _root.AddComponent<Canvas>();
                // A canvas at the top needs its own overlay mode and scaler; nested, it renders
                // with its parent.
                if (parent == null || canvas.isRootCanvas)
                {
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    // With matchWidthOrHeight at 1, scaling follows screen height against 1080.
                    scaler.referenceResolution = new Vector2(1920f, 1080f);
                    scaler.matchWidthOrHeight = 1f;
                }
                // Override sorting makes SortingOrder decide the draw order instead of the
                // parent's.
                canvas.overrideSorting = true;
                canvas.sortingOrder = SortingOrder;
                // The prompt's own sorting is lifted past the panel's, so a round name asked for
                // while the panel is up shows in front of it and takes its clicks.
                if (prompt != null && prompt.m_panel != null)
                {
                    Canvas lifted = prompt.m_panel.GetComponent<Canvas>();
                    if (lifted == null)
                    {
                        lifted = prompt.m_panel.AddComponent<Canvas>();
                        prompt.m_panel.AddComponent<GraphicRaycaster>();
                    }
                    lifted.overrideSorting = true;
                    lifted.sortingOrder = SortingOrder + 1;
                }
                // Without a raycaster the buttons would receive no clicks.
                _root.AddComponent<GraphicRaycaster>();

                if (full)
                {
                    GameObject src = inventory.m_takeAllButton.gameObject;
                    // The template sits inactive under the root and MakeButton copies it for each
                    // button.
                    _buttonTemplate = UnityEngine.Object.Instantiate(src, _root.transform, false);
                    _buttonTemplate.name = "button";
                    _buttonTemplate.SetActive(false);
                    // DestroyImmediate strips the gamepad parts now, before any copy is made.
                    foreach (UIGamePad pad in _buttonTemplate.GetComponentsInChildren<UIGamePad>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(pad);
                    }
                    Transform hint = _buttonTemplate.transform.Find("gamepad_hint");
                    if (hint != null) { UnityEngine.Object.DestroyImmediate(hint.gameObject); }
                    // The copy's own listeners still point at the inventory; a fresh event drops them.
                    _buttonTemplate.GetComponent<Button>().onClick = new Button.ButtonClickedEvent();
                    // Labels may grow up to 18.
                    TMP_Text tt = _buttonTemplate.GetComponentInChildren<TMP_Text>(true);
                    if (tt != null) { tt.fontSizeMax = 18f; }
                }

                GameObject panel = New("panel", _root.transform);
                _panel = (RectTransform)panel.transform;
                _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0.5f, 0.5f);
                // A height of 0 is replaced by the fitter's preferred height.
                _panel.sizeDelta = new Vector2(PanelWidth, 0f);
                var bg = panel.AddComponent<Image>();
                // The back copies the prompt's sprite, type, material, colour and pixels per unit;
                // otherwise it is a flat dark colour.
                if (_panelSource != null)
                {
                    bg.sprite = _panelSource.sprite;
                    bg.type = _panelSource.type;
                    bg.material = _panelSource.material;
                    bg.color = _panelSource.color;
                    bg.pixelsPerUnitMultiplier = _panelSource.pixelsPerUnitMultiplier;
                }
                else
                {
                    bg.color = new Color(0.12f, 0.10f, 0.08f, 0.94f);
                }
                var vlg = panel.AddComponent<VerticalLayoutGroup>();
                vlg.padding = new RectOffset(32, 32, 24, 24);
                vlg.spacing = 8f;
                vlg.childControlHeight = vlg.childControlWidth = true;
                vlg.childForceExpandWidth = true;
                vlg.childForceExpandHeight = false;
                // Height follows content; Fit then scales it down when the screen is too small.
                panel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                _title = MakeText(panel.transform, "Scored rounds", TitleSize, Heading);
                TMP_Text centered = _title.GetComponent<TMP_Text>();
                if (centered != null) { centered.alignment = TextAlignmentOptions.Center; }
                Text centeredPlain = _title.GetComponent<Text>();
                if (centeredPlain != null) { centeredPlain.alignment = TextAnchor.MiddleCenter; }

                // Fill replaces every child of this object; title, status and Back row sit outside
                // it and stay.
                _body = New("body", panel.transform);
                var bodyLayout = _body.AddComponent<VerticalLayoutGroup>();
                bodyLayout.spacing = 6f;
                bodyLayout.childControlHeight = bodyLayout.childControlWidth = true;
                bodyLayout.childForceExpandWidth = true;
                bodyLayout.childForceExpandHeight = false;

                // The status line, empty until a click is answered.
                GameObject status = MakeText(panel.transform, "", 16f, Heading);
                // Whichever text type was made is kept as a Component, which ShowStatus tries both
                // ways.
                _statusText = status.GetComponent<TMP_Text>();
                if (_statusText == null) { _statusText = status.GetComponent<Text>(); }

                // One row with Back on it: the only way out that is not a keystroke or walking
                // away.
                GameObject backRow = New("back", panel.transform);
                var backLayout = backRow.AddComponent<HorizontalLayoutGroup>();
                backLayout.childAlignment = TextAnchor.MiddleCenter;
                backLayout.childControlHeight = backLayout.childControlWidth = true;
                backLayout.childForceExpandHeight = backLayout.childForceExpandWidth = false;
                MakeButton(backRow.transform, "Back", Close, ButtonWidth);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[shieldgolf] round menu could not be built: " + e);
                // A partly built root is destroyed and _root cleared so the next opening builds
                // again.
                if (_root != null) { UnityEngine.Object.Destroy(_root); }
                _root = null;
                _title = null;
                return false;
            }
        }

        /// <summary>Text sizes, and the label length past which a button is made wide.</summary>
        private const float TitleSize = 26f;
        private const float RowSize = 18f;
        private const float ButtonTextSize = 18f;
        /// <summary>
        /// Compared with a label's length in characters in Row.
        /// </summary>
        private const float WideLabelLength = 12f;

        /// <summary>When that ask's answer has not come, say so rather than leaving '…'.</summary>
        private const float AskWaitSec = 5f;

        /// <summary>How long after a click its answer is still taken as one, once the click
        /// is no longer pending.</summary>
        private const float ClickSayWindowSec = 2f;

        /// <summary>Adds a status line; past a few lines the oldest go.</summary>
        public static void Status(string text)
        {
            // Null or empty text adds nothing.
            if (string.IsNullOrEmpty(text)) { return; }
            _status.Add(text);
            // Example: with three lines shown, a fourth pushes out the oldest.
            if (_status.Count > MaxStatusLines) { _status.RemoveAt(0); }
            ShowStatus();
        }

        /// <summary>
        /// Looked up once by reflection; when the game's TextInput has no such field this is null
        /// and Close leaves the prompt alone.
        /// </summary>
        private static readonly FieldInfo QueuedReceiver = AccessTools.Field(typeof(TextInput), "m_queuedSign");

        /// <summary>A click sent and not yet answered, and whether the server has said
        /// anything about it.</summary>
        private static bool _clickPending;
        /// <summary>
        /// Set by ClickSay; Show ends the pending click only once this is true.
        /// </summary>
        private static bool _clickSaid;
        /// <summary>When the last click was sent.</summary>
        private static float _clickAt = -100f;
    }
}
