using System;
using System.Collections.Generic;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf {
  /// <summary>
  /// Tournament tees and holes (admin only).  A tee is a run of floor
  /// pieces the tournament should serve from: stand on that floor and
  /// type "disctee N", and the combined footprint of the floor pieces
  /// around you goes to the server as hole N's tee.  A hole marks the
  /// basket in three numbers: the design it was measured from, where it
  /// stands, and which way it faces; "dischole N [par]" reads all three
  /// from the basket under the crosshair, and par defaults to 3.
  ///
  /// These are registered from Terminal.InitTerminal's postfix.
  /// </summary>
  public static class HoleCommands {
    const float TeeReach = 3f;     // floor pieces within this many metres count
    const int TeeMaxPieces = 16;   // at most this many, the nearest first
    const float HoleReach = 8f;

    /// <summary>
    /// Every command runs through here so that a throw inside it is logged and reported instead of
    /// escaping into the terminal; with no local player or no routed RPC there is nothing to send
    /// to, so the command does nothing.
    /// </summary>
    static void Guard(Terminal.ConsoleEventArgs args, Action<Player, List<string>, Terminal.ConsoleEventArgs> run) {
      Player p = Player.m_localPlayer;
      if (p == null || ZRoutedRpc.instance == null) return; // main menu
      try { run(p, CommandArgs.Words(args.Args), args); }
      catch (Exception e) { Plugin.Log.LogError("[shieldgolf] command failed: " + e); Notify.Refusal("ShieldGolf: command failed, see the BepInEx log"); }
    }

    /// <summary>
    /// Prints why nothing can be sent: no plugin on the server, or no state received from it yet.
    /// </summary>
    static bool ServerOrSay(Player p, Terminal.ConsoleEventArgs args) {
      if (TournamentClient.State != null) return true;
      args.Context.AddString(TournamentClient.NoServer
        ? "no scored-round server: the dedicated server runs no ShieldGolf plugin"
        : "no answer from the tournament server yet");
      return false;
    }

    // ---- tees ---------------------------------------------------------------

    static void Tee(Player p, List<string> words, Terminal.ConsoleEventArgs args) {
      // The words are re-prefixed with "tee" so the same parser that reads round commands checks
      // the hole number here.
      AdminCommand cmd = AdminText.Parse("tee " + string.Join(" ", words));
      if (cmd.Error != null) { args.Context.AddString("disctee: " + cmd.Error); return; }
      // Parse errors are reported before the server check, so a typo is caught even with no server
      // reachable.
      if (!ServerOrSay(p, args)) return;

      List<Piece> floor = new List<Piece>();
      Piece.GetAllPiecesInRadius(p.transform.position, TeeReach, floor);
      // Only pieces whose prefab name contains "floor" count; walls and other pieces in reach are
      // dropped.
      floor.RemoveAll(x => !Utils.GetPrefabName(x.gameObject).Contains("floor"));
      // Nearest first, so the cap below keeps the pieces closest to the player rather than an
      // arbitrary sixteen.
      floor.Sort((a, b) => Vector3.Distance(a.transform.position, p.transform.position).CompareTo(
                           Vector3.Distance(b.transform.position, p.transform.position)));
      if (floor.Count > TeeMaxPieces) floor.RemoveRange(TeeMaxPieces, floor.Count - TeeMaxPieces);
      // Checked after filtering and capping; an empty list would leave the box at its infinite
      // start values.
      if (floor.Count == 0) {
        args.Context.AddString("disctee: stand on floor pieces (stone or wood floor) and try again");
        return;
      }

      // Their combined footprint; the height is where the player stands.
      TeeBox box = new TeeBox { MinX = float.MaxValue, MaxX = float.MinValue,
                                MinZ = float.MaxValue, MaxZ = float.MinValue,
                                Y = p.transform.position.y };
      // Starting from MaxValue/MinValue, the first piece sets both bounds. A piece with no
      // collider counts as a 1 m cube at its position, so a floor at (4, y, 2) adds x 3.5 to 4.5
      // and z 1.5 to 2.5.
      foreach (Piece pc in floor) {
        Collider c = pc.GetComponentInChildren<Collider>();
        Bounds b = c != null ? c.bounds : new Bounds(pc.transform.position, Vector3.one);
        box.MinX = Mathf.Min(box.MinX, b.min.x); box.MaxX = Mathf.Max(box.MaxX, b.max.x);
        box.MinZ = Mathf.Min(box.MinZ, b.min.z); box.MaxZ = Mathf.Max(box.MaxZ, b.max.z);
      }

      // One tee per message; the text carries the hole number and the box rides alongside it.
      AdminMsg msg = new AdminMsg { Text = "tee " + cmd.Number };
      msg.Tees.Add(box);
      TournamentClient.Send("SG1_Admin", w => msg.Write(w));
      args.Context.AddString(string.Format("disctee: hole {0}'s tee is {1} floor piece{2}, {3:0.0} by {4:0.0} m; sent to the server",
        cmd.Number, floor.Count, floor.Count == 1 ? "" : "s", box.MaxX - box.MinX, box.MaxZ - box.MinZ));
    }

    // ---- holes --------------------------------------------------------------

    static void Hole(Player p, List<string> words, Terminal.ConsoleEventArgs args) {
      AdminCommand cmd = AdminText.Parse("hole " + string.Join(" ", words));
      if (cmd.Error != null) { args.Context.AddString("dischole: " + cmd.Error); return; }
      if (!ServerOrSay(p, args)) return;

      // Where the crosshair hits, else where the player stands; the nearest
      // basket piece to that point.
      Vector3 hit;
      // If the crosshair hits nothing, the search starts from the player's feet instead.
      if (!DiscThrow.AimPoint(p.GetLookDir(), out hit)) hit = p.transform.position;
      Piece root = BasketCommand.NearestBasketPiece(hit, HoleReach);
      if (root == null) { args.Context.AddString(string.Format("dischole: look at a basket (none within {0} m of the crosshair)", HoleReach)); return; }

      long id = BasketCommand.BasketId(root);
      // All pieces of this basket within 6 m of its root, used to tell the design and find the
      // frame.
      List<Piece> pieces = BasketCommand.PiecesOf(id, root.transform.position, 6f);
      int design = BasketCommand.DesignOf(pieces);
      // Design 0 means the pieces matched no known design; the hole is not sent.
      if (design == 0) { args.Context.AddString("dischole: cannot tell this basket's design from its pieces"); return; }
      // Only a warning: the message is still sent and the server decides whether to accept it.
      if (!BasketCatch.Calibrated[design]) args.Context.AddString(string.Format(
        "dischole: design {0} has no real rest position logged yet; the server takes it only while calibrating", design));

      List<BasketPart> ladder; Catch shape; string missing;
      Dictionary<string, Piece> found;
      // Every building piece the design names must exist; the first one missing is reported by
      // name.
      if (!BasketCommand.Resolve(design, out found, out ladder, out shape, out missing)) {
        args.Context.AddString("dischole: no building piece called " + missing); return;
      }
      Vector3 origin; Quaternion yaw;
      // The origin and facing come from the pole part; if it is not loaded, no frame can be given.
      if (!BasketCommand.Frame(pieces, ladder, out origin, out yaw)) { args.Context.AddString("dischole: the basket's pole is not loaded"); return; }

      AdminMsg msg = new AdminMsg {
        Text = string.Format("hole {0} {1}", cmd.Number, cmd.Par),
        HasBasket = true, Basket = new HoleGeometry {
          BasketId = id, Origin = UnityV3.ToV3(origin), YawDeg = yaw.eulerAngles.y, Design = design, Catch = shape }
      };
      TournamentClient.Send("SG1_Admin", w => msg.Write(w));
      args.Context.AddString(string.Format("dischole: hole {0} (par {1}) is the design {2} basket at {3:F1}, facing {4:0}°; sent to the server",
        cmd.Number, cmd.Par, design, origin, yaw.eulerAngles.y));
      // Logged to three decimals, where the terminal shows one, so the exact geometry sent can be
      // checked later.
      Plugin.Log.LogInfo(string.Format("[shieldgolf] dischole hole={0} par={1} design={2} origin={3:F3} yaw={4:F2}", cmd.Number, cmd.Par, design, origin, yaw.eulerAngles.y));
    }

    // ---- round, and its typo --------------------------------------------

    /// <summary>
    /// The round command itself: the words go to the server unchanged — one
    /// parser, one place to add a word.  "round find" is the exception:
    /// locating is the finder's own sight, not the server's, so it is
    /// answered here and goes nowhere.
    /// </summary>
    static void Tournament(Player p, List<string> words, Terminal.ConsoleEventArgs args) {
      // "find" needs no server, so it is answered before the server check and works outside a
      // round.
      if (words.Count > 0 && words[0] == "find") {
        string answered = CourseMarks.Find(p);
        args.Context.AddString("round find: " + answered);
        Notify.Result(answered);
        return;
      }
      AdminCommand cmd = AdminText.Parse(string.Join(" ", words));
      // Tee and hole need the player's position or crosshair, so they are turned away here even
      // though the parser accepts them.
      if (cmd.Kind == AdminKind.Tee || cmd.Kind == AdminKind.Hole) { args.Context.AddString("use disctee and dischole for those"); return; }
      if (cmd.Error != null) { args.Context.AddString("round: " + cmd.Error); return; }
      if (!ServerOrSay(p, args)) return;
      // "lost" is sent as its own message type rather than as admin text.
      if (cmd.Kind == AdminKind.Lost) {
        // "lost" goes to the server as its own message.
        TournamentClient.Send("SG1_Lost", w => new LostMsg().Write(w));
        args.Context.AddString("round: told the server the shield is lost");
        return;
      }
      // The original words go out unchanged; the server parses them again.
      AdminMsg msg = new AdminMsg { Text = string.Join(" ", words) };
      TournamentClient.Send("SG1_Admin", w => msg.Write(w));
      args.Context.AddString("round: sent " + msg.Text);
    }

    [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static class InitTerminalPatch {
      /// <summary>
      /// InitTerminal can run more than once; without this flag each run would register every
      /// command again.
      /// </summary>
      static bool _added;
      static void Postfix() {
        if (_added) return;
        _added = true;
        new Terminal.ConsoleCommand("disctee", "N - ShieldGolf scored rounds: the floor pieces under you become hole N's tee (admins)",
          args => Guard(args, Tee));
        new Terminal.ConsoleCommand("dischole", "N [par] - ShieldGolf scored rounds: the basket under the crosshair becomes hole N's basket, par 3 unless given (admins)",
          args => Guard(args, Hole));
        new Terminal.ConsoleCommand("round",
          "create [name] | join <name or number> | leave | list | close [name or number] | scores [name or number] | lost | find | void <player> - ShieldGolf scored rounds on the server (find works anywhere; void is for admins)",
          args => Guard(args, Tournament),
          optionsFetcher: () => new List<string> { "create", "join", "leave", "list", "close", "scores", "lost", "find", "void" });
        // A hidden alias with the same handler as "round".
        new Terminal.ConsoleCommand("tournament", "same as round", args => Guard(args, Tournament), isSecret: true);
        // Anywhere, in a round or not.
        new Terminal.ConsoleCommand("discfind", "- ShieldGolf: rings at 10, 20 and 50 m around your last thrown shield for half a minute",
          args => Guard(args, (p, w, a) => { string answered = CourseMarks.Find(p); a.Context.AddString("discfind: " + answered); Notify.Result(answered); }));
      }
    }
  }
}
