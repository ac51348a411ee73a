/*
 * Registers the discbasket console command and does the work behind it. It parses a design and a
 * distance, resolves and measures that design's prefabs, and lays the basket out. It then charges
 * the player and spawns the pieces. Every spawned piece's ZDO carries a shared random basket id
 * and the design number, plus a free flag for free builds, and removal, design recognition and
 * TryFrame find a basket's pieces again by that id. TryResolve must run before PlaceParts or Cost,
 * because both index the piece dictionary it fills by the layout's prefab names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using ShieldGolf.Core;
using Splatform;
using UnityEngine;

namespace ShieldGolf
{
// discbasket: builds a basket from ordinary building pieces a set distance ahead of the player,
// in one of nine designs. The pieces cost what the hammer charges for each, summed; creator goes
// to the player. `[basket] free = true' builds without paying (devcommands needed), and in a world
// without build costs nothing is charged. `discbasket remove' takes the nearest basket down.
// Piece sizes are measured from the prefabs.
public static class BasketCommand
{
    /// <summary>
    /// Prefab names already written to the log, shared by LogSizesOnce and TrySlantOf (which adds a
    /// "#slant" suffix) so each size and slant is logged at most once per session.
    /// </summary>
    private static readonly HashSet<string> SizesLogged = new HashSet<string>();

    /// <summary>
    /// Bounds that Run's distance is clamped to before Build: asking for 25 builds at 20 m, asking
    /// for 1 builds at 3 m.
    /// </summary>
    private const float MinDistance = 3f, MaxDistance = 20f;
    /// <summary>
    /// RemoveReach is how far from the player Remove looks for a basket piece; BasketSpan is the
    /// radius around that piece searched for the rest of its basket.
    /// </summary>
    private const float RemoveReach = 8f, BasketSpan = 6f;

    /// <summary>
    /// ZDO keys stamped on every spawned piece: the shared basket id, the design number, and
    /// whether it was built for free.
    /// </summary>
    private const string BasketIdKey = "shieldgolf_basket";
    private const string BasketDesignKey = "shieldgolf_design";
    private const string BasketFreeKey = "shieldgolf_free";

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    private static class InitTerminalPatch
    {
        /// <summary>
        /// Guards against registering the command twice if InitTerminal runs again.
        /// </summary>
        private static bool _added;

        private static void Postfix()
        {
            if (_added) return;
            _added = true;
            // The help text is formatted once, at registration, so its default distance shows the
            // config value of that moment and does not follow later edits. The options list feeds
            // the console's completion.
            new Terminal.ConsoleCommand("discbasket", Invariant.F(
                "[design] [distance] | remove | help - {0}: build basket 1 (iron funnel and chains), 2 (flat iron tray), 3 (gallows: a tray hanging from a curtain), 4 (backboard over a funnel), 5 (wood funnel, the default), 6 to 9 (raised and ring baskets, see discbasket help) from vanilla pieces this many metres ahead (default {1}, {2}-{3}); the pieces cost what the hammer charges; remove takes the nearest basket down",
                "ShieldGolf", Plugin.BasketDistance.Value, MinDistance, MaxDistance),
                args => Run(args),
                optionsFetcher: () => new List<string> { "1", "2", "3", "4", "5", "6", "7", "8", "9", "remove", "help" });
        }
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
        try
        {
            // Re-reads the config file so that edits to design, distance or free take effect on
            // the next command without a restart.
            Plugin.Instance.Config.Reload();
            List<string> words = CommandArgs.Words(args.Args);
            // "remove" is only recognised as the first word; anything after it is ignored.
            if (words.Count > 0 && words[0] == "remove") { Remove(player); return; }
            // Default design when no word is given, clamped so a bad config value still names a
            // real design.
            int design = Mathf.Clamp(Plugin.BasketDesign.Value, 1, BasketDesigns.Count);
            float distance = Plugin.BasketDistance.Value;
            if (words.Count > 0)
            {
                // Anything that is not a whole number from 1 to 9, including "help", lands here
                // and prints usage instead of building.
                if (!int.TryParse(words[0], out design) || design < 1 || design > BasketDesigns.Count)
                {
                    args.Context.AddString(
                        $"discbasket [design 1-{BasketDesigns.Count}] [distance {MinDistance}-{MaxDistance} m] builds a basket ahead of you from ordinary pieces, " +
                        $"at the hammer's price: 1 iron funnel and chains, 2 flat iron tray, 3 gallows, 4 backboard, 5 wood funnel, 6 wood ring, 7 small wood ring, 8 light wood ring, 9 lowered light wood ring (no number: {Plugin.BasketDesign.Value}); " +
                        $"discbasket 2 8 is design 2, 8 m ahead; discbasket remove takes the nearest basket (within {RemoveReach} m) down and refunds it");
                    return;
                }
            }
            // The distance is parsed with the invariant culture, so "7.5" works whatever the
            // system locale, and it is clamped only later, in the Build call.
            if (words.Count > 1 && !float.TryParse(words[1],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out distance))
            {
                args.Context.AddString(
                    "discbasket: the second number is the distance in metres, got " + words[1]);
                return;
            }
            bool worldFree = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
            // A world with no build cost already charges nothing, so free is only set outside such
            // worlds, from the config or the player's no-cost cheat.
            bool free = !worldFree && (Plugin.BasketFree.Value || player.NoCostCheat());
            // Free builds are refused unless the console allows cheats; the config flag alone
            // cannot skip payment.
            if (free && !args.Context.IsCheatsEnabled())
            {
                args.Context.AddString(
                    "discbasket: free baskets ([basket] free) need devcommands in a world this game hosts; " +
                    "set free = false to pay for the parts");
                return;
            }
            // Any exception from here on, such as LocalBox or RoofEdges finding nothing to
            // measure, is caught below and logged rather than breaking the console.
            Build(player, design, Mathf.Clamp(distance, MinDistance, MaxDistance), free, worldFree);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[shieldgolf] discbasket failed: " + e);
            Notify.Refusal("ShieldGolf: basket failed, see the BepInEx log");
        }
    }

    // Stand the chosen design on the ground the given distance ahead of the player, facing away
    // from them, paying for the pieces unless free.
    private static void Build(Player p, int design, float distance, bool free, bool worldFree)
    {
        if (!TryResolve(design, out Dictionary<string, Piece> pieces, out List<BasketPart> layout,
                out string missing))
        {
            Notify.Refusal("No building piece called " + missing);
            return;
        }
        // The facing is flattened to the ground plane. When the player looks straight up or down
        // the flattened vector is near zero, so world forward is used instead of normalising it.
        Vector3 ahead = p.transform.forward;
        ahead.y = 0f;
        ahead = ahead.sqrMagnitude < 0.0001f ? Vector3.forward : ahead.normalized;
        Vector3 at = p.transform.position + ahead * distance;
        if (!ZoneSystem.instance.GetSolidHeight(at, out float height, 1000))
        {
            Notify.Refusal("$msg_invalidplacement");
            return;
        }
        // The basket's origin sits on the solid ground height found at that spot, so the layout's
        // pivots are measured up from the ground.
        at.y = height;
        if (Location.IsInsideNoBuildLocation(at))
        {
            Notify.Refusal("$msg_nobuildzone");
            return;
        }
        if (!PrivateArea.CheckAccess(at, 3f, true, false))
        {
            Notify.Refusal("$msg_privatezone");
            return;
        }
        // Every placement check runs before payment, so a refused spot costs nothing. In a no-cost
        // world nothing is paid, and the pieces are not stamped free either.
        if (!free && !worldFree && !Pay(p, layout, pieces)) return;
        // LookRotation of the flattened direction turns the whole layout to face away from the
        // player.
        PlaceParts(p, design, pieces, layout, at, Quaternion.LookRotation(ahead), free);
        Notify.Result($"Basket {design} built" + (worldFree ? " (no build cost in this world)" : ""));
    }

    // Take down the basket nearest the player, all of its pieces.
    private static void Remove(Player p)
    {
        Piece nearest = NearestBasketPiece(p.transform.position, RemoveReach);
        if (nearest == null)
        {
            Notify.Refusal($"No basket within {RemoveReach} m (baskets built before this version are removed with the hammer)");
            return;
        }
        // Access is checked only at the nearest piece's position; the other pieces of that basket
        // are removed without their own checks.
        if (!PrivateArea.CheckAccess(nearest.transform.position, 2f, true, false))
        {
            Notify.Refusal("$msg_privatezone");
            return;
        }
        // Every piece carrying the nearest piece's id within BasketSpan of it is taken down, each
        // dropping its resources unless it was built free.
        int removed = RemoveBasket(BasketId(nearest), nearest.transform.position, null, BasketSpan);
        Plugin.Log.LogInfo($"[shieldgolf] discbasket remove: {removed} pieces");
        Notify.Result($"Basket removed ({removed} pieces)");
    }

    // Resolve the chosen design's prefabs from the scene and lay it out. Fails with the first
    // missing prefab name.
    internal static bool TryResolve(int design, out Dictionary<string, Piece> pieces,
        out List<BasketPart> layout, out string missing)
    {
        // Same as the overload below, with the catch geometry discarded.
        return TryResolve(design, out pieces, out layout, out Catch c, out missing);
    }

    internal static bool TryResolve(int design, out Dictionary<string, Piece> pieces,
        out List<BasketPart> layout, out Catch c, out string missing)
    {
        layout = null;
        missing = null;
        c = default;
        // A design outside 1 to 9 falls back to design 4. Empty names in the design's piece list
        // are skipped, so a design can leave slots unused.
        BasketDesign def = BasketDesigns.Get(design >= 1 && design <= BasketDesigns.Count ? design : 4);
        string[] names = def.Pieces;
        pieces = new Dictionary<string, Piece>();
        foreach (string name in names)
        {
            if (string.IsNullOrEmpty(name)) continue;
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
            // Fails on the first name with no prefab or no Piece component, leaving pieces partly
            // filled and layout null.
            if (piece == null) { missing = name; return false; }
            pieces[name] = piece;
        }
        Dictionary<string, Piece> found = pieces;
        // Measures each prefab's collider box in its own local space. The copy into found is
        // needed because a lambda cannot capture an out parameter.
        Func<string, Box> measure = n => LocalBox(found[n].gameObject);
        switch (def.Kind)
        {
            case BasketKind.Ring:
                var ring = new RingBasketPieces
                {
                    Pole = def.Pole, Crown = def.Crown, Hanger = def.Hanger, Beam = def.Beam,
                    Tile = def.Tile, LongHanger = def.LongHanger,
                    PoleBox = measure(def.Pole), CrownBox = measure(def.Crown), HangerBox = measure(def.Hanger),
                    BeamBox = measure(def.Beam), TileBox = measure(def.Tile), LongHangerBox = measure(def.LongHanger)
                };
                LogSizesOnce(names, measure);
                // Slanted ring designs also need the long hanger's collider axis and length. A
                // piece with no collider extent of at least 0.5 fails the whole resolve with that
                // piece named as missing.
                if (def.Slanted)
                {
                    if (!TrySlantOf(pieces[def.LongHanger].gameObject,
                            out ring.SlantAxis, out ring.SlantLength))
                    { missing = def.LongHanger + " (no long collider)"; return false; }
                    ring.SlantSink = def.SlantSink;
                }
                layout = BasketLayout.BuildRing(ring, def.Low, def.Slope, def.Lean, def.Side,
                    def.BandOverRim, def.Chains);
                c = BasketCatch.Ring(ring, def.Low, def.Slope, def.Side);
                break;
            case BasketKind.Funnel:
                var funnel = new FunnelBasketPieces
                {
                    Pole = def.Pole, Roof = def.Roof, Crown = def.Crown, Hanger = def.Hanger,
                    Rim = def.Rim,
                    PoleBox = measure(def.Pole), RoofEdges = RoofEdges(pieces[def.Roof].gameObject),
                    CrownBox = measure(def.Crown), HangerBox = measure(def.Hanger),
                    RimBox = string.IsNullOrEmpty(def.Rim) ? default(Box) : measure(def.Rim)
                };
                layout = BasketLayout.BuildFunnel(funnel, def.Low);
                c = BasketCatch.Funnel(funnel, def.Low);
                break;
            case BasketKind.Tray:
                var tray = new TrayBasketPieces
                {
                    Pole = def.Pole, Tray = def.Tray, Rim = def.Rim, Crown = def.Crown,
                    PoleBox = measure(def.Pole), TrayBox = measure(def.Tray), RimBox = measure(def.Rim),
                    CrownBox = measure(def.Crown)
                };
                layout = BasketLayout.BuildTray(tray, def.Low, def.Tiles);
                c = BasketCatch.Tray(tray, def.Low, def.Tiles);
                break;
            case BasketKind.Gallows:
                var gallows = new GallowsPieces
                {
                    Post = def.Post, Beam = def.Beam, Hanger = def.Hanger, Tray = def.Tray,
                    Rim = def.Rim,
                    PostBox = measure(def.Post), BeamBox = measure(def.Beam), HangerBox = measure(def.Hanger),
                    TrayBox = measure(def.Tray), RimBox = measure(def.Rim)
                };
                layout = BasketLayout.BuildGallows(gallows, def.Hangers);
                c = BasketCatch.Gallows(gallows);
                break;
            // Every kind not handled above, design 4 among them, is built as a backboard.
            default:
                var backboard = new BackboardPieces
                {
                    Pole = def.Pole, Post = def.Post, Roof = def.Roof, Wall = def.Wall,
                    Beam = def.Beam,
                    PoleBox = measure(def.Pole), PostBox = measure(def.Post),
                    RoofEdges = RoofEdges(pieces[def.Roof].gameObject), WallBox = measure(def.Wall),
                    BeamBox = measure(def.Beam)
                };
                layout = BasketLayout.BuildBackboard(backboard, def.Low, def.Rows);
                c = BasketCatch.Backboard(backboard, def.Low);
                break;
        }
        return true;
    }

    // Place the laid-out pieces around origin, the whole thing turned to facing. All pieces share
    // one basket id; free marks them so that a dismantle drops nothing.
    internal static void PlaceParts(Player p, int design, Dictionary<string, Piece> pieces,
        List<BasketPart> layout, Vector3 origin, Quaternion facing, bool free)
    {
        // A random id from two positive 31-bit draws: the first fills bits 31 to 61 and the second
        // bits 0 to 30, so the halves never overlap and the id is never zero, which BasketId keeps
        // for "not a basket".
        long id = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 31) |
                  (uint)UnityEngine.Random.Range(1, int.MaxValue);
        var userId = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
        Piece anchor = null;
        foreach (BasketPart part in layout)
        {
            Piece prefab = pieces[part.Prefab];
            // The first part's prefab provides the single place effect played for the whole
            // basket.
            if (anchor == null) anchor = prefab;
            // Each part's pivot is a layout position relative to the origin, turned by the
            // basket's facing before being added to the origin.
            Vector3 pos = origin + facing * UnityV3.ToUnity(part.Pivot);
            // Rotations apply right to left: the part's pitch about its own X first, then its yaw,
            // then the basket's facing.
            Quaternion rot = facing * Quaternion.Euler(0f, part.Yaw, 0f) *
                             Quaternion.Euler(part.Pitch, 0f, 0f);
            GameObject copy = UnityEngine.Object.Instantiate(prefab.gameObject, pos, rot);
            // Every piece is credited to the local player with their platform user id, as a hammer
            // placement would be.
            copy.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), userId);
            ZDO zdo = copy.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
            {
                zdo.Set(BasketIdKey, id);
                zdo.Set(BasketDesignKey, design);
                if (free)
                {
                    zdo.Set(BasketFreeKey, true);
                    CheatMark.Apply(zdo);
                }
            }
            // OnPlaced runs after the ZDO stamps are set, so the piece's placement handling sees a
            // piece already marked as part of a basket.
            copy.GetComponent<WearNTear>()?.OnPlaced();
        }
        if (anchor != null) anchor.m_placeEffect.Create(origin, facing, null, 1f);
        Plugin.Log.LogInfo($"[shieldgolf] discbasket: {layout.Count} pieces at {origin}");
    }

    // Summed hammer costs of a set of parts, one entry per item.
    internal static List<KeyValuePair<ItemDrop, int>> Cost(List<BasketPart> layout,
        Dictionary<string, Piece> pieces)
    {
        var costs = new Dictionary<string, KeyValuePair<ItemDrop, int>>();
        // BasketLayout.Count gives how many of each prefab the layout uses, keyed by prefab name.
        foreach (KeyValuePair<string, int> have in BasketLayout.Count(layout))
            foreach (Piece.Requirement r in pieces[have.Key].m_resources)
            {
                if (r.m_resItem == null || r.m_amount <= 0) continue;
                // Costs are merged by the item's shared name across all prefabs. For example, four
                // poles needing 2 of an item each and one roof needing 2 of the same item sum to
                // 10.
                string key = r.m_resItem.m_itemData.m_shared.m_name;
                int prev = costs.TryGetValue(key, out KeyValuePair<ItemDrop, int> cv) ? cv.Value : 0;
                costs[key] = new KeyValuePair<ItemDrop, int>(r.m_resItem, prev + r.m_amount * have.Value);
            }
        return costs.Values.ToList();
    }

    private static bool Pay(Player p, List<BasketPart> layout, Dictionary<string, Piece> pieces)
        {
            // Turns the summed costs into item name and amount for the inventory calls below.
            Dictionary<string, int> need = Cost(layout, pieces)
                .ToDictionary(kv => kv.Key.m_itemData.m_shared.m_name, kv => kv.Value);
            Inventory inv = p.GetInventory();
            // Collects the shortfall for every item the player lacks, so one message lists
            // everything still needed.
            List<string> missing = need
                .Where(kv => inv.CountItems(kv.Key) < kv.Value)
                .Select(kv => kv.Value - inv.CountItems(kv.Key) + " " + kv.Key)
                .ToList();
            if (missing.Count > 0)
            {
                Notify.Refusal("A basket needs " + string.Join(", ", missing) + " more");
                return false;
            }
            // Payment is all or nothing: items are removed only after every requirement is known
            // to be met.
            foreach (KeyValuePair<string, int> kv in need) inv.RemoveItem(kv.Key, kv.Value);
            return true;
        }

    // The size of each piece the first time it is seen.
    private static void LogSizesOnce(IEnumerable<string> names, Func<string, Box> box)
    {
        foreach (string n in names)
        {
            // Empty slots are skipped, and the set's Add returns false for a name already logged.
            if (string.IsNullOrEmpty(n) || !SizesLogged.Add(n)) continue;
            Box m = box(n);
            Plugin.Log.LogInfo(string.Format("[shieldgolf] piece size {0}: min ({1:0.###}, {2:0.###}, {3:0.###}) max ({4:0.###}, {5:0.###}, {6:0.###})",
                n, m.Min.X, m.Min.Y, m.Min.Z, m.Max.X, m.Max.Y, m.Max.Z));
        }
    }

    // The slant of a piece's collider: the axis and length of its largest collider extent, up the
    // Y-positive end.
    internal static bool TrySlantOf(GameObject prefab, out V3 axis, out float length)
    {
        axis = new V3();
        length = 0f;
        Transform root = prefab.transform;
        Vector3 best = Vector3.zero;
        // Inactive children are included, and trigger colliders are skipped because they do not
        // shape the piece.
        foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (col.isTrigger) continue;
            Vector3 extent = Vector3.zero;
            // Each collider gives a size vector: a box its size, a capsule its height along its
            // direction axis, a mesh its bounds. Other collider types are not considered.
            switch (col)
            {
                case BoxCollider bc:
                    extent = bc.size;
                    break;
                case CapsuleCollider cc:
                    extent = cc.direction == 0 ? new Vector3(cc.height, 0f, 0f)
                        : cc.direction == 1 ? new Vector3(0f, cc.height, 0f)
                        : new Vector3(0f, 0f, cc.height);
                    break;
                case MeshCollider mc when mc.sharedMesh != null:
                    extent = mc.sharedMesh.bounds.size;
                    break;
                default:
                    continue;
            }
            // Only the collider's longest local axis is kept, as a vector along that axis. A box
            // of size (0.2, 4, 0.2) gives (0, 4, 0).
            Vector3 dominant = extent.x >= extent.y && extent.x >= extent.z
                ? new Vector3(extent.x, 0f, 0f)
                : extent.y >= extent.z ? new Vector3(0f, extent.y, 0f)
                : new Vector3(0f, 0f, extent.z);
            // Carried through the collider's transform into the prefab root's space, which applies
            // child rotation and scale. A (0, 4, 0) extent on a child tilted 30° becomes a
            // length-4 vector 30° from the root's up.
            Vector3 inRoot = root.InverseTransformVector(col.transform.TransformVector(dominant));
            if (inRoot.magnitude > best.magnitude) best = inRoot;
        }
        // Below half a metre there is no usable long axis. The vector is then flipped to point up,
        // so the axis always has y of zero or more.
        if (best.magnitude < 0.5f) return false;
        if (best.y < 0f) best = -best;
        length = best.magnitude;
        Vector3 unit = best / length;
        axis = UnityV3.ToV3(unit);
        if (SizesLogged.Add(prefab.name + "#slant"))
            Plugin.Log.LogInfo(string.Format(
                "[shieldgolf] piece slant {0}: axis ({1:0.###}, {2:0.###}, {3:0.###}) = {4:0.#}° from upright, length {5:0.###}",
                prefab.name, unit.x, unit.y, unit.z, Mathf.Acos(unit.y) * Mathf.Rad2Deg, length));
        return true;
    }

    /// <summary>
    /// The axis-aligned box, in the prefab root's local space, around all its non-trigger box and
    /// mesh colliders. Capsules are not measured here. It throws when there is nothing to measure.
    /// </summary>
    internal static Box LocalBox(GameObject prefab)
    {
            Transform root = prefab.transform;
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            // min starts at the largest float and max at its negation, so the first corner added
            // sets both.
            var max = -min;
            bool any = false;
            void Add(Transform t, Bounds b)
            {
                // Bits 0, 1 and 2 of i choose min or max on X, Y and Z, giving all eight corners
                // of the bounds. Each corner goes through the child's transform back into root
                // space, so rotated children still widen the box correctly.
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 local = root.InverseTransformPoint(t.TransformPoint(corner));
                    min = Vector3.Min(min, local);
                    max = Vector3.Max(max, local);
                }
                any = true;
            }
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (col.isTrigger) continue;
                if (col is BoxCollider box) Add(col.transform, new Bounds(box.center, box.size));
                else if (col is MeshCollider mesh && mesh.sharedMesh != null)
                    Add(col.transform, mesh.sharedMesh.bounds);
            }
            if (!any)
            {
                // No collider to measure: fall back to the piece's meshes.
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null) Add(mf.transform, mf.sharedMesh.bounds);
            }
            if (!any) throw new InvalidOperationException(prefab.name + " has no collider or mesh to measure");
            return new Box(UnityV3.ToV3(min), UnityV3.ToV3(max));
    }

    // A sloped piece's two ends, read back from its snap points.
    private static Roof RoofEdges(GameObject prefab)
    {
            Transform root = prefab.transform;
            // Snap points are child transforms whose names begin with the hud snap point prefix.
            // Their positions are brought into the root's local space.
            var pts = prefab.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("$hud_snappoint", StringComparison.Ordinal))
                .Select(t => root.InverseTransformPoint(t.position)).ToList();
            if (pts.Count < 2)
                throw new InvalidOperationException(prefab.name + " has no snap points to find its slope");
            // A rise of under 0.1 between the lowest and highest snap point counts as flat, and
            // the piece is refused.
            float lo = pts.Min(v => v.y), hi = pts.Max(v => v.y);
            if (hi - lo < 0.1f) throw new InvalidOperationException(prefab.name + " is not sloped");
            V3 Centre(IEnumerable<Vector3> vs)
            {
                var list = vs.ToList();
                return UnityV3.ToV3(list.Aggregate(Vector3.zero, (a, b) => a + b) / list.Count);
            }
            // Each edge is the average of the snap points within 0.05 of the lowest or highest
            // height.
            V3 low = Centre(pts.Where(v => v.y < lo + 0.05f));
            // Reach is the farthest any snap point lies from the low edge's centre along X or Z
            // alone. Points at x ±1 with z 0 and 2 give reach 2 from a low centre at x 0, z 0.
            float reach = pts.Max(v => Math.Max(Math.Abs(v.x - low.X), Math.Abs(v.z - low.Z)));
            return new Roof
            {
                LowEdge = low,
                HighEdge = Centre(pts.Where(v => v.y > hi - 0.05f)),
                Reach = reach
            };
    }

    // --- remove -------------------------------------------------------------

    internal static Piece NearestBasketPiece(Vector3 at, float reach)
    {
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, reach, pieces);
            Piece best = null;
            float bestDist = float.MaxValue;
            foreach (Piece piece in pieces)
            {
                // Pieces with no basket id, anything not built by this command, are ignored.
                if (BasketId(piece) == 0) continue;
                float d = Vector3.Distance(piece.transform.position, at);
                if (d < bestDist) { bestDist = d; best = piece; }
            }
            return best;
    }

    // The pieces a basket id names within the radius of a point.
    internal static List<Piece> PiecesOf(long id, Vector3 at, float radius = BasketSpan)
    {
        var all = new List<Piece>();
        Piece.GetAllPiecesInRadius(at, radius, all);
        // Keeps only pieces stamped with exactly this id; a basket's pieces beyond the radius are
        // left out.
        all.RemoveAll(x => BasketId(x) != id);
        return all;
    }

    // The design a basket is built on: from the stamp where present, else told apart by what is
    // there (each design has pieces no other uses).
    internal static int DesignOf(List<Piece> parts)
    {
        // The first piece carrying a positive design stamp decides.
        foreach (Piece x in parts)
        {
            ZDO z = x.GetComponent<ZNetView>()?.GetZDO();
            int d = z == null ? 0 : z.GetInt(BasketDesignKey, 0);
            if (d > 0) return d;
        }
        var names = new HashSet<string>();
        foreach (Piece x in parts) names.Add(Utils.GetPrefabName(x.gameObject));
        var b1 = BasketDesigns.Get(1);
        var b2 = BasketDesigns.Get(2);
        var b3 = BasketDesigns.Get(3);
        var b4 = BasketDesigns.Get(4);
        var b5 = BasketDesigns.Get(5);
        var b6 = BasketDesigns.Get(6);
        var b8 = BasketDesigns.Get(8);
        // Only ring designs use design 6's beam, so any such beam makes it a ring basket. Design
        // 8's long hanger then marks 8; otherwise design 5's crown tells 6 from 7.
        int rings = 0;
        foreach (Piece x in parts)
            if (Utils.GetPrefabName(x.gameObject) == b6.Beam) rings++;
        if (rings > 0)
            return !names.Contains(b8.LongHanger) ? (names.Contains(b5.Crown) ? 6 : 7) : 8;
        // A funnel roof means design 1, 4 or 5: design 4's wall picks 4, design 5's crown without
        // design 1's crown picks 5, and anything else there is 1.
        if (names.Contains(b5.Roof) || names.Contains(b1.Roof) || names.Contains(b4.Roof))
            return names.Contains(b4.Wall) ? 4 : (names.Contains(b5.Crown) && !names.Contains(b1.Crown)) ? 5 : 1;
        // Otherwise design 3's beam marks the gallows and design 2's tray the flat tray; 0 means
        // nothing was recognised.
        return names.Contains(b3.Beam) ? 3 : names.Contains(b2.Tray) ? 2 : 0;
    }

    // The origin and facing a design was laid at from where its parts stand now: the upright
    // column posts give the facing, and fitting the local pivots onto their centres the origin.
    // False where there is no post.
    internal static bool TryFrame(List<Piece> parts, List<BasketPart> layout, out Vector3 origin,
        out Quaternion facing)
    {
        origin = Vector3.zero;
        facing = Quaternion.identity;
        // The first part of a layout is taken as the design's pole, so the layout must not be
        // empty.
        string pole = layout[0].Prefab;
            // Only poles standing within about 8° of upright count. These are the pieces placed
            // with no yaw or pitch, whose rotation is the basket's facing itself.
            var posts = parts.FindAll(x => Utils.GetPrefabName(x.gameObject) == pole &&
                                           x.transform.up.y > 0.99f);
            // The matching local posts are the pole parts laid with zero yaw and pitch.
            var localPosts = layout.FindAll(x => x.Prefab == pole && x.Yaw == 0f && x.Pitch == 0f);
            if (posts.Count == 0 || localPosts.Count == 0) return false;
            Vector3 actual = Vector3.zero;
            foreach (Piece x in posts) actual += x.transform.position;
            actual /= posts.Count;
            V3 local = V3.Zero;
            foreach (BasketPart x in localPosts) local += x.Pivot;
            local /= localPosts.Count;
            // The facing is the first upright post's yaw alone, and the origin is found so that
            // the mean local pivot lands on the mean post position. For example, a local mean of
            // (0, 1, 0), posts averaging (10, 1, 5) and no turn give an origin of (10, 0, 5).
            facing = Quaternion.Euler(0f, posts[0].transform.rotation.eulerAngles.y, 0f);
            origin = actual - facing * UnityV3.ToUnity(local);
            return true;
    }

    /// <summary>
    /// Zero for a null piece, a piece with no network view or ZDO, or one never stamped with a
    /// basket id.
    /// </summary>
    internal static long BasketId(Piece piece)
    {
        ZDO zdo = piece == null ? null : piece.GetComponent<ZNetView>()?.GetZDO();
        return zdo == null ? 0L : zdo.GetLong(BasketIdKey, 0L);
    }

    internal static int RemoveBasket(long id, Vector3 at, Piece skip, float radius = BasketSpan)
    {
        var all = new List<Piece>();
        Piece.GetAllPiecesInRadius(at, radius, all);
        int removed = 0;
        foreach (Piece piece in all)
        {
            // skip leaves one piece untouched, and Remove passes null so none is spared.
            if (piece == skip) continue;
            ZNetView view = piece.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo == null || zdo.GetLong(BasketIdKey, 0L) != id) continue;
            // Ownership is claimed before dropping and destroying, so the ZDO belongs to this
            // client when the destroy is issued.
            view.ClaimOwnership();
            // Drops go through the patched DropResources, so pieces stamped free drop nothing.
            piece.DropResources();
            ZNetScene.instance.Destroy(piece.gameObject);
            removed++;
        }
        return removed;
    }

    // A basket built for free must not return materials when it is dismantled.
    [HarmonyPatch(typeof(Piece), "DropResources")]
    private static class DropResourcesPatch
    {
        /// <summary>
        /// Returning false skips the game's DropResources. This applies to pieces stamped free,
        /// whether they are dismantled with the hammer or removed by RemoveBasket, while every
        /// other piece drops as usual.
        /// </summary>
        private static bool Prefix(Piece __instance)
        {
            ZDO z = __instance.GetComponent<ZNetView>()?.GetZDO();
            return z == null || !z.GetBool(BasketFreeKey, false);
        }
    }
}
}
