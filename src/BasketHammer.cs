using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ShieldGolf.Core;

namespace ShieldGolf
{
    public class BasketStandIn : MonoBehaviour
    {
        public int Design; // 1..9
    }

    public static class BasketHammer
    {
        private static GameObject _holder;
        /// <summary>
        /// Set when no basket could be laid out or when an exception escapes. After that, Tick
        /// returns at once on every call.
        /// </summary>
        private static bool _failed;        // never retry

        public static void Tick(Player p)
        {
            if (_failed || p == null || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                return;
            }
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            // Any missing link in this chain gives null, and the check below then returns.
            var table = hammer == null ? null : hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (table == null || (StandIns.Count > 0 && StandIns.All(table.m_pieces.Contains)))
            {
                return;
            }
            try
            {
                if (StandIns.Count == 0)
                {
                    Make();
                }
                if (StandIns.Count == 0)
                {
                    // StandIns is still empty after Make, which means every design failed to
                    // resolve or threw.
                    _failed = true;
                    Plugin.Log.LogWarning("[shieldgolf] hammer: no disc basket could be laid out, none in the Misc tab");
                    return;
                }
                foreach (var standIn in StandIns)
                {
                    if (!table.m_pieces.Contains(standIn))
                    {
                        table.m_pieces.Add(standIn);
                    }
                }
                // Invoked with no arguments. If reflection did not find the method, UpdateKnown is
                // null and ?. skips the call.
                UpdateKnown?.Invoke(p, null);
                Plugin.Log.LogInfo($"[shieldgolf] hammer: {StandIns.Count} disc baskets in the Misc tab");
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError($"[shieldgolf] hammer baskets failed, use discbasket instead: {e}");
            }
        }

        private static void Make()
        {
            _holder = new GameObject("shieldgolf_basket_standins");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            foreach (var design in Order)
            {
                try
                {
                    if (!BasketCommand.TryResolve(design, out var pieces, out var layout, out var why))
                    {
                        Plugin.Log.LogWarning($"[shieldgolf] hammer: basket {design} left out, no building piece called {why}");
                        continue;
                    }
                    StandIns.Add(StandIn(design, pieces, layout));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[shieldgolf] hammer: basket {design} left out: {e.Message}");
                }
            }
        }

        // One piece that looks like the whole basket: the anchor part's prefab, with the other
        // parts hung under it as bare models.
        private static GameObject StandIn(int design, Dictionary<string, Piece> pieces, List<BasketPart> layout)
        {
            // layout[0] is the anchor. Its prefab is cloned whole, keeping its Piece component, so
            // the clone stays a placeable piece; every other part becomes a bare model under it.
            var anchor = layout[0];
            var anchorPiece = pieces[anchor.Prefab];
            var root = UnityEngine.Object.Instantiate(anchorPiece.gameObject, _holder.transform);
            root.name = "shieldgolf_basket" + design;
            // Undoes the anchor's yaw so offsets are expressed in the anchor's own frame. For
            // example, with an anchor yaw of 90, a part 1 m along +X from the anchor's pivot ends
            // up at local (0, 0, 1).
            var turn = Quaternion.Euler(0f, -anchor.Yaw, 0f);
            for (int i = 1; i < layout.Count; i++)
            {
                var part = layout[i];
                var child = UnityEngine.Object.Instantiate(pieces[part.Prefab].gameObject, root.transform);
                child.name = part.Prefab;
                var offset = new Vector3(part.Pivot.X - anchor.Pivot.X, part.Pivot.Y - anchor.Pivot.Y, part.Pivot.Z - anchor.Pivot.Z);
                child.transform.localPosition = turn * offset;
                // Gives the part's rotation relative to the anchor. Pitch is the right-hand
                // factor, so it is applied first, about the part's X axis, and the yaw difference
                // is applied after it.
                child.transform.localRotation = Quaternion.Euler(0f, part.Yaw - anchor.Yaw, 0f) * Quaternion.Euler(part.Pitch, 0f, 0f);
                StripToModel(child);
            }
            var piece = root.GetComponent<Piece>();
            piece.m_name = Titles[design];
            piece.m_description = Blurbs[design] + " Place it by its pole. Built from ordinary pieces; removing any of them with the hammer takes down the whole basket.";
            // Uses an embedded PNG when one loads, and otherwise the anchor piece's icon.
            piece.m_icon = Icon(design) ?? anchorPiece.m_icon;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = (Piece.UsageTagFlags)1;
            // Builds one requirement per entry of BasketCommand.Cost, using the amount it gives
            // for that item.
            piece.m_resources = BasketCommand.Cost(layout, pieces)
                .Select(kv => new Piece.Requirement { m_resItem = kv.Key, m_amount = kv.Value, m_recover = true })
                .ToArray();
            // The marker goes on last, once the piece is fully set up.
            root.AddComponent<BasketStandIn>().Design = design;
            return root;
        }

        /// <summary>
        /// The order in which designs are built and appended to the hammer's list. Each value is
        /// also an index into Titles and Blurbs, where entry 0 is empty and never used.
        /// </summary>
        private static readonly int[] Order = { 5, 6, 7, 8, 9, 1, 2, 3, 4 };
        private static readonly string[] Titles =
        {
            "",
            "Disc basket: iron funnel",
            "Disc basket: iron tray",
            "Disc basket: gallows",
            "Disc basket: backboard",
            "Disc basket: wood funnel",
            "Disc basket: wood ring",
            "Disc basket: small wood ring",
            "Disc basket: light wood ring",
            "Disc basket: lowered light wood ring",
        };
        private static readonly string[] Blurbs =
        {
            "",
            "Iron crown and chains over a thatch funnel that slides a shield to the pole.",
            "A flat iron tray on a pole, with a rim and a crossed crown.",
            "An iron tray hanging from a curtain of iron poles between two posts.",
            "A thatch funnel with a wooden wall behind it: bank it off the wall.",
            "Wood crown and wooden chains over a thatch funnel. No iron needed.",
            "A round basket: a ring of wood beams on a tray sloping to the pole, a spoked top with log chains leaning in to the pole. No iron needed.",
            "The wood ring's harder little sister: 3.6 m across, its top set low, sixteen short log chains ending at the rim. No iron needed.",
            "An hourglass of eight slanted logs crossing beside the pole, a wide band over their tops: the whole tray is open under it. No iron needed.",
            "The light wood ring a metre deep in the ground: its tray at knee height. No iron needed.",
        };

        /// <summary>
        /// Null when reflection does not find the method; Tick then skips the call.
        /// </summary>
        private static readonly MethodInfo UpdateKnown =
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");

        /// <summary>
        /// Filled only by Make and kept for the life of the process. Tick compares it with the
        /// hammer's list on every call.
        /// </summary>
        private static readonly List<GameObject> StandIns = new List<GameObject>();

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlacePiecePatch
        {
            private static bool Prefix(Player __instance, Piece piece, Vector3 pos, Quaternion rot, bool cheated)
            {
                var stand = piece == null ? null : piece.GetComponent<BasketStandIn>();
                if (stand == null)
                {
                    return true;
                }
                try
                {
                    if (!BasketCommand.TryResolve(stand.Design, out var pieces, out var layout, out var why))
                    {
                        Plugin.Log.LogError($"[shieldgolf] hammer: basket {stand.Design} not built, no building piece called {why}");
                    }
                    else
                    {
                        // Converts the cursor's position and rotation into the origin and facing
                        // that PlaceParts expects.
                        Anchor(layout[0], pos, rot, out var origin, out var facing);
                        BasketCommand.PlaceParts(
                            __instance, stand.Design, pieces, layout,
                            origin, facing, cheated);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[shieldgolf] hammer: basket not built: {e}");
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static class RemovePiecePatch
        {
            /// <summary>
            /// Passed to RemoveBasket together with the position of the removed piece.
            /// </summary>
            private const float HammerReach = 10f;

            /// <summary>
            /// Reads the player's private removal mask, so the ray below hits what the hammer's own
            /// removal ray would hit.
            /// </summary>
            private static readonly AccessTools.FieldRef<Player, int> RemoveMask =
                AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");

            internal sealed class Target
            {
                public Piece Piece;
                public long Id;
                public Vector3 At;
            }

            /// <summary>
            /// Runs before the game removes anything. It casts a 50 m ray from the camera with the
            /// removal mask and asks BasketCommand for the basket id of the piece that was hit; 0
            /// means the piece is not part of a basket. Harmony hands __state to the postfix, and
            /// it stays null when there is nothing to do.
            /// </summary>
            private static void Prefix(Player __instance, out Target __state)
            {
                __state = null;
                try
                {
                    var cam = GameCamera.instance;
                    if (cam == null || !Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 50f, RemoveMask(__instance)))
                    {
                        return;
                    }
                    var piece = hit.collider.GetComponentInParent<Piece>();
                    var id = BasketCommand.BasketId(piece);
                    if (id != 0)
                    {
                        // The piece and its position are captured now, because the game's removal
                        // may destroy the piece.
                        __state = new Target { Piece = piece, Id = id, At = piece.transform.position };
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[shieldgolf] hammer: basket lookup failed: {e}");
                }
            }

            /// <summary>
            /// Acts only when the game reports a removal (__result) and the prefix found a basket.
            /// The logged count adds 1 for the piece the hammer itself removed.
            /// </summary>
            private static void Postfix(bool __result, Target __state)
            {
                if (!__result || __state == null)
                {
                    return;
                }
                try
                {
                    var removed = BasketCommand.RemoveBasket(__state.Id, __state.At, __state.Piece, HammerReach);
                    Plugin.Log.LogInfo($"[shieldgolf] hammer: basket removed ({removed + 1} pieces)");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[shieldgolf] hammer: basket removal failed: {e}");
                }
            }
        }

        // Where the anchor part goes: the hammer's yaw turns the footprint, the pivot is rotated
        // by it, and the part is yawed on top of that - so the pivot lands on the cursor.
        internal static void Anchor(BasketPart anchor, Vector3 pos, Quaternion rot,
                                    out Vector3 origin, out Quaternion facing)
        {
            // With an anchor yaw of 30 and a hammer yaw of 90, facing is a yaw of 60. The origin
            // is then chosen so that origin + facing * pivot equals pos.
            facing = rot * Quaternion.Euler(0f, -anchor.Yaw, 0f);
            origin = pos - facing * anchor.Pivot.ToUnity();
        }

        // Leaves only the model of a part: snap points go, then every component but transform,
        // mesh, renderer and LOD group, in up to six passes.
        private static void StripToModel(GameObject model)
        {
            // ToList takes a snapshot first, because destroying objects changes the hierarchy
            // during enumeration. Children under a snap point are destroyed along with it.
            foreach (var t in model.GetComponentsInChildren<Transform>(true).ToList())
            {
                if (t != null && t != model.transform && t.CompareTag("snappoint"))
                {
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }
            string lastError = null;
            // A component that another one still depends on may refuse to go in one pass, so the
            // loop retries until nothing is left or six passes are done. The message of the last
            // exception is kept for the warning below.
            for (int pass = 0; pass < 6; pass++)
            {
                var strays = model.GetComponentsInChildren<Component>(true)
                    .Where(c => c != null && !(c is Transform || c is MeshFilter || c is Renderer || c is LODGroup))
                    .ToList();
                if (strays.Count == 0) return;
                foreach (var c in strays)
                {
                    try { UnityEngine.Object.DestroyImmediate(c); } catch (Exception e) { lastError = e.Message; }
                }
            }
            // Logs each component that survived all passes, together with the last error seen.
            foreach (var left in model.GetComponentsInChildren<Component>(true)
                                      .Where(c => c != null && !(c is Transform || c is MeshFilter || c is Renderer || c is LODGroup)))
                Plugin.Log.LogWarning($"[shieldgolf] hammer: {model.name} preview keeps {left.GetType().Name}" + (lastError != null ? $" ({lastError})" : ""));
        }

        private static Sprite Icon(int design)
        {
            // Looks for the embedded resource for this design. A missing resource or a failed load
            // returns null, and the caller falls back to another icon.
            using (var s = typeof(BasketHammer).Assembly.GetManifestResourceStream($"ShieldGolf.icons.basket-{design}.png"))
            {
                if (s == null) return null;
                var mem = new MemoryStream();
                s.CopyTo(mem);
                // A 2x2 placeholder texture; LoadImage replaces its size and pixels with those of
                // the PNG.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { tex, mem.ToArray() }))
                {
                    return null;
                }
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }
        /// <summary>
        /// Found by reflection in the image-conversion module. If that module or method is absent,
        /// this is null and Icon returns null.
        /// </summary>
        private static readonly MethodInfo LoadImage = Type
            .GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
    }
}
