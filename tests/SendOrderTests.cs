/*
 * Covers the send-order partition. Loading writes seven settings and logs each patched feature.
 * The server and client sorts put Player, ram, projectile, combat and then the rest in bands that
 * keep the game's order inside each band. Config edits re-rank on the next send, sync registers
 * the shared entries, and disabled, one-item or faulted passes leave the order as it was.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using SolvoBex;
using SolvoBex.Config;
using SolvoBex.Sync;
using Xunit;

namespace CombatPrio.Tests
{
    public class SendOrderTests
    {
        [Fact]
        public void LoadBindsPatchesAndRegistersAndUnloadUnpatches()
        {
            using var host = new Host();
            string[] settings = File.ReadAllLines(host.CfgPath).Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
            // Seven uncommented "key = value" lines are expected in the written cfg, one of them
            // Enabled = true.
            Assert.Equal(7, settings.Length);
            Assert.Contains("Enabled = true", settings);
            foreach (string feature in new[] { "ZDO send partition", "Abandoned ram claim", "Admin command", "Server CFG live reload" })
            {
                Assert.Matches(@"\[Patch OK\] [^\n]*" + feature, host.Output);
            }
            Assert.Contains("Send order Player→Ram→Proj→Combat→Rest is ON", host.Output);
            Assert.Contains("[CombatPrio] ON", host.Type("combatprio"));

            var zdos = new[] { host.Spawn("Pine"), host.Spawn("Player") };
            var list = zdos.ToList();
            ZDOMan.instance.ServerSortSendZDOS(list, default);
            Assert.Equal(new[] { "Player", "Pine" }, Host.Names(list));

            // Destroying the plugin object unpatches, so the same list then keeps its spawn order,
            // Pine before Player.
            UnityEngine.Object.Destroy(host.PluginObject);
            list = zdos.ToList();
            ZDOMan.instance.ServerSortSendZDOS(list, default);
            Assert.Equal(new[] { "Pine", "Player" }, Host.Names(list));
        }

        [Fact]
        public void SendsGoPlayerRamProjectileCombatRestInStableBands()
        {
            // piece_gate matches the contained name gate, and BatteringRam matches the exact ram
            // name.
            using var host = new Host(cfg: "[2 - Combat send order]\nName Contains = gate\n[3 - Abandoned ram claim]\nExact Names = BatteringRam\n");
            // All at one spot, so the game's own sort keeps this order.
            ZDO[] all =
            {
                host.Spawn("Pine"), host.Spawn("piece_gate"), host.Spawn("Troll", 0f, typeof(Character)), host.Spawn("Stone"),
                host.Spawn("ArrowWood", 0f, typeof(Projectile)), host.Spawn("BatteringRam"), host.Spawn("Player"), host.Spawn("Beech"),
            };
            // Marking Stone Prioritized lifts it ahead of Pine and Beech inside the rest band
            // only; it still follows every combat entry.
            all[3].Type = ZDO.ObjectType.Prioritized;
            string[] expected = { "Player", "BatteringRam", "ArrowWood", "piece_gate", "Troll", "Stone", "Pine", "Beech" };

            // Server send and client sort must yield the same eight names, and stats then count
            // one pass on each side.
            Assert.Equal(expected, Host.Names(ZDOMan.instance.SendZDOs(default)));
            List<ZDO> list = all.ToList();
            ZDOMan.instance.ClientSortSendZDOS(list, default);
            Assert.Equal(expected, Host.Names(list));
            Assert.Contains("server=1  client=1", host.Type("combatprio stats"));
        }

        [Fact]
        public void SettingsClearTheLegacyContainsAndRuntimeChangesReRank()
        {
            // That exact six-name Name Contains list is cleared to empty on load, while any other
            // value, such as gate,ram, is kept.
            using (new Host(cfg: "[2 - Combat send order]\nName Contains = gate,ram,catapult,ballista,trebuchet,powerstone\n"))
            {
                Assert.Equal("", Plugin.Cfg.CombatStructureNameContains.Value);
            }

            using var host = new Host(cfg: "[2 - Combat send order]\nName Contains = gate,ram\n");
            Assert.Equal("gate,ram", Plugin.Cfg.CombatStructureNameContains.Value);
            host.Spawn("Pine");
            host.Spawn("Troll", 0f, typeof(Character));
            Assert.Equal(new[] { "Troll", "Pine" }, Host.Names(ZDOMan.instance.SendZDOs(default)));
            // Setting Exact Names to Pine at runtime moves Pine ahead of Troll on the very next
            // send.
            Plugin.Cfg.CombatStructureExactNames.Value = "Pine";
            Assert.Equal(new[] { "Pine", "Troll" }, Host.Names(ZDOMan.instance.SendZDOs(default)));
        }

        [Fact]
        public void DebugLoggingThrottlesTheLastListLineAndLogsReleases()
        {
            // Two sends must log the lastList debug line once, and a disconnect release logs its
            // count and cause.
            using var host = new Host(cfg: Host.ClaimCfg("[1 - General]\nDebug Logging = true\n"));
            host.Spawn("Pine");
            host.Spawn("Player");
            ZDOMan.instance.SendZDOs(default);
            ZDOMan.instance.SendZDOs(default);
            Assert.Single(Regex.Matches(host.Output, @"\[Debug\] lastList="));

            host.RamOf(100, 0);
            host.Net.Disconnect(new ZNetPeer { m_uid = 100 });
            Assert.Contains("[Debug] [CombatPrio claim] released 1 ram(s) (disconnect)", host.Output);
        }

        [Fact]
        public void ServerSyncHoldsTheSyncedEntriesAndTheLock()
        {
            using var host = new Host();
            CombatPrioConfig cfg = Plugin.Cfg;
            // All five shared entries must be synced, Debug Logging stays local, and Lock
            // Configuration is the locking entry.
            IReadOnlyList<ConfigEntryBase> synced = CombatPrioSync.Instance.SyncedEntries;
            foreach (ConfigEntryBase entry in new ConfigEntryBase[] { cfg.Enabled, cfg.CombatStructureExactNames, cfg.CombatStructureNameContains, cfg.AbandonedClaimEnabled, cfg.AbandonedClaimExactNames })
            {
                Assert.Contains(entry, synced);
            }
            Assert.DoesNotContain(cfg.DebugLogging, synced);
            Assert.Same(cfg.LockConfiguration, CombatPrioSync.Instance.LockingEntry);
        }

        [Fact]
        public void DisabledSingleAndFailedPassesLeaveTheOrder()
        {
            // Disabled sends keep spawn order, and a one-item list counts no sort. A GetPrefab
            // fault leaves that send and later ones unsorted, with the latch open, until
            // "combatprio on" puts Player first again.
            using var host = new Host();
            ZDO pine = host.Spawn("Pine");
            host.Spawn("Player");
            Plugin.Cfg.Enabled.Value = false;
            Assert.Equal(new[] { "Pine", "Player" }, Host.Names(ZDOMan.instance.SendZDOs(default)));
            Plugin.Cfg.Enabled.Value = true;
            ZDOMan.instance.ServerSortSendZDOS(new List<ZDO> { pine }, default);
            Assert.Contains("sorts=0", host.Type("combatprio stats"));

            List<ZDO> sent;
            using (Host.Fault(typeof(ZNetScene), "GetPrefab"))
            {
                sent = ZDOMan.instance.SendZDOs(default);
            }
            Assert.Equal(new[] { "Pine", "Player" }, Host.Names(sent));
            Assert.Contains("latch=FAIL-OPEN (InvalidOperationException: injected)", host.Type("combatprio stats"));
            Assert.Equal(new[] { "Pine", "Player" }, Host.Names(ZDOMan.instance.SendZDOs(default)));
            host.Type("combatprio on");
            Assert.Equal(new[] { "Player", "Pine" }, Host.Names(ZDOMan.instance.SendZDOs(default)));
        }
    }
}
