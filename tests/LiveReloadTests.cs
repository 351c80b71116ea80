/*
 * Checks that an edit to Enabled on disk is reloaded while a hosting server steps frames, and
 * ignored as a client or after the network shut down.
 */
using System.IO;
using SolvoBex;
using Xunit;

namespace CombatPrio.Tests
{
    public class LiveReloadTests
    {
        /// <summary>
        /// Flips Enabled in the saved cfg text; the 5 and 2 second limits bound the wait for a
        /// reload.
        /// </summary>
        private static void DisableOnDisk(Host host) =>
            File.WriteAllText(host.CfgPath, File.ReadAllText(host.CfgPath).Replace("Enabled = true", "Enabled = false"));

        [Fact]
        public void AnEditWhileHostingIsReloadedAndTheNextSendFollowsIt()
        {
            using var host = new Host();
            host.Spawn("Pine");
            host.Spawn("Player");
            DisableOnDisk(host);
            Assert.True(Host.StepUntil(() => !Plugin.Cfg.Enabled.Value, 5f));
            // With Enabled off, the next send keeps spawn order.
            Assert.Equal(new[] { "Pine", "Player" }, Host.Names(ZDOMan.instance.SendZDOs(default)));
        }

        [Fact]
        public void NoReloadAsClientOrAfterShutdown()
        {
            using (var client = new Host(server: false))
            {
                DisableOnDisk(client);
                Assert.False(Host.StepUntil(() => !Plugin.Cfg.Enabled.Value, 2f));
            }

            using var host = new Host();
            host.Net.Shutdown();
            DisableOnDisk(host);
            Assert.False(Host.StepUntil(() => !Plugin.Cfg.Enabled.Value, 2f));
        }
    }
}
