// Stand-in for the game's screens and input (console, chat, messages, map, hud, prompts, camera, input): plain,
// written from what the mod calls; not the real game. What they show is printed through StandIn.Out.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;

/// <summary>A text console: typed lines run registered commands; what they print goes to the output.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret, AllowInDevBuild, OnlyAdmin, RemoteCommand;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild; RemoteCommand = remoteCommand; OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool allowInDevBuild, bool dedicatedOnly, ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions, bool remoteCommand, bool onlyAdmin)
            : this(command, description, action, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher, alwaysRefreshTabOptions, remoteCommand, onlyAdmin)
        {
        }

        public void RunAction(ConsoleEventArgs args) { m_action?.Invoke(args); }
        public List<string> GetTabOptions() { return m_tabOptionsFetcher != null ? m_tabOptionsFetcher() : new List<string>(); }
    }

    /// <summary>Every command by its lower-case name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Cheats on (devcommands).</summary>
    protected static bool m_cheat;

    protected virtual void Awake() { InitTerminal(); }

    /// <summary>Registers the game's own commands (runs on every terminal's Awake; commands are replaced by name).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("devcommands", "- toggles cheats", args =>
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                args.Context.AddString("devcommands only work in a world you host");
                return;
            }
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("confirmcheats", "- flags this character as one that used cheats, so cheat commands run", args =>
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.m_usedCheats = true;
            args.Context.AddString("Cheats confirmed: this character is flagged as one that used cheats");
        });
        new ConsoleCommand("spawn", "[prefab] [amount] - items into your inventory, other things ahead of you", Spawn, true);
        new ConsoleCommand("nocost", "- build without paying", args =>
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.SetNoPlacementCost(!p.NoCostCheat());
            args.Context.AddString("No placement cost: " + p.NoCostCheat());
        }, true);
        new ConsoleCommand("god", "- no damage, no stamina use", args =>
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.SetGodMode(!p.InGodMode());
            args.Context.AddString("God mode: " + p.InGodMode());
        }, true);
        new ConsoleCommand("setkey", "[name] - sets a global key", args =>
        {
            if (args.Length < 2 || ZoneSystem.instance == null) return;
            ZoneSystem.instance.SetGlobalKey(args[1]);
            args.Context.AddString("Setting global key " + args[1]);
        }, true);
    }

    private static void Spawn(ConsoleEventArgs args)
    {
        Player p = Player.m_localPlayer;
        if (args.Length < 2 || p == null || ZNetScene.instance == null) return;
        string name = args[1];
        int amount = 1;
        if (args.Length > 2 && !int.TryParse(args[2], out amount)) amount = 1;
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null) { args.Context.AddString("Missing object " + name); return; }
        if (prefab.GetComponent<ItemDrop>() != null)
        {
            int left = Math.Max(1, amount);
            while (left > 0)
            {
                int stack = Math.Min(left, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                if (p.GetInventory().AddItem(name, stack, 1, 0, 0L, "") == null) { args.Context.AddString("Inventory full"); break; }
                left -= stack;
            }
        }
        else
        {
            Vector3 ahead = p.transform.forward;
            ahead.y = 0f;
            for (int i = 0; i < Math.Max(1, amount); i++)
            {
                Vector3 at = p.transform.position + ahead.normalized * 2f + Vector3.right * i * 0.5f;
                at.y = StandIn.World.GroundHeight(at.x, at.z);
                UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-ahead));
            }
        }
        args.Context.AddString("Spawning object " + name);
    }

    /// <summary>Runs one typed line; an unknown command is said so.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        var args = new ConsoleEventArgs(text, this);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (!skipAllowedCheck && cmd.IsCheat && !IsCheatsEnabled())
        {
            AddString("Cheats are not enabled (devcommands)");
            return;
        }
        // A cheat flags the character: with the warning the player confirms it first (confirmcheats);
        // where the warning is skipped, the first cheat flags the character without a word.
        Player player = Player.m_localPlayer;
        if (!skipAllowedCheck && cmd.IsCheat && player != null && !player.m_usedCheats)
        {
            if (!SkipCheatWarning())
            {
                AddString(CheatWarning);
                return;
            }
            player.m_usedCheats = true;
        }
        try { cmd.RunAction(args); }
        catch (Exception e) { AddString("Command " + cmd.Command + " failed: " + e.Message); }
    }

    public const string CheatWarning = "Cheat commands mark this character for good as one that used cheats. Type confirmcheats to go on.";

    /// <summary>The game skips the cheat warning whenever a plug-in is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SkipCheatWarning() { return UnityEngine.Object.FindObjectsOfType<BepInEx.BaseUnityPlugin>().Length > 0; }

    public bool IsCheatsEnabled() { return m_cheat && ZNet.instance != null && ZNet.instance.IsServer(); }

    public void AddString(string text) { Print(text); }

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        Print(user + ": " + text);
    }

    /// <summary>Where this terminal's lines go: the console prints them plainly.</summary>
    protected virtual void Print(string text) { StandIn.Out.Write(text); }
}

/// <summary>The F5 console. Create on a GameObject (AddComponent&lt;Console&gt;); the host types lines with TryRunCommand.</summary>
public class Console : Terminal
{
    public static Console instance;
    private static bool s_visible;

    protected override void Awake() { base.Awake(); instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return s_visible; }
    public void SetVisible(bool visible) { s_visible = visible; }
}

/// <summary>The chat window: lines said by players, printed as "[chat]". Create on a GameObject (AddComponent&lt;Chat&gt;).</summary>
public class Chat : Terminal
{
    public static Chat instance;
    public readonly List<string> m_chatBuffer = new List<string>();
    private ZRoutedRpc m_registeredOn;
    private bool m_focus;

    protected override void Awake() { base.Awake(); instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (ZRoutedRpc.instance != null && !ReferenceEquals(ZRoutedRpc.instance, m_registeredOn))
        {
            m_registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage);
        }
    }

    public bool HasFocus() { return m_focus; }

    /// <summary>Says a line to everybody, as typed into the chat.</summary>
    public void SendText(Talker.Type type, string text)
    {
        Player p = Player.m_localPlayer;
        Vector3 at = p != null ? p.GetEyePoint() : Vector3.zero;
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", at, (int)type, UserInfo.GetLocalUser(), text);
        else
            OnNewChatMessage(null, ZDOMan.GetSessionID(), at, type, UserInfo.GetLocalUser(), text);
    }

    private void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        OnNewChatMessage(null, sender, position, (Talker.Type)type, userInfo, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text)
    {
        AddString(sender != null ? sender.Name : "?", text, type, false);
    }

    protected override void Print(string text)
    {
        m_chatBuffer.Add(text);
        foreach (string line in text.Split('\n')) StandIn.Out.Line("chat", line);
    }
}

/// <summary>Messages on screen: kept and printed as "[hud]". Create on a GameObject (AddComponent&lt;MessageHud&gt;).</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Every call is kept and printed at once, and type, icon, showIconOnly and logToConsole are
    /// ignored, whereas the game queues corner messages and shows centre text on screen with its
    /// icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showIconOnly = false, bool logToConsole = false)
    {
        string shown = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_shown.Add(shown);
        foreach (string line in shown.Split('\n')) StandIn.Out.Line("hud", line);
    }
}

/// <summary>The map: pins are kept (m_pins). Create on a GameObject (AddComponent&lt;Minimap&gt;).</summary>
public class Minimap : MonoBehaviour
{
    /// <summary>
    /// Only two pin kinds exist here, unlike the game, whose map has many more (death, bed and
    /// shout markers among them).
    /// </summary>
    public enum PinType { Icon0, Icon3 }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    private static bool s_open;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() { return s_open; }
    public void SetOpen(bool open) { s_open = open; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0, PlatformUserID author = default(PlatformUserID))
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }
}

/// <summary>The hud: what is under the crosshair (printed as "[gui] hover: ..." when it changes) and the hotkey bar.
/// Create on a GameObject (AddComponent&lt;Hud&gt;).</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;
    private string m_lastHover = "";

    private void Awake()
    {
        instance = this;
        m_hoverName = Child("hover_name").AddComponent<TextMeshProUGUI>();
        Child("HotKeyBar").AddComponent<HotkeyBar>();
    }

    private GameObject Child(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This always returns false, whereas the game reports whether the build-piece selection panel
    /// is open.
    /// </summary>
    public static bool IsPieceSelectionVisible() { return false; }

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        UpdateCrosshair(Player.m_localPlayer, 0f);
        // Printed after UpdateCrosshair returns, so what its patches leave is what shows.
        string now = m_hoverName.text.Trim();
        if (now == m_lastHover) return;
        m_lastHover = now;
        if (now.Length > 0) StandIn.Out.Line("gui", "hover: " + now.Replace("\n", " | "));
    }

    /// <summary>Fills the hover texts from what the crosshair rests on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hovered = GameCamera.GetHovered(player);
        Hoverable h = hovered != null ? hovered.GetComponentInParent<Hoverable>() : null;
        ItemDrop drop = hovered != null ? hovered.GetComponentInParent<ItemDrop>() : null;
        string name = h != null ? h.GetHoverName() : drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared.m_name : "";
        string text = h != null ? h.GetHoverText() : drop != null ? "[E] Pick up" : "";
        m_hoverName.text = (name + " " + text).Trim();
    }
}

public class HotkeyBar : MonoBehaviour { }

public class UIGamePad : MonoBehaviour { }

/// <summary>The pause menu; Escape opens and closes it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private static bool s_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return s_visible; }

    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (s_visible) Hide();
        else if (!TextInput.IsVisible() && !Console.IsVisible()) Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        s_visible = true;
        StandIn.Out.Line("gui", "menu");
    }

    public void Hide() { s_visible = false; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_takeAllButton;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This always returns false, so the inventory never counts as open here (UpdateCamera's mouse
    /// capture never frees the cursor for it), whereas the game reports whether its inventory
    /// screen is shown.
    /// </summary>
    public static bool IsVisible() { return false; }
}

public class StoreGui : MonoBehaviour
{
    /// <summary>
    /// This always returns false; the game reports whether a trader's store screen is open.
    /// </summary>
    public static bool IsVisible() { return false; }
}

/// <summary>The text prompt: asks for a line for a receiver (a sign, a name). The host answers with Submit.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_Text m_topic;
    private TextReceiver m_queuedSign;
    private static bool s_visible;

    private void Awake()
    {
        instance = this;
        m_panel = new GameObject("panel");
        m_panel.transform.SetParent(transform, false);
        m_topic = m_panel.AddComponent<TextMeshProUGUI>();
        m_panel.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return s_visible; }

    /// <summary>
    /// charLimit is ignored, so Submit passes on text of any length, whereas the game caps what can
    /// be typed into the prompt's field.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic.text = Localization.instance.Localize(topic);
        m_panel.SetActive(true);
        s_visible = true;
        StandIn.Out.Line("gui", "text input: " + m_topic.text + " [" + (sign != null ? sign.GetText() : "") + "]");
    }

    /// <summary>The player types a line and presses enter.</summary>
    public void Submit(string text)
    {
        TextReceiver r = m_queuedSign;
        Hide();
        r?.SetText(text);
    }

    public void Hide()
    {
        m_queuedSign = null;
        s_visible = false;
        if (m_panel != null) m_panel.SetActive(false);
    }
}

/// <summary>The third-person camera behind the local player, looking where the player looks. Create on a GameObject
/// (AddComponent&lt;GameCamera&gt;); it adds the main Camera.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_height = 0.3f;

    private void Awake()
    {
        instance = this;
        gameObject.tag = "MainCamera";
        if (GetComponent<Camera>() == null) gameObject.AddComponent<Camera>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This always returns false, whereas the game returns true while its free-fly camera is on.
    /// </summary>
    public static bool InFreeFly() { return false; }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector3 dir = p.GetLookDir();
        Vector3 eye = p.GetEyePoint() + Vector3.up * m_height;
        Vector3 pos = eye - dir * m_distance;
        float ground = StandIn.World.GroundHeight(pos.x, pos.z) + 0.3f;
        if (pos.y < ground) pos.y = ground;
        transform.position = pos;
        transform.rotation = Quaternion.LookRotation(dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.visible = free;
    }

    /// <summary>What the crosshair rests on: the first collider along the camera's ray, within reach of the player.</summary>
    public static GameObject GetHovered(Player player)
    {
        Vector3 from, dir;
        if (instance != null) { from = instance.transform.position; dir = instance.transform.forward; }
        else { from = player.GetEyePoint(); dir = player.GetLookDir(); }
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "item", "terrain", "vehicle");
        if (!Physics.Raycast(from, dir, out RaycastHit hit, 50f, mask)) return null;
        if (Vector3.Distance(hit.point, player.GetEyePoint()) > 3.5f) return null;
        return hit.collider != null ? hit.collider.gameObject : null;
    }

    /// <summary>The Use key (alt: the alternate Use, Shift + E): picks up the item, or uses the thing, under the crosshair.</summary>
    public static bool UseHovered(Player player, bool alt)
    {
        GameObject go = player == null ? null : GetHovered(player);
        if (go == null) return false;
        ItemDrop drop = go.GetComponentInParent<ItemDrop>();
        if (drop != null) return player.Pickup(drop.gameObject, true, true);
        Interactable i = go.GetComponentInParent<Interactable>();
        return i != null && i.Interact(player, false, alt);
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool visible;
    public static void Show() { visible = true; }
    public static void Hide() { visible = false; }
}

/// <summary>The game's input, read from the device stand-in (StandIn.Hands).</summary>
public static class ZInput
{
    public static bool GetButton(string name) { return StandIn.Hands.Held.Contains(name); }
    public static bool GetButtonDown(string name) { return StandIn.Hands.Pressed.Contains(name); }
    public static bool GetButtonUp(string name) { return StandIn.Hands.Released.Contains(name); }
    public static bool GetKey(KeyCode key, bool logWarning = true) { return StandIn.Hands.Held.Contains(key.ToString()); }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return StandIn.Hands.Pressed.Contains(key.ToString()); }
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) { return StandIn.Hands.Released.Contains(key.ToString()); }
    public static Vector2 GetMouseDelta() { return StandIn.Hands.Mouse; }
}
