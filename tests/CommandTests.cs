/*
 * Drives the combatprio chat command through Host.Type: dump, on and off, stats and claim resets,
 * unknown words, and the admin guard as seen from a client.
 */
using SolvoBex;
using SolvoBex.Claim;
using Xunit;

namespace CombatPrio.Tests
{
    public class CommandTests
    {
        [Fact]
        public void DumpPrintsTheStatsLineAndTheHeadInSendOrder()
        {
            using var host = new Host();
            host.Spawn("Pine");
            host.Spawn("Troll", 0f, typeof(Character));
            host.Spawn("Player");
            ZDOMan.instance.SendZDOs(default);

            string dump = host.Type("combatprio dump");
            Assert.Contains("headPlayer=yes", dump);
            // Dump numbers the head of the send list from 00 and tags each entry with its band.
            // The same text goes to chat, and the head count to the log.
            Assert.Matches(@"00  Player .*Player\n  01  Combat .*Troll\n  02  Rest .*Pine", dump);
            Assert.Contains(dump, string.Join("\n", Chat.instance.m_lines));
            Assert.Contains("[Info   :ELLENO Combat Priority] [CombatPrio dump] head 3/20", host.Output);
        }

        [Fact]
        public void CommandBranchesSwitchResetAndGuardAdmin()
        {
            using (var host = new Host())
            {
                Assert.StartsWith("[CombatPrio] OFF.", host.Type("combatprio off"));
                Assert.False(Plugin.Cfg.Enabled.Value);
                Assert.StartsWith("[CombatPrio] ON.", host.Type("combatprio on"));
                Assert.True(Plugin.Cfg.Enabled.Value);

                host.Spawn("Pine");
                host.Spawn("Player");
                ZDOMan.instance.SendZDOs(default);
                // Stats reset zeroes the sort count after a sort has run, and claim reset zeroes a
                // release noted straight through ClaimStats.
                Assert.Contains("sorts=0", host.Type("combatprio stats reset"));
                ClaimStats.NoteRelease(2, "test");
                Assert.Contains("releases=0", host.Type("combatprio claim reset"));
                Assert.StartsWith("Usage: combatprio", host.Type("combatprio bogus"));
            }

            // On a client every switching or inspecting word answers Admin only, while plain stats
            // still works and reports the client role.
            using var client = new Host(server: false);
            foreach (string word in new[] { "on", "off", "dump", "claim" })
            {
                Assert.Equal("[CombatPrio] Admin only.", client.Type("combatprio " + word));
            }
            Assert.Contains("role=client", client.Type("combatprio stats"));
        }
    }
}
