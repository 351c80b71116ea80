/*
 * Reorders the list each send-sort pass hands back, grouping ZDOs by the rank CombatClassifier.Of
 * gives them while keeping their existing order inside each rank. Both postfixes share one
 * Partition routine, one set of reusable buckets and one fail-open latch. An exception sets the
 * latch, and from then on every pass returns untouched until ClearLatch runs. Partition also skips
 * when disabled in config, on a null list or with fewer than two entries; otherwise it reports
 * bucket sizes to PrioDiagnostics.Note.
 */
using System.Collections.Generic;
using SolvoBex.Diagnostics;
using SolvoBex.Rank;
using HarmonyLib;

namespace SolvoBex.Patches
{
    // Postfix on both ZDOMan send-sort methods: stable-partition the raw objects list so ZDOs are sent in
    // the order Player, Ram, Projectile, Combat, Rest. Runs after FiresGhettoNetworkMod and the
    // PlayerReplica / SiegeFreeze mods. Fail-open latch restores vanilla order on any exception.
    [HarmonyPatch]
    internal static class SortPatches
    {
        /// <summary>
        /// Set only in Partition's catch; once set, no later pass on either path reorders until
        /// ClearLatch resets it.
        /// </summary>
        private static bool _latched;
        private static string _reason = "";

        [HarmonyPatch(typeof(ZDOMan), "ServerSortSendZDOS")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(PluginInfo.FgnGuid, PluginInfo.ReplicaGuid, PluginInfo.SiegeFreezeGuid)]
        private static void ServerSortSendZDOS_Postfix(List<ZDO> objects)
        {
            Partition(objects, true);
        }

        [HarmonyPatch(typeof(ZDOMan), "ClientSortSendZDOS")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(PluginInfo.FgnGuid, PluginInfo.ReplicaGuid, PluginInfo.SiegeFreezeGuid)]
        private static void ClientSortSendZDOS_Postfix(List<ZDO> objects)
        {
            Partition(objects, false);
        }

        internal static bool Latched => _latched;
        internal static string Reason => _reason ?? "";

        internal static void ClearLatch()
        {
            _latched = false;
            _reason = "";
        }

        /// <summary>
        /// Indexed by rank and cleared at the start of every pass; the capacities are starting
        /// sizes and grow as needed.
        /// </summary>
        private static readonly List<ZDO>[] Buckets = new List<ZDO>[]
        {
            new List<ZDO>(32),   // Rank.Player
            new List<ZDO>(16),   // Rank.Ram
            new List<ZDO>(64),   // Rank.Projectile
            new List<ZDO>(128),  // Rank.Combat
            new List<ZDO>(512),  // Rank.Rest
        };

        private static readonly int[] Counts = new int[CombatClassifier.RankCount];

        private static void Partition(List<ZDO> objects, bool server)
        {
            if (_latched) return;
            var cfg = Plugin.Cfg;
            if (cfg == null || !cfg.Enabled.Value) return;
            if (objects == null) return;
            int n = objects.Count;
            // A list of 0 or 1 entries cannot be out of order; such passes are not counted in
            // diagnostics.
            if (n < 2) return;

            try
            {
                for (int b = 0; b < CombatClassifier.RankCount; b++)
                {
                    Buckets[b].Clear();
                    Counts[b] = 0;
                }

                bool hadAlreadySorted = true;
                byte prev = CombatClassifier.Player;

                // One loop both fills the buckets and checks that ranks never decrease along the
                // list.
                for (int i = 0; i < n; i++)
                {
                    ZDO z = objects[i];
                    byte rank = CombatClassifier.Of(z);
                    // An out-of-range rank falls into Rest instead of indexing past the buckets.
                    if (rank >= CombatClassifier.RankCount) rank = CombatClassifier.Rest;
                    if (rank < prev) hadAlreadySorted = false;
                    prev = rank;

                    Buckets[rank].Add(z);
                    Counts[rank]++;
                }

                // Already-grouped lists are left untouched. Example: ranks Player, Combat, Ram
                // flag a descent at Ram, and the rewrite yields Player, Ram, Combat, with each
                // bucket keeping its original relative order.
                if (!hadAlreadySorted)
                {
                    int w = 0;
                    for (int b = 0; b < CombatClassifier.RankCount; b++)
                    {
                        List<ZDO> bucket = Buckets[b];
                        int bc = bucket.Count;
                        for (int k = 0; k < bc; k++)
                        {
                            // Together the buckets hold exactly n entries, so this overwrites
                            // every slot of objects once.
                            objects[w++] = bucket[k];
                        }
                    }
                }

                // Counts are passed in the order Note expects: players, rams, combat, projectiles,
                // rest, so Combat and Projectile are swapped on purpose.
                PrioDiagnostics.Note(server, objects, n,
                    Counts[CombatClassifier.Player], Counts[CombatClassifier.Ram], Counts[CombatClassifier.Combat],
                    Counts[CombatClassifier.Projectile], Counts[CombatClassifier.Rest],
                    !hadAlreadySorted);
            }
            catch (System.Exception ex)
            {
                _latched = true;
                _reason = ex.GetType().Name + ": " + ex.Message;
                Util.Log.Error("[CombatPrio FAIL-OPEN] Send reorder disabled after error. Vanilla ZDO order is left as-is. Ownership, ExtraData, Freeze, FGN, and Guilds were not written. `combatprio on` clears this latch. " + _reason);
            }
        }
    }
}
