/*
 * Harmony patches that free a listed battering ram's ZDO when its driver is gone, so another
 * player can take it. Release comes from two directions: a driver dying (on the owning client or
 * the server) or disconnecting (server), and someone interacting with or requesting control of a
 * listed ram whose owner is stale. Each patch first checks ClaimList.IsActive, resolves the
 * ZNetView, confirms the object is listed and then hands off to RamRelease. Exceptions go to
 * ClaimList.FailOpen; the void prefixes let vanilla run, and only the Chair prefix can skip it.
 */
using SolvoBex.Claim;
using SolvoBex.Config;
using HarmonyLib;
using UnityEngine;

namespace SolvoBex.Patches
{
    // Abandoned battering-ram ownership. Every body wraps in try/catch and fails open.
    [HarmonyPatch]
    internal static class ClaimPatches
    {
        // Player death on the owning client. Postfix so vanilla death logic runs first.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPostfix]
        private static void Player_OnDeath_Postfix(Player __instance)
        {
            if (!ClaimList.IsActive || __instance == null) return;
            try
            {
                // Only the client that owns this player's view acts, so copies of the same player
                // on other machines do not.
                ZNetView self = VanillaCalls.GetView(__instance);
                if (self == null || !self.IsOwner()) return;
                RamRelease.OnPlayerAbandoned(__instance, "death-client");
            }
            catch (System.Exception ex) { ClaimList.FailOpen(ex.GetType().Name + ": " + ex.Message); }
        }

        // Server-side death RPC.
        [HarmonyPatch(typeof(Player), "RPC_OnDeath")]
        [HarmonyPostfix]
        private static void Player_RPC_OnDeath_Postfix(Player __instance)
        {
            if (!ClaimList.IsActive || __instance == null) return;
            try
            {
                // Clients return here; only the server acts on the death RPC.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                RamRelease.OnPlayerAbandoned(__instance, "death-server");
            }
            catch (System.Exception ex) { ClaimList.FailOpen(ex.GetType().Name + ": " + ex.Message); }
        }

        // Hard disconnect on the server: release the peer's ram before vanilla disconnect runs.
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        [HarmonyPrefix]
        private static void ZNet_Disconnect_Prefix(ZNetPeer peer)
        {
            if (!ClaimList.IsActive || peer == null) return;
            try
            {
                // Clients return here, so only the server releases the peer's ram.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                RamRelease.OnPeerDisconnected(peer);
            }
            catch (System.Exception ex) { ClaimList.FailOpen(ex.GetType().Name + ": " + ex.Message); }
        }

        // Listed rams: release a stale owner before vanilla Chair.Interact sends RequestControl.
        // If a dead player still sits on the attach point, the local player sits directly, with
        // vanilla's range check, 2s sit timer and encumbrance check.
        [HarmonyPatch(typeof(Chair), "Interact")]
        [HarmonyPrefix]
        private static bool Chair_Interact_Prefix(Chair __instance, Humanoid human, bool hold, bool alt,
                                                  ref bool __result)
        {
            // Hold interactions and an inactive claim list fall straight through; returning true
            // runs the original Interact.
            if (hold || !ClaimList.IsActive || __instance == null) return true;
            try
            {
                ZNetView chairView = ClaimList.FindView(__instance);
                if (chairView == null || !ClaimList.IsListed(chairView)) return true;

                // Runs for any interactor, before the local-player checks, so a stale owner is
                // released even when vanilla then handles the sit.
                RamRelease.TryReleaseIfStale(chairView.GetZDO());

                Player localPlayer = human as Player;
                if (localPlayer == null || localPlayer != Player.m_localPlayer) return true;

                Transform attachPoint = __instance.m_attachPoint;
                if (attachPoint == null) return true;

                // A player within 0.1 units of the attach point is treated as the one sitting
                // there; only a dead one leads to the direct sit.
                Player target = Player.GetClosestPlayer(attachPoint.position, 0.1f);
                if (target == null || target == localPlayer || !target.IsDead()) return true;
                // Each refusal sets __result false and returns false, which skips vanilla Interact
                // so it does not attempt the sit another way.
                if (!VanillaCalls.ChairInUseDistance(__instance, human))
                {
                    __result = false;
                    return false;
                }
                // Example: last sit at 10.0s and Time.time 11.5s gives 1.5 < 2, so the sit is
                // refused.
                if (Time.time - VanillaCalls.GetChairLastSitTime() < 2f)
                {
                    __result = false;
                    return false;
                }
                if (localPlayer.IsEncumbered())
                {
                    __result = false;
                    return false;
                }

                // Attaches the local player directly instead of going through vanilla's in-use
                // path while the dead player still occupies the point.
                localPlayer.AttachStart(attachPoint, null, false, false, __instance.m_inShip,
                                        __instance.m_attachAnimation, __instance.m_detachOffset, null);
                // Recording the sit time keeps the 2s check above in force for the next attempt.
                VanillaCalls.SetChairLastSitTime(Time.time);
                __result = false;
                return false;
            }
            catch (System.Exception ex)
            {
                ClaimList.FailOpen(ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        // Sadle / ShipControlls RPC_RequestControl: release a stale owner on a listed ram
        // before the vanilla request is handled.
        [HarmonyPatch(typeof(Sadle), "RPC_RequestControl")]
        [HarmonyPrefix]
        private static void Sadle_RequestControl_Prefix(Sadle __instance)
        {
            // Both control RPCs share ReleaseIfListedStale; the release happens before vanilla
            // decides who may take control.
            ReleaseIfListedStale(__instance);
        }

        [HarmonyPatch(typeof(ShipControlls), "RPC_RequestControl")]
        [HarmonyPrefix]
        private static void ShipControlls_RequestControl_Prefix(ShipControlls __instance)
        {
            ReleaseIfListedStale(__instance);
        }

        // Vagon.Interact: if a listed ram's owner is stale, release it and claim ZDO ownership locally.
        [HarmonyPatch(typeof(Vagon), "Interact")]
        [HarmonyPrefix]
        private static void Vagon_Interact_Prefix(Vagon __instance)
        {
            if (!ClaimList.IsActive || __instance == null) return;
            try
            {
                ZNetView view = ClaimList.FindView(__instance);
                if (view == null || !ClaimList.IsListed(view)) return;
                // Ownership is claimed only when a stale owner was actually released; otherwise
                // vanilla decides. This ClaimOwnership call also passes through the ClaimOwnership
                // prefix below.
                if (!RamRelease.TryReleaseIfStale(view)) return;
                if (!view.IsOwner()) view.ClaimOwnership();
            }
            catch (System.Exception ex) { ClaimList.FailOpen(ex.GetType().Name + ": " + ex.Message); }
        }

        // Release a stale owner, or the local player's own attachment while dead, before vanilla
        // handles the ownership request.
        [HarmonyPatch(typeof(Vagon), "RPC_RequestOwn")]
        [HarmonyPrefix]
        private static void Vagon_RequestOwn_Prefix(Vagon __instance)
        {
            if (!ClaimList.IsActive || __instance == null) return;
            try
            {
                ZNetView view = ClaimList.FindView(__instance);
                if (view == null || !ClaimList.IsListed(view)) return;

                Player localPlayer = Player.m_localPlayer;
                // Either a stale owner or the local player being dead while still attached
                // triggers the release.
                bool localDeadAttached = localPlayer != null && localPlayer.IsDead() && __instance.IsAttached(localPlayer);
                if (RamRelease.OwnerIsStale(view.GetZDO()) || localDeadAttached)
                {
                    try
                    {
                        VanillaCalls.DetachVagon(__instance);
                    }
                    catch
                    {
                        // Detach is best-effort; the ZDO release below still runs.
                    }
                    RamRelease.ReleaseZdo(view.GetZDO());
                    // Counted in ClaimStats, whose snapshot is appended to the status line.
                    ClaimStats.NoteStaleInteract();
                }
            }
            catch (System.Exception ex) { ClaimList.FailOpen(ex.GetType().Name + ": " + ex.Message); }
        }

        // Listed rams: release stale owner state before vanilla ClaimOwnership runs.
        [HarmonyPatch(typeof(ZNetView), "ClaimOwnership")]
        [HarmonyPrefix]
        private static void ZNetView_ClaimOwnership_Prefix(ZNetView __instance)
        {
            // IsValid is checked first so IsListed only sees a view with a live ZDO.
            if (!ClaimList.IsActive || __instance == null || !__instance.IsValid()) return;
            try
            {
                if (!ClaimList.IsListed(__instance)) return;
                RamRelease.TryReleaseIfStale(__instance);
            }
            catch (System.Exception ex) { ClaimList.FailOpen(ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Shared body for the control-request prefixes: any Component resolves to its ZNetView
        /// through ClaimList.FindView, and unlisted objects are left alone.
        /// </summary>
        private static void ReleaseIfListedStale(Component component)
        {
            if (!ClaimList.IsActive || component == null) return;
            try
            {
                ZNetView view = ClaimList.FindView(component);
                if (view == null || !ClaimList.IsListed(view)) return;
                RamRelease.TryReleaseIfStale(view);
            }
            catch (System.Exception ex) { ClaimList.FailOpen(ex.GetType().Name + ": " + ex.Message); }
        }
    }
}
