// Stand-in for the game's characters (Character, Humanoid, Player, controller, skills, equipment visuals, animation sync): plain, written from what the mod calls; not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

/// <summary>A living thing: look direction, movement, health, god mode, its body and animation.</summary>
public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 100f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_eyeHeight = 1.6f;

    private Quaternion m_lookYaw = Quaternion.identity;
    private ZSyncAnimation m_zanim;
    private Rigidbody m_body;
    private Animator m_animator;
    protected ZNetView m_nview;
    protected Vector3 m_lookDir = Vector3.forward;
    protected Vector3 m_moveDir;
    protected bool m_run;
    private bool m_godMode;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        m_lookDir = m_lookYaw * Vector3.forward;
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() { return new List<Character>(s_characters); }

    /// <summary>The body's yaw, read and written by the camera through reflection.</summary>
    internal Quaternion LookYaw { get { return m_lookYaw; } set { m_lookYaw = value; } }

    public Vector3 GetEyePoint() { return transform.position + Vector3.up * m_eyeHeight; }
    public Vector3 GetLookDir() { return m_lookDir; }
    public Vector3 GetMoveDir() { return m_moveDir; }
    public Vector3 GetVelocity() { return m_body != null ? m_body.linearVelocity : Vector3.zero; }
    public virtual Skills GetSkills() { return null; }
    public virtual float GetSkillFactor(Skills.SkillType skill) { Skills s = GetSkills(); return s != null ? s.GetSkillFactor(skill) : 0f; }
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1) { GetSkills()?.RaiseSkill(skill, value); }
    public virtual bool HaveStamina(float v = 0) { return true; }
    public virtual void UseStamina(float v) { }
    public bool InGodMode() { return m_godMode; }
    public void SetGodMode(bool v) { m_godMode = v; }
    public bool IsDead() { return m_health <= 0f; }
    public float GetHealth() { return m_health; }
    public virtual bool IsPlayer() { return false; }
    public virtual bool IsTeleporting() { return false; }

    public bool IsOnGround()
    {
        Vector3 p = transform.position;
        return p.y <= StandIn.World.GroundHeight(p.x, p.z) + 0.1f;
    }

    /// <summary>
    /// transitionTime is ignored here and the turn happens at once, while the game's character
    /// eases its look toward the new direction over that time.
    /// </summary>
    public void SetLookDir(Vector3 d, float transitionTime = 0)
    {
        if (d.sqrMagnitude < 1e-8f) return;
        d = d.normalized;
        Vector3 flat = new Vector3(d.x, 0f, d.z);
        if (flat.sqrMagnitude > 1e-8f) m_lookYaw = Quaternion.LookRotation(flat.normalized);
        OnLookPitch(-Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg);
        m_lookDir = d;
    }

    /// <summary>Pitch in degrees, positive looking down (the player keeps it).</summary>
    protected virtual void OnLookPitch(float pitch) { }

    /// <summary>
    /// distantTeleport is ignored: the character is moved at once and true is always returned,
    /// where the game's player starts a teleport that finishes only after the target area has
    /// loaded.
    /// </summary>
    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        m_lookYaw = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
        return true;
    }

    /// <summary>Walks along m_moveDir and stands on the ground.</summary>
    protected void Move(float dt)
    {
        Vector3 p = transform.position;
        if (m_moveDir.sqrMagnitude > 1e-6f)
            p += Vector3.ClampMagnitude(m_moveDir, 1f) * (m_run ? m_runSpeed : m_walkSpeed) * dt;
        float ground = StandIn.World.GroundHeight(p.x, p.z);
        p.y = p.y > ground ? Mathf.Max(ground, p.y - 9.81f * dt) : ground;
        transform.position = p;
        transform.rotation = m_lookYaw;
    }
}

/// <summary>A character with an inventory and hands.</summary>
public class Humanoid : Character
{
    private VisEquipment m_visEquipment;
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }
    public ItemDrop.ItemData RightItem { get { return m_rightItem; } }
    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetLeftItem() { return m_leftItem; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }

    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && (item == m_leftItem || item == m_rightItem); }

    /// <summary>
    /// Only the two hand slots exist in this stub: a shield goes to the left hand and every other
    /// equipable type, armour included, to the right. The game's humanoid also has armour and
    /// utility slots, and it plays equip effects when triggerEquipEffects is set, which this stub
    /// ignores.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
            if (m_leftItem != null) UnequipItem(m_leftItem, false);
            m_leftItem = item;
        }
        else
        {
            if (m_rightItem != null) UnequipItem(m_rightItem, false);
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && m_leftItem != null) UnequipItem(m_leftItem, false);
            m_rightItem = item;
        }
        item.m_equipped = true;
        UpdateVisuals();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_rightItem) m_rightItem = null;
        item.m_equipped = false;
        UpdateVisuals();
    }

    /// <summary>
    /// Only the two hand items are cleared, while the game's version also empties its armour and
    /// utility slots.
    /// </summary>
    public void UnequipAllItems()
    {
        UnequipItem(m_leftItem, false);
        UnequipItem(m_rightItem, false);
    }

    private void UpdateVisuals()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetLeftItem(m_leftItem);
        m_visEquipment.SetRightItem(m_rightItem);
    }

    /// <summary>Takes an item lying in the world into the inventory (unequipped) and removes it from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // autoequip and autoPickupDelay are ignored, so a picked-up item always stays unequipped.
        // The game's humanoid can equip a picked-up weapon when autoequip is set and the hand is
        // free.
        ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null) return false;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.ClaimOwnership();
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        if (item.m_dropPrefab == null && ObjectDB.instance != null) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        if (!m_inventory.AddItem(item)) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        drop.m_itemData = null;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name + (item.m_stack > 1 ? " x" + item.m_stack : ""));
        return true;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

/// <summary>The player: camera look, stamina, skills, build mode, the local player.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxStamina = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_maxPlaceDistance = 8f;
    public float m_autoPickupRange = 2f;
    /// <summary>The character's cheat flag: set for good by the first cheat command it runs.</summary>
    public bool m_usedCheats;

    internal float m_lookPitch;
    private int m_removeRayMask;
    private int m_placeRayMask;
    private float m_stamina = 100f;
    private float m_staminaRegenTimer;
    private Skills m_skills;
    private string m_playerName = "";
    private long m_playerID;
    private bool m_noPlacementCost;
    private bool m_intro;
    private Piece m_selectedPiece;
    private readonly List<string> m_knownRecipes = new List<string>();
    private bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_block, m_blockHold;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        var rng = new System.Random();
        m_playerID = ((long)rng.Next(1, int.MaxValue) << 16) ^ rng.Next();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Builds the local player: a GameObject with its network view, body, visuals, skills and controller,
    /// standing on the ground at the position; sets m_localPlayer and ZNet's character id, then OnSpawned.</summary>
    public static Player SpawnLocal(string playerName, Vector3 position)
    {
        position.y = StandIn.World.GroundHeight(position.x, position.z);
        Player p = Build(playerName ?? Game.m_playerName, position);
        p.gameObject.AddComponent<PlayerController>();
        m_localPlayer = p;
        ZDO zdo = p.m_nview != null ? p.m_nview.GetZDO() : null;
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_playerID, p.m_playerID);
            zdo.Set(ZDOVars.s_playerName, p.m_playerName);
            if (ZNet.instance != null) ZNet.instance.SetCharacterID(zdo.m_uid);
        }
        p.OnSpawned(false);
        return p;
    }

    /// <summary>Another peer's character, made for its ZDO as a link brings it in: named by it, posed by it.</summary>
    internal static Player SpawnRemote(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        Player p = Build(zdo.GetString(ZDOVars.s_playerName), zdo.GetPosition());
        p.m_playerID = zdo.GetLong(ZDOVars.s_playerID);
        return p;
    }

    /// <summary>A player's GameObject with its network view, body, visuals and skills, at the position.</summary>
    private static Player Build(string playerName, Vector3 position)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.center = new Vector3(0f, 0.9f, 0f);
        col.radius = 0.3f;
        col.height = 1.8f;
        go.AddComponent<ZSyncAnimation>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        go.AddComponent<VisEquipment>();
        go.AddComponent<Skills>();
        Player p = go.AddComponent<Player>();
        p.m_playerName = playerName;
        p.m_name = p.m_playerName;
        return p;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValley)
    {
        // spawnValley is ignored and no intro runs; only a welcome message is shown, unlike the
        // game's spawn handling.
        m_intro = false;
        Message(MessageHud.MessageType.Center, "Welcome, " + m_playerName);
    }

    public override bool IsPlayer() { return true; }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public override Skills GetSkills() { return m_skills; }
    public bool InIntro() { return m_intro; }
    public bool NoCostCheat() { return m_noPlacementCost; }
    public void SetNoPlacementCost(bool v) { m_noPlacementCost = v; }
    public float GetStamina() { return m_stamina; }
    public float GetMaxStamina() { return m_maxStamina; }
    public static List<Player> GetAllPlayers() { return new List<Player>(s_players); }

    public override bool HaveStamina(float v = 0) { return InGodMode() || m_stamina > v; }

    public override void UseStamina(float v)
    {
        if (v <= 0f || InGodMode()) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    /// <summary>
    /// This does nothing in this stub, while the game's player removes any equip or unequip action
    /// queued for the item.
    /// </summary>
    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, false, false);
    }

    protected override void OnLookPitch(float pitch) { m_lookPitch = Mathf.Clamp(pitch, -89f, 89f); }

    /// <summary>Turns the look to a yaw and pitch in degrees (pitch positive looking down).</summary>
    public void SetLookAngles(float yaw, float pitch)
    {
        LookYaw = Quaternion.Euler(0f, yaw, 0f);
        m_lookPitch = Mathf.Clamp(pitch, -89f, 89f);
        UpdateLookDir();
    }

    private void UpdateLookDir() { m_lookDir = LookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        LookYaw = LookYaw * Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        UpdateLookDir();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // jump, crouch, autoRun and dodge are dropped, and the attack and secondary flags are only
        // stored. Only move, run and block hold have an effect here, while the game's player acts
        // on every control it is given.
        m_moveDir = movedir;
        m_run = run;
        m_attack = attack; m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        m_block = block; m_blockHold = blockHold;
    }

    /// <summary>True while block is held through to the game.</summary>
    public bool IsBlocking() { return m_blockHold && m_leftItem != null; }

    /// <summary>Equips (or unequips) the item in hotbar slot index (1-8, the first row of the inventory).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null) return;
        if (IsItemEquiped(item)) UnequipItem(item, true);
        else EquipItem(item, true);
    }

    private void FixedUpdate()
    {
        // A character another peer owns does not move itself: it follows its ZDO (ZNetView.Sync).
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (!IsDead()) Move(dt);
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        if (this == m_localPlayer) AutoPickup();
    }

    private void Update()
    {
        UpdateLookDir();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            ZDO z = m_nview.GetZDO();
            z.Set(ZDOVars.s_health, m_health);
            z.Set(ZDOVars.s_dead, IsDead());
        }
        if (this == m_localPlayer) UpdatePlacement(PlayerController.TakeInput(), Time.deltaTime);
    }

    private void AutoPickup()
    {
        Vector3 at = transform.position + Vector3.up;
        foreach (ItemDrop d in StandIn.Engine.Live<ItemDrop>())
            if (d.m_autoPickup && d.CanAutoPickup() && Vector3.Distance(d.transform.position, at) < m_autoPickupRange)
                Pickup(d.gameObject, false, true);
    }

    // ---------------------------------------------------------------- building

    public bool InPlaceMode() { return m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null; }
    public Piece GetSelectedPiece() { return InPlaceMode() ? m_selectedPiece : null; }

    /// <summary>Chooses the build piece by its prefab name or its shown name from the held tool's piece table.</summary>
    public bool SelectPiece(string name)
    {
        PieceTable table = InPlaceMode() ? m_rightItem.m_shared.m_buildPieces : null;
        if (table == null) return false;
        foreach (GameObject go in table.m_pieces)
        {
            Piece p = go == null ? null : go.GetComponent<Piece>();
            if (p != null && (go.name == name || p.m_name == name)) { m_selectedPiece = p; return true; }
        }
        return false;
    }

    private void UpdateKnownRecipesList()
    {
        if (!InPlaceMode()) return;
        foreach (GameObject go in m_rightItem.m_shared.m_buildPieces.m_pieces)
            if (go != null && !m_knownRecipes.Contains(go.name)) m_knownRecipes.Add(go.name);
    }

    /// <summary>In build mode: Attack places the selected piece where the look ray meets the world, Remove takes the piece under it down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!takeInput || !InPlaceMode()) return;
        if (ZInput.GetButtonDown("Remove")) RemovePiece();
        if (m_selectedPiece == null || !ZInput.GetButtonDown("Attack")) return;
        Vector3 from = AimOrigin(out Vector3 dir);
        Vector3 at;
        if (Physics.Raycast(from, dir, out RaycastHit hit, 50f, m_placeRayMask) && Vector3.Distance(hit.point, GetEyePoint()) <= m_maxPlaceDistance)
            at = hit.point;
        else
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return;
        }
        bool free = NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost));
        if (!free && !HaveRequirements(m_selectedPiece))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (!free) ConsumeResources(m_selectedPiece);
        Quaternion rot = Quaternion.Euler(0f, LookYaw.eulerAngles.y, 0f);
        PlacePiece(m_selectedPiece, at, rot, NoCostCheat());
    }

    private Vector3 AimOrigin(out Vector3 dir)
    {
        GameCamera cam = GameCamera.instance;
        if (cam != null) { dir = cam.transform.forward; return cam.transform.position; }
        dir = GetLookDir();
        return GetEyePoint();
    }

    public bool HaveRequirements(Piece piece)
    {
        foreach (Piece.Requirement r in piece.m_resources ?? new Piece.Requirement[0])
            if (r.m_resItem != null && r.m_amount > 0 && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) return false;
        return true;
    }

    private void ConsumeResources(Piece piece)
    {
        foreach (Piece.Requirement r in piece.m_resources ?? new Piece.Requirement[0])
            if (r.m_resItem != null && r.m_amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }

    /// <summary>Builds a copy of the piece at the pose, credited to this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool cheated)
    {
        if (piece == null) return false;
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        ZNetView nview = go.GetComponent<ZNetView>();
        if (cheated && nview != null && nview.IsValid()) nview.GetZDO().Set(ZDOVars.s_cheated, CheatUtils.CheatedRevision);
        WearNTear wnt = go.GetComponent<WearNTear>();
        if (wnt != null) wnt.OnPlaced();
        piece.m_placeEffect?.Create(pos, rot, go.transform, 1f);
        return true;
    }

    /// <summary>Removes the piece the look ray hits (within reach), dropping its resources.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Vector3 from = AimOrigin(out Vector3 dir);
        if (!Physics.Raycast(from, dir, out RaycastHit hit, 50f, m_removeRayMask)) return false;
        if (Vector3.Distance(hit.point, GetEyePoint()) > m_maxPlaceDistance + 2f) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.m_canBeRemoved) return false;
        ZNetView nview = piece.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return false;
        nview.ClaimOwnership();
        piece.DropResources();
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}

/// <summary>Reads the device (ZInput) for the local player: buttons each fixed step, the mouse each frame.</summary>
public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    private static float s_inputDelay;
    private Player m_character;
    private bool m_attackEdge, m_secondaryEdge, m_blockEdge;

    private void Awake() { m_character = GetComponent<Player>(); }

    public static void SetTakeInputDelay(float delayInSeconds) { s_inputDelay = Mathf.Max(s_inputDelay, delayInSeconds); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InInventoryEtc()
    {
        return InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible();
    }

    public static bool TakeInput()
    {
        return s_inputDelay <= 0f && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
               && (Chat.instance == null || !Chat.instance.HasFocus()) && !InInventoryEtc();
    }

    private void Update()
    {
        if (s_inputDelay > 0f) s_inputDelay -= Time.deltaTime;
        if (m_character == null || m_character != Player.m_localPlayer) return;
        m_attackEdge |= ZInput.GetButtonDown("Attack");
        m_secondaryEdge |= ZInput.GetButtonDown("SecondaryAttack");
        m_blockEdge |= ZInput.GetButtonDown("Block");
        if (TakeInput()) m_character.SetMouseLook(ZInput.GetMouseDelta() * m_mouseSens);
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        bool take = TakeInput();
        Vector3 move = Vector3.zero;
        if (take)
        {
            Vector3 fwd = Quaternion.Euler(0f, m_character.transform.rotation.eulerAngles.y, 0f) * Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            if (ZInput.GetButton("Forward")) move += fwd;
            if (ZInput.GetButton("Backward")) move -= fwd;
            if (ZInput.GetButton("Right")) move += right;
            if (ZInput.GetButton("Left")) move -= right;
        }
        bool buildMode = m_character.InPlaceMode();
        bool attack = take && !buildMode && m_attackEdge;
        bool attackHold = take && !buildMode && ZInput.GetButton("Attack");
        bool secondary = take && !buildMode && m_secondaryEdge;
        bool secondaryHold = take && !buildMode && ZInput.GetButton("SecondaryAttack");
        bool block = take && m_blockEdge;
        bool blockHold = take && ZInput.GetButton("Block");
        m_attackEdge = m_secondaryEdge = m_blockEdge = false;
        m_character.SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold,
            take && ZInput.GetButton("Jump"), false, take && ZInput.GetButton("Run"), false, false);
    }
}

/// <summary>Per-profile settings the mod reads.</summary>
public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

/// <summary>Skill levels 0-100; the factor is level / 100.</summary>
public class Skills : MonoBehaviour
{
    /// <summary>
    /// Only three skill types exist here, where the game defines many more.
    /// </summary>
    public enum SkillType { None, Blocking, Bows }

    public float m_raisePerUse = 0.1f;
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType t) { return m_levels.TryGetValue(t, out float l) ? l : 0f; }
    public float GetSkillFactor(SkillType t) { return GetSkillLevel(t) / 100f; }

    public void RaiseSkill(SkillType t, float value = 1)
    {
        if (t == SkillType.None) return;
        m_levels[t] = Mathf.Clamp(GetSkillLevel(t) + value * m_raisePerUse, 0f, 100f);
    }

    public void ResetSkill(SkillType t) { m_levels.Remove(t); }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase))
            {
                m_levels[t] = Mathf.Clamp(GetSkillLevel(t) + value, 0f, 100f);
                if (showMessage) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Skill increased " + t + ": " + (int)m_levels[t]);
                return;
            }
    }
}

/// <summary>What a character holds, as models in its hands.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private ItemDrop.ItemData m_leftItem, m_rightItem;

    private void Awake()
    {
        if (m_leftHand == null) m_leftHand = Hand("LeftHand", new Vector3(-0.35f, 1.2f, 0.2f));
        if (m_rightHand == null) m_rightHand = Hand("RightHand", new Vector3(0.35f, 1.2f, 0.2f));
    }

    private Transform Hand(string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = at;
        return go.transform;
    }

    public void SetLeftItem(ItemDrop.ItemData item) { Set(ref m_leftItem, ref m_leftItemInstance, item, m_leftHand); }
    public void SetRightItem(ItemDrop.ItemData item) { Set(ref m_rightItem, ref m_rightItemInstance, item, m_rightHand); }

    private static void Set(ref ItemDrop.ItemData current, ref GameObject instance, ItemDrop.ItemData item, Transform hand)
    {
        if (current == item && (item == null) == (instance == null)) return;
        current = item;
        if (instance != null) UnityEngine.Object.Destroy(instance);
        instance = null;
        if (item == null || item.m_dropPrefab == null) return;
        instance = ItemDrop.MakeModel(item.m_dropPrefab, hand);
    }
}

/// <summary>The character's animation state as synced: triggers, bools and floats are kept.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>
    /// Triggers, bools and floats are only kept in this component and never reach an Animator or
    /// other peers, unlike the game's version, which drives the animator and syncs these values
    /// over the network.
    /// </summary>
    public string m_lastTrigger;
    private readonly Dictionary<string, float> m_values = new Dictionary<string, float>();

    public void SetTrigger(string name) { m_lastTrigger = name; }
    public void SetBool(string name, bool value) { m_values[name] = value ? 1f : 0f; }
    public void SetFloat(string name, float value) { m_values[name] = value; }
}
