/*
 * Registers the ShieldGolf console verbs with the game's terminal and turns each one into a
 * message for the tournament server. Every verb runs through Guard, which passes in the local
 * player and the split words and catches failures. Typed text is checked locally by
 * AdminText.Parse before anything is sent, so syntax errors never reach the server. disctee
 * measures a box over nearby floor pieces and dischole resolves the basket under the crosshair
 * into hole geometry, and both go out as SG1_Admin messages. round and course forward their text,
 * and anything that needs the server first passes ServerOrSay.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
	/// <summary>
	/// The console verbs for building and running a scored course.
	///
	///   disctee N     - stand on the floor pieces to make up hole N's tee.
	///   dischole N [P] - look at a basket to make it hole N's basket, par P (3 unless given).
	///   round ...     - create [course [name]], join, leave, list, close, scores, lost, void <player>; 'find' works without a server.
	///   course ...    - the server's course layouts: list, new <name>, edit <number or name>, rename <number> <name>.
	///
	/// Failures that throw go to Notify.Refusal and to the log.
	/// </summary>
	public static class HoleCommands
	{
		const float TeeReach = 3f;       // the floor under you is usually all within a few metres of your feet
		/// <summary>
		/// At most this many pieces, nearest first, go into the tee box, so a wide floor does not
		/// stretch the tee.
		/// </summary>
		const int TeeMaxPieces = 16;
		/// <summary>
		/// Radius in metres around the aim point that is searched for a basket piece.
		/// </summary>
		const float HoleReach = 8f;

		/// <summary>
		/// Every local command verb runs under this guard: it does nothing without a local player or a network, and an exception out
		/// of a handler is logged and shown as a refusal instead of being lost.
		/// </summary>
		static void Guard(Terminal.ConsoleEventArgs args, Action<Player, List<string>, Terminal.ConsoleEventArgs> run)
		{
			Player p = Player.m_localPlayer;
			if (p == null || ZRoutedRpc.instance == null) return;   // main menu: it fires with no player and no network up
			// The handler gets the words already split, plus args itself so it can write its reply
			// to args.Context.
			try { run(p, CommandArgs.Words(args.Args), args); }
			catch (Exception e)
			{
				Plugin.Log.LogError("[shieldgolf] command failed: " + e);
				Notify.Refusal("ShieldGolf: command failed, see the BepInEx log");
			}
		}

		// The commands are added once, after the terminal has set up its own.
		[HarmonyPatch(typeof(Terminal), "InitTerminal")]
		static class InitTerminalPatch
		{
			/// <summary>
			/// Postfix runs every time InitTerminal does, so this flag keeps a later InitTerminal
			/// from building the commands a second time.
			/// </summary>
			static bool _added;

			static void Postfix()
			{
				if (_added) return;
				_added = true;
				new Terminal.ConsoleCommand("disctee", "N - ShieldGolf scored rounds: the floor pieces under you become hole N's tee (admins)",
					(Terminal.ConsoleEventArgs args) => { Guard(args, Tee); });
				new Terminal.ConsoleCommand("dischole", "N [par] - ShieldGolf scored rounds: the basket under the crosshair becomes hole N's basket, par 3 unless given (admins)",
					(Terminal.ConsoleEventArgs args) => { Guard(args, Hole); });
				// The fetched list gives the terminal the subverbs to offer; void still needs a
				// player name typed after it.
				new Terminal.ConsoleCommand("round", "create [course number] [name] | join <name or number> | leave | list | close [name or number] | scores [name or number] | lost | find | void <player> - ShieldGolf scored rounds on the server (find works anywhere; void is for admins)",
					(Terminal.ConsoleEventArgs args) => { Guard(args, Tournament); },
					optionsFetcher: () => new List<string> { "create", "join", "leave", "list", "close", "scores", "lost", "find", "void" });
				new Terminal.ConsoleCommand("course", "course list | new <name> | edit <number or name> | rename <number> <name> - ShieldGolf scored rounds: the server's course layouts",
					(Terminal.ConsoleEventArgs args) => { Guard(args, Course); },
					optionsFetcher: () => new List<string> { "list", "new", "edit", "rename" });
				// A hidden alias that runs the same handler as round.
				new Terminal.ConsoleCommand("tournament", "same as round",
					(Terminal.ConsoleEventArgs args) => { Guard(args, Tournament); },
					isSecret: true);
				// discfind skips ServerOrSay, so it works without a server; its answer goes both
				// to the console and to Notify.Result.
				new Terminal.ConsoleCommand("discfind", "- ShieldGolf: rings at 10, 20 and 50 m around your last thrown shield for half a minute",
					(Terminal.ConsoleEventArgs args) => { Guard(args, (p, w, a) => { string r = CourseMarks.Find(p); a.Context.AddString("discfind: " + r); Notify.Result(r); }); });
			}
		}

		static bool ServerOrSay(Player p, Terminal.ConsoleEventArgs args)
		{
			// A non-null State means the server has answered. Otherwise NoServer separates a host
			// known to lack the plugin from one that has not replied yet.
			if (TournamentClient.State != null) return true;
			args.Context.AddString(TournamentClient.NoServer
				? "no scored-round server: the host or the dedicated server runs no ShieldGolf plugin (or has scored rounds off)"
				: "no answer from the tournament server yet");
			return false;
		}
		static void Tee(Player p, List<string> words, Terminal.ConsoleEventArgs args)
		{
			// The "tee " prefix lets the shared AdminText grammar check N. This happens before the
			// server check, so a typo is reported even with no server.
			AdminCommand cmd = AdminText.Parse("tee " + string.Join(" ", words));
			if (cmd.Error != null) { args.Context.AddString("disctee: " + cmd.Error); return; }
			if (!ServerOrSay(p, args)) return;

			// The floor under you: the nearest floor pieces in reach.
			List<Piece> floor = new List<Piece>();
			// Pieces are kept only if their prefab name contains "floor", then sorted by distance
			// from the feet and cut to TeeMaxPieces; 20 floor pieces within 3 m become the nearest
			// 16.
			Piece.GetAllPiecesInRadius(p.transform.position, TeeReach, floor);
			floor.RemoveAll(x => !Utils.GetPrefabName(x.gameObject).Contains("floor"));
			floor.Sort((a, b) => Vector3.Distance(a.transform.position, p.transform.position)
				.CompareTo(Vector3.Distance(b.transform.position, p.transform.position)));
			if (floor.Count > TeeMaxPieces) floor.RemoveRange(TeeMaxPieces, floor.Count - TeeMaxPieces);
			if (floor.Count == 0)
			{
				args.Context.AddString("disctee: stand on floor pieces (stone or wood floor) and try again");
				return;
			}

			// The extent is measured on each piece's own collider, or a one-metre box where it has none.
			TeeBox box = new TeeBox { MinX = float.MaxValue, MaxX = float.MinValue, MinZ = float.MaxValue, MaxZ = float.MinValue,
				Y = p.transform.position.y };
			foreach (Piece x in floor)
			{
				Collider c = x.GetComponentInChildren<Collider>();
				// With no collider, the piece counts as a box reaching 0.5 m each way from its
				// position.
				Bounds b = c != null ? c.bounds : new Bounds(x.transform.position, Vector3.one);
				box.MinX = Mathf.Min(box.MinX, b.min.x); box.MaxX = Mathf.Max(box.MaxX, b.max.x);
				box.MinZ = Mathf.Min(box.MinZ, b.min.z); box.MaxZ = Mathf.Max(box.MaxZ, b.max.z);
			}
			AdminMsg msg = new AdminMsg { Text = "tee " + cmd.Number };
			msg.Tees.Add(box);
			TournamentClient.Send("SG1_Admin", w => msg.Write(w));
			// The reported size is the box's extent; two pieces spanning x from 0 to 4 and z from
			// 0 to 2 give "4.0 by 2.0 m".
			args.Context.AddString(Invariant.F("disctee: hole {0}'s tee is {1} floor piece{2}, {3:0.0} by {4:0.0} m; sent to the server",
				cmd.Number, floor.Count, floor.Count == 1 ? "" : "s", box.MaxX - box.MinX, box.MaxZ - box.MinZ));
		}

		static void Hole(Player p, List<string> words, Terminal.ConsoleEventArgs args)
		{
			AdminCommand cmd = AdminText.Parse("hole " + string.Join(" ", words));
			if (cmd.Error != null) { args.Context.AddString("dischole: " + cmd.Error); return; }
			if (!ServerOrSay(p, args)) return;

			Vector3 aim;
			// If TryAimPoint finds nothing, the search centres on the player, so the basket must
			// lie within HoleReach of the player's position.
			if (!DiscThrow.TryAimPoint(p.GetLookDir(), out aim)) aim = p.transform.position;   // nothing in sight: nearest to you
			Piece basketPiece = BasketCommand.NearestBasketPiece(aim, HoleReach);
			if (basketPiece == null) { args.Context.AddString(string.Format("dischole: look at a basket (none within {0} m of the crosshair)", HoleReach)); return; }

			// Each step depends on the one before it: the id, then the pieces within 6 m, then the
			// design (0 means unknown), then the prefabs for that design, then the pole's frame.
			// Any failure replies and stops before sending.
			long id = BasketCommand.BasketId(basketPiece);
			List<Piece> parts = BasketCommand.PiecesOf(id, basketPiece.transform.position);
			int design = BasketCommand.DesignOf(parts);
			if (design == 0) { args.Context.AddString("dischole: cannot tell this basket's design from its pieces"); return; }
			Vector3 origin; Quaternion rot; Dictionary<string, Piece> prefabs; List<BasketPart> layout; Catch spec; string missing;
			if (!BasketCommand.TryResolve(design, out prefabs, out layout, out spec, out missing))
			{ args.Context.AddString("dischole: no building piece called " + missing); return; }
			if (!BasketCommand.TryFrame(parts, layout, out origin, out rot)) { args.Context.AddString("dischole: the basket's pole is not loaded"); return; }

			// Yaw is the rotation's y Euler angle in degrees, and Catch is the spec that
			// TryResolve returned for this design.
			AdminMsg msg = new AdminMsg { Text = string.Format("hole {0} {1}", cmd.Number, cmd.Par), HasBasket = true,
				Basket = new HoleGeometry { BasketId = id, Origin = UnityV3.ToV3(origin), YawDeg = rot.eulerAngles.y, Design = design, Catch = spec } };
			TournamentClient.Send("SG1_Admin", w => msg.Write(w));
			args.Context.AddString(Invariant.F("dischole: hole {0} (par {1}) is the design {2} basket at {3:F1}, facing {4:0}°; sent to the server",
				cmd.Number, cmd.Par, design, origin, rot.eulerAngles.y));
			// The log keeps origin and yaw to more places than the console reply does.
			Plugin.Log.LogInfo(Invariant.F("[shieldgolf] dischole hole={0} par={1} design={2} origin={3:F3} yaw={4:F2}",
				cmd.Number, cmd.Par, design, origin, rot.eulerAngles.y));
		}

		// round create | join <name or number> | leave | list | close [..] | scores | lost: sent to the server as typed;
		// 'find' is answered locally and tee/hole have their own commands.
		static void Tournament(Player p, List<string> words, Terminal.ConsoleEventArgs args)
		{
			// find is checked before parsing, so it needs neither the grammar nor a server.
			if (words.Count > 0 && words[0] == "find") { string f = CourseMarks.Find(p); args.Context.AddString("round find: " + f); Notify.Result(f); return; }

			AdminCommand cmd = AdminText.Parse(string.Join(" ", words));
			// tee and hole parse as valid kinds, so they are turned away here, before the error
			// check, rather than being sent.
			if (cmd.Kind == AdminKind.Tee || cmd.Kind == AdminKind.Hole)
			{ args.Context.AddString("use disctee and dischole for those"); return; }
			if (cmd.Error != null) { args.Context.AddString("round: " + cmd.Error); return; }
			if (!ServerOrSay(p, args)) return;

			// lost travels as its own SG1_Lost message instead of as text.
			if (cmd.Kind == AdminKind.Lost)
			{
				TournamentClient.Send("SG1_Lost", w => new LostMsg().Write(w));
				args.Context.AddString("round: told the server the shield is lost");
				return;
			}
			// Every other kind goes to the server as the words typed, without a "round" prefix.
			string text = string.Join(" ", words);
			TournamentClient.SendAdmin(text);
			args.Context.AddString("round: sent " + text);
		}

		// course list | new <name> | edit <number or name> | rename <number> <name>: the server's per-course layouts.
		// A name may hold spaces, so the argument string goes through whole.
		static void Course(Player p, List<string> words, Terminal.ConsoleEventArgs args)
		{
			// Unlike round, the "course" prefix is both parsed and sent, so the server sees the
			// same string that passed the local check.
			string text = "course " + string.Join(" ", words);
			AdminCommand cmd = AdminText.Parse(text);
			if (cmd.Error != null) { args.Context.AddString("course: " + cmd.Error); return; }
			if (!ServerOrSay(p, args)) return;
			TournamentClient.SendAdmin(text);
			args.Context.AddString("course: sent " + text);
		}
	}
}
