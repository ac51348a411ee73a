using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf;

// The marker on a disc basket the hammer offers in its Misc tab: which basket design it stands for.
// When the player places it, the plugin builds the design's real pieces at their spots and yaws,
// and removing one of them with the hammer takes the rest of the basket down with it.
public class BasketStandIn : MonoBehaviour
{
    public int Design;
}

public static class BasketHammer
{
    private static readonly int[] Order = { 5, 6, 7, 8, 9, 1, 2, 3, 4 }; // the wood ones first, then the iron ones
    /// <summary>
    /// Titles and Blurbs are indexed by design number, not by position in Order, so entry 0 is an
    /// empty filler and design 5 always reads index 5.
    /// </summary>
    private static readonly string[] Titles = { "", "Disc basket: iron funnel", "Disc basket: iron tray", "Disc basket: gallows",
        "Disc basket: backboard", "Disc basket: wood funnel", "Disc basket: wood ring", "Disc basket: small wood ring", "Disc basket: light wood ring", "Disc basket: lowered light wood ring" };
    private static readonly string[] Blurbs = { "", "Iron crown and chains over a thatch funnel that slides a shield to the pole.",
        "A flat iron tray on a pole, with a rim and a crossed crown.",
        "An iron tray hanging from a curtain of iron poles between two posts.",
        "A thatch funnel with a wooden wall behind it: bank it off the wall.",
        "Wood crown and wooden chains over a thatch funnel. No iron needed.",
        "A round basket: a ring of wood beams on a tray sloping to the pole, a spoked top with log chains leaning in to the pole. No iron needed.",
        "The wood ring's harder little sister: 3.6 m across, its top set low, sixteen short log chains ending at the rim. No iron needed.",
        "An hourglass of eight slanted logs crossing beside the pole, a wide band over their tops: the whole tray is open under it. No iron needed.",
        "The light wood ring a metre deep in the ground: its tray at knee height. No iron needed." };
    /// <summary>
    /// Found by reflection and called on the player after the table changes; when null, Tick skips
    /// the call.
    /// </summary>
    private static readonly MethodInfo UpdateKnown = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
    /// <summary>
    /// Built once by Make and reused; Tick re-adds any of them the hammer's table no longer holds.
    /// </summary>
    private static readonly List<GameObject> StandIns = new();
    private static readonly MethodInfo LoadImage =
        Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
    private static GameObject _holder;
    /// <summary>
    /// Set on any failure in Tick, or when no design could be laid out; after that Tick returns at
    /// once for as long as the plugin stays loaded.
    /// </summary>
    private static bool _failed;

    public static void Tick(Player p)
    {
        if (_failed || p == null || ZNetScene.instance == null || ObjectDB.instance == null) return;
        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        PieceTable table = hammer == null ? null : hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
        if (table == null || (StandIns.Count > 0 && StandIns.All(table.m_pieces.Contains))) return;
        try
        {
            // Make runs only while the list is empty; if it is still empty afterwards, no design
            // resolved and _failed stops further tries.
            if (StandIns.Count == 0) Make();
            if (StandIns.Count == 0) { _failed = true; Plugin.Log.LogWarning("hammer: no disc basket could be laid out, none in the Misc tab"); return; }
            foreach (var si in StandIns) if (!table.m_pieces.Contains(si)) table.m_pieces.Add(si);
            UpdateKnown?.Invoke(p, null);
            Plugin.Log.LogInfo($"hammer: {StandIns.Count} disc baskets in the Misc tab");
        }
        catch (Exception e) { _failed = true; Plugin.Log.LogError("hammer baskets failed, use discbasket instead: " + e); }
    }

    private static void Make()
    {
        // The holder is inactive, so the copies made under it stay inactive and none acts in the
        // world; DontDestroyOnLoad keeps them across scene loads.
        _holder = new GameObject("shieldgolf_basket_standins");
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        foreach (int d in Order)
        {
            // Each design is tried on its own: a missing building piece or an exception drops only
            // that design, and the rest still go into the tab.
            try
            {
                if (!BasketCommand.Resolve(d, out var pieces, out var layout, out var missing))
                { Plugin.Log.LogWarning($"hammer: basket {d} left out, no building piece called {missing}"); continue; }
                StandIns.Add(StandIn(d, pieces, layout));
            }
            catch (Exception e) { Plugin.Log.LogError($"hammer: basket {d} left out: {e.Message}"); }
        }
    }

    // The stand-in is a copy of the design's first piece with copies of the other pieces hung under it
    // at their place in the layout, so the hammer shows the whole basket. The hung copies are stripped
    // to their looks: no snaps that could connect the ghost to the world, nothing else of a piece.
    private static GameObject StandIn(int design, Dictionary<string, Piece> pieces, List<BasketPart> layout)
    {
        BasketPart anchor = layout[0];
        Piece kind = pieces[anchor.Prefab];
        var model = UnityEngine.Object.Instantiate(kind.gameObject, _holder.transform);
        model.name = "shieldgolf_basket" + design;
        // Offsets are turned by minus the anchor's yaw so they are measured in the anchor's own
        // frame. For example, with anchor yaw 90, a part 1 m along +X from the anchor gets
        // localPosition (0, 0, 1).
        Quaternion spin = Quaternion.Euler(0f, -anchor.Yaw, 0f);
        for (int i = 1; i < layout.Count; i++)
        {
            BasketPart p = layout[i];
            var part = UnityEngine.Object.Instantiate(pieces[p.Prefab].gameObject, model.transform);
            part.name = p.Prefab;
            Vector3 local = new(p.Pivot.X - anchor.Pivot.X, p.Pivot.Y - anchor.Pivot.Y, p.Pivot.Z - anchor.Pivot.Z);
            part.transform.localPosition = spin * local;
            // Pitch turns the part about its own X axis first, then the yaw relative to the
            // anchor, so a tilted part leans along its own facing.
            part.transform.localRotation = Quaternion.Euler(0f, p.Yaw - anchor.Yaw, 0f) * Quaternion.Euler(p.Pitch, 0f, 0f);
            StripToModel(part);
        }
        Piece piece = model.GetComponent<Piece>();
        piece.m_name = Titles[design];
        piece.m_description = Blurbs[design] + " Place it by its pole. Built from ordinary pieces; removing any of them with the hammer takes down the whole basket.";
        piece.m_icon = Icon(design) ?? kind.m_icon;
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_usage = (Piece.UsageTagFlags)1;
        // Requirements come from BasketCommand.Cost over the whole layout, not from the first
        // piece alone.
        piece.m_resources = BasketCommand.Cost(layout, pieces)
            .Select(kv => new Piece.Requirement { m_resItem = kv.Key, m_amount = kv.Value, m_recover = true })
            .ToArray();
        model.AddComponent<BasketStandIn>().Design = design;
        return model;
    }

    // Where the basket's frame lies and how it faces when its first part is put down at pos and rot.
    internal static void Anchor(BasketPart anchor, Vector3 pos, Quaternion rot, out Vector3 origin, out Quaternion facing)
    {
        // Undoing the anchor's layout yaw from the placement rotation gives the basket frame's
        // facing, and origin + facing * anchor.Pivot comes back to pos.
        facing = rot * Quaternion.Euler(0f, -anchor.Yaw, 0f);
        origin = pos - facing * UnityV3.ToUnity(anchor.Pivot); // where the basket's own frame starts, so pieces kept where they were laid down
    }

    // Strips a copied part to its looks: its snap points go, and so does every component but
    // transforms, meshes, renderers and LOD groups.
    private static void StripToModel(GameObject model)
    {
        // ToList takes a snapshot so destroying snap points does not disturb the loop; the part's
        // own root is kept even if it is tagged.
        foreach (Transform t in model.GetComponentsInChildren<Transform>(true).ToList())
            if (t != null && t != model.transform && t.CompareTag("snappoint"))
                UnityEngine.Object.DestroyImmediate(t.gameObject);
        // Up to six passes: Unity will not remove a component that another one still needs, so
        // that component is left for a later pass after its dependents are gone. The try lets one
        // failure pass so the others still go.
        for (int pass = 0; pass < 6; pass++)
        {
            var doomed = model.GetComponentsInChildren<Component>(true).Where(c => c != null && c is not (Transform or MeshFilter or Renderer or LODGroup)).ToList();
            if (doomed.Count == 0) return;
            foreach (var c in doomed)
            {
                try { UnityEngine.Object.DestroyImmediate(c); }
                catch { }
            }
        }
        // Whatever six passes could not remove stays on the preview and is only logged.
        foreach (var leftover in model.GetComponentsInChildren<Component>(true).Where(c => c != null && c is not (Transform or MeshFilter or Renderer or LODGroup)))
            Plugin.Log.LogWarning($"hammer: {model.name} preview keeps {leftover.GetType().Name}");
    }

    private static Sprite Icon(int design)
    {
        // Icons are PNGs embedded in the plugin as ShieldGolf.icons.basket-<design>.png; a design
        // without one gets null and keeps the copied piece's icon.
        using var res = typeof(BasketHammer).Assembly.GetManifestResourceStream($"ShieldGolf.icons.basket-{design}.png");
        if (res == null) return null;
        using var png = new MemoryStream();
        res.CopyTo(png);
        // The 2 by 2 size is only a start, since LoadImage resizes the texture to the PNG; a false
        // result or a missing LoadImage gives null.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { tex, png.ToArray() })) return null;
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
    }

    // Placing one: every basket part goes down, in the shape the command builds. The marker never reaches PlacePiece's own code.

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    private static class PlacePiecePatch
    {
        private static bool Prefix(Player __instance, Piece piece, Vector3 pos, Quaternion rot, bool cheated)
        {
            var si = piece == null ? null : piece.GetComponent<BasketStandIn>();
            if (si == null) return true;
            try
            {
                // Pieces are resolved again at placement time. On any failure the prefix still
                // returns false, so nothing at all is placed.
                if (BasketCommand.Resolve(si.Design, out var pieces, out var layout, out var missing))
                {
                    BasketHammer.Anchor(layout[0], pos, rot, out var origin, out var freeYaw);
                    BasketCommand.PlaceParts(__instance, si.Design, pieces, layout, origin, freeYaw, cheated);
                }
                else Plugin.Log.LogError($"hammer: basket {si.Design} not built, no building piece called {missing}");
            }
            catch (Exception e) { Plugin.Log.LogError("hammer: basket not built: " + e); }
            return false;
        }
    }

    // Hammering one part of a basket: the whole basket comes down.

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    private static class RemovePiecePatch
    {
        private static readonly AccessTools.FieldRef<Player, int> RemoveMask = AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");
        /// <summary>
        /// Distance in metres handed to RemoveBasket with the spot where the hammered piece stood.
        /// </summary>
        private const float HammerReach = 10f;
        internal sealed class Target { public Piece Piece; public long Id; public Vector3 At; }

        /// <summary>
        /// Runs before the game removes anything, while the hit piece still exists, so its basket
        /// id and position can still be read. The 50 m ray uses the player's own removal mask.
        /// </summary>
        private static void Prefix(Player __instance, out Target __state)
        {
            __state = null;
            try
            {
                var cam = GameCamera.instance;
                if (cam == null || !Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 50f, RemoveMask(__instance))) return;
                Piece hit_piece = hit.collider.GetComponentInParent<Piece>();
                long id = BasketCommand.BasketId(hit_piece);
                // Id 0 means the piece belongs to no basket, so __state stays null and the postfix
                // does nothing.
                if (id != 0) __state = new Target { Piece = hit_piece, Id = id, At = hit_piece.transform.position };
            }
            catch (Exception e) { Plugin.Log.LogError("hammer: basket lookup failed: " + e); }
        }

        private static void Postfix(bool __result, Target __state)
        {
            // When __result is false the game removed nothing, so the basket is left standing.
            if (!__result || __state == null) return;
            try
            {
                int doomed = BasketCommand.RemoveBasket(__state.Id, __state.At, __state.Piece, HammerReach);
                // The logged count adds one to RemoveBasket's result for the hammered piece.
                Plugin.Log.LogInfo($"hammer: basket removed ({doomed + 1} pieces)");
            }
            catch (Exception e) { Plugin.Log.LogError("hammer: basket removal failed: " + e); }
        }
    }
}
