/*
 * Adds a discshields console command by hooking Terminal.InitTerminal through Harmony. The command
 * gives the local player one item for each name in Plugin.SpawnPrefabs, at full durability and
 * flagged as cheated unless the game bypasses cheat checks. It relies on the client path of Awake
 * having filled SpawnPrefabs first.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ShieldGolf
{
    public static class ShieldsCommand
    {
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class InitTerminalPatch
        {
            /// <summary>
            /// The postfix can run more than once, and this flag limits registration to the first
            /// run.
            /// </summary>
            private static bool _added;
            private static void Postfix()
            {
                if (_added) return;
                _added = true;

                new Terminal.ConsoleCommand("discshields",
                    "- ShieldGolf: puts one shield of each disc class (putter, mid, fairway, driver) into your inventory, marked as cheated items. Needs devcommands in a world you host.",
                    args => Run(args));
            }
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            var player = Player.m_localPlayer;
            // With no local player or no ObjectDB, the command returns without any message.
            if (player == null || ObjectDB.instance == null) return;

            if (!args.Context.IsCheatsEnabled())
            {
                args.Context.AddString("discshields: needs devcommands, in a world this game hosts");
                return;
            }

            try
            {
                // One prefab per class; each item is marked cheated unless cheat checks are bypassed.
                var cheated = !PlayerProfile.s_bypassCheatChecks;
                var given = new List<string>();
                foreach (var name in Plugin.SpawnPrefabs)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(name);
                    // A name with no prefab is skipped and does not appear in the "Given" list.
                    if (prefab == null) continue;

                    var it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    it.m_dropPrefab = prefab;
                    it.m_durability = it.GetMaxDurability();
                    it.m_cheated = cheated;

                    // When the inventory refuses the item, it is dropped about one metre ahead of
                    // the player and one metre up. It is still listed as given.
                    if (!player.GetInventory().AddItem(it))
                        ItemDrop.DropItem(it, 1, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                    given.Add(name);
                }
                // If every name was skipped, this reports "Given: " with nothing after it.
                Notify.Result("Given: " + string.Join(", ", given));
            }
            catch (Exception e) { Plugin.Log.LogError("discshields failed: " + e); }
        }
    }
}
