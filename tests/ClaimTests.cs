/*
 * Checks that rams left by a dead, disconnected or otherwise gone holder are freed, while other
 * objects, occupied rams, and disabled or faulted setups keep their owner. Each test builds a
 * Host, makes rams owned by chosen session ids with RamOf, drives the game's own methods (death,
 * disconnect, Interact, ClaimOwnership), and then reads the ram's ZDO fields back.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace CombatPrio.Tests
{
    public class ClaimTests
    {
        /// <summary>
        /// A released ram must pass all five checks: no owner, no user, not in use, no attach-joint
        /// flag and no user ZDOID, so a partial clear fails.
        /// </summary>
        private static void AssertReleased(ZDO ram)
        {
            Assert.Equal(0L, ram.GetOwner());
            Assert.Equal(0L, ram.GetLong(ZDOVars.s_user));
            Assert.False(ram.GetBool(ZDOVars.s_inUse));
            Assert.False(ram.GetBool(ZDOVars.s_attachJointHash));
            Assert.Equal(ZDOID.None, ram.GetZDOID(ZDOVars.s_zdoidUser));
        }

        /// <summary>
        /// Sets Chair's private static m_lastSitTime by reflection, so a test can place the last
        /// sit ten seconds back or at the present moment and so steer the chair's time gate.
        /// </summary>
        private static void SetLastSitTime(float time) =>
            typeof(Chair).GetField("m_lastSitTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, time);

        [Fact]
        public void DeathReleasesTheDriversListedRamsOnly()
        {
            // As a client, the local driver's own death frees the ram it drives and detaches it,
            // but a ram owned by session 200 and a crate owned by this session keep their owners.
            using (var client = new Host(server: false, cfg: Host.ClaimCfg()))
            {
                Player driver = client.NewPlayer(Host.Session, 1000);
                ZDO ram = client.RamOf(0, 0);
                Vagon cart = client.Live<Vagon>(ram);
                Assert.True(cart.Interact(driver, false, false));
                ZDO othersRam = client.RamOf(200, 2000);
                ZDO crate = client.Spawn("Crate");

                driver.OnDeath();
                AssertReleased(ram);
                Assert.False(cart.IsAttached(driver));
                Assert.Equal(200L, othersRam.GetOwner());
                Assert.Equal(Host.Session, crate.GetOwner());
            }

            // As server, a death RPC from session 100 frees the ram that session owns, and the
            // claim stats count exactly one release.
            using var server = new Host(cfg: Host.ClaimCfg());
            ZDO serverRam = server.RamOf(100, 1000);
            server.NewPlayer(100, 1000).RPC_OnDeath(100);
            AssertReleased(serverRam);
            Assert.Contains("releases=1", server.Type("combatprio claim"));
        }

        [Fact]
        public void DisconnectReleasesThePeersRamsNearItsPosition()
        {
            // Only the ram near the peer's m_refPos is freed; the far one keeps owner 100. The
            // peer is still removed from m_peers.
            using var host = new Host(cfg: Host.ClaimCfg());
            ZDO near = host.RamOf(100, 0, 10f);
            ZDO far = host.RamOf(100, 0, 1000f);
            var peer = new ZNetPeer { m_uid = 100, m_refPos = new Vector3(10f, 0f, 0f) };
            host.Net.m_peers.Add(peer);

            host.Net.Disconnect(peer);
            AssertReleased(near);
            Assert.Equal(100L, far.GetOwner());
            Assert.Empty(host.Net.m_peers);
        }

        [Fact]
        public void UseReleasesAStaleRamAndKeepsAnOccupiedOne()
        {
            using var host = new Host(cfg: Host.ClaimCfg());
            Player me = host.NewPlayer(Host.Session, 1);
            Player driver = host.NewPlayer(100, 1000, 50f);
            ZDO ram = host.RamOf(100, 1000);
            Vagon cart = host.Live<Vagon>(ram);

            // An attached driver makes the ram occupied, and Interact refuses. A detached but
            // living driver still keeps it, so owner 100 stays.
            driver.AttachStart(driver.transform, null, false, false, false, "", default, null);
            Assert.False(cart.Interact(me, false, false));
            driver.AttachStop();
            driver.transform.position = new Vector3(10f, 0f, 0f);
            Assert.False(cart.Interact(me, false, false));
            Assert.Equal(100L, ram.GetOwner());

            // Once the driver is dead, the same Interact succeeds: ownership moves to this session
            // and the local player is attached.
            driver.OnDeath();
            Assert.True(cart.Interact(me, false, false));
            Assert.Equal(Host.Session, ram.GetOwner());
            Assert.True(cart.IsAttached(me));

            // Taking ownership through ClaimOwnership alone must leave s_inUse unset.
            ZDO other = host.RamOf(100, 1000);
            host.Live<ZNetView>(other).ClaimOwnership();
            Assert.False(other.GetBool(ZDOVars.s_inUse));
        }

        [Fact]
        public void SitOnADeadOccupantAttachesTheLocalPlayerWithinTheGameRules()
        {
            // The seat's holder is dead, so it is free, yet the game's sit rules still apply. The
            // first try fails from the start position at 5, the second at x=1 with a carry weight
            // of 1000, and the third right after the last sit. The fourth is close, light and ten
            // seconds after the last sit; it attaches even though Interact returns false, so
            // IsAttached is checked instead.
            using var host = new Host(cfg: Host.ClaimCfg());
            Chair seat = host.Live<Chair>(host.RamOf(100, 1000));
            seat.m_attachPoint = seat.transform;
            host.NewPlayer(100, 1000).OnDeath();
            Player me = host.NewPlayer(Host.Session, 1, 5f);
            Player.m_localPlayer = me;
            SetLastSitTime(Time.time - 10f);

            Assert.False(seat.Interact(me, false, false));
            me.transform.position = new Vector3(1f, 0f, 0f);
            me.m_carryWeight = 1000f;
            Assert.False(seat.Interact(me, false, false));
            me.m_carryWeight = 0f;
            SetLastSitTime(Time.time);
            Assert.False(seat.Interact(me, false, false));
            Assert.False(me.IsAttached());

            SetLastSitTime(Time.time - 10f);
            Assert.False(seat.Interact(me, false, false));
            Assert.True(me.IsAttached());
        }

        [Fact]
        public void ClaimOffNoNamesHeldAndFaultsReleaseNothing()
        {
            // With names but no Enable, nothing is freed, yet Exact Names still ranks the ram
            // second in the send order.
            using (var off = new Host(cfg: "[3 - Abandoned ram claim]\nExact Names = " + Host.Ram + "\n"))
            {
                off.Spawn("Pine");
                ZDO ram = off.RamOf(100, 1000);
                off.NewPlayer(100, 1000).RPC_OnDeath(100);
                Assert.Equal(100L, ram.GetOwner());
                Assert.Equal(new[] { "Player", Host.Ram, "Pine" }, Host.Names(ZDOMan.instance.SendZDOs(default)));
            }

            using (var unnamed = new Host(cfg: "[3 - Abandoned ram claim]\nEnable = true\n"))
            {
                ZDO ram = unnamed.RamOf(100, 1000);
                unnamed.NewPlayer(100, 1000).RPC_OnDeath(100);
                Assert.Equal(100L, ram.GetOwner());
            }

            using var host = new Host(cfg: Host.ClaimCfg());
            ZDO held = host.RamOf(100, 1000);
            Player me = host.NewPlayer(Host.Session, 1);
            Player.m_localPlayer = me;
            // A hold Interact (second argument true) never claims a ram whose holder is alive.
            Assert.False(host.Live<Chair>(held).Interact(me, true, false));
            Assert.Equal(100L, held.GetOwner());

            Player driver = host.NewPlayer(100, 1000);
            // A fault in ZNetScene.FindInstance opens the claim latch. Later deaths free nothing
            // until "combatprio claim reset" closes it.
            using (Host.Fault(typeof(ZNetScene), "FindInstance"))
            {
                driver.RPC_OnDeath(100);
            }
            Assert.Contains("latch=FAIL-OPEN (InvalidOperationException: injected)", host.Type("combatprio claim"));
            driver.RPC_OnDeath(100);
            Assert.Equal(100L, held.GetOwner());
            host.Type("combatprio claim reset");
            driver.RPC_OnDeath(100);
            Assert.Equal(0L, held.GetOwner());
        }
    }
}
