/*
 * Clears ownership and in-use keys on listed ram ZDOs in two ways. When a player is abandoned or a
 * peer disconnects, ReleaseNear gathers the ZDOs in the sector around a position and releases each
 * listed one whose owner or user value equals one of the leaving identity's ids. TryReleaseIfStale
 * instead releases a single listed ram whose claim has no matching living player attached or
 * nearby. Both paths do nothing unless ClaimList.IsActive, go through ReleaseZdo, and record
 * results in ClaimStats.
 */
using System.Collections.Generic;
using SolvoBex.Util;
using UnityEngine;

namespace SolvoBex.Claim
{
  /// <summary>
  /// Releases listed ram ownership when the owner leaves, and clears a gated "ram in use"
  /// when no matching living player is occupying it.
  /// </summary>
  internal static class RamRelease
  {
    /// <summary>
    /// Passed as the area argument to FindSectorObjects around the zone that holds the position.
    /// </summary>
    private const int SectorArea = 1;

    // A matching living player within this distance counts as occupying the ram.
    internal const float OccupyingDistance = 12f;

    /// <summary>
    /// Abandonment release: unseat the player and clear listed ram ZDOs within sector that
    /// match the leaving player's owner/player/user id.
    /// </summary>
    internal static void OnPlayerAbandoned(Player player, string reason)
    {
      if (!ClaimList.IsActive || player == null) return;

      ZNetView nv = VanillaCalls.GetView(player);
      ZDO playerZdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
      long owner = playerZdo != null ? playerZdo.GetOwner() : 0L;
      long playerId = player.GetPlayerID();
      long userId = 0L;
      if (playerZdo != null)
      {
        userId = playerZdo.m_uid.UserID;
      }

      // Unseating failures are swallowed so the ram release below still runs.
      try
      {
        if (player.IsAttached()) player.AttachStop();
      }
      catch { }

      ReleaseNear(player.transform.position, owner, playerId, userId, reason);
    }

    internal static void OnPeerDisconnected(ZNetPeer peer)
    {
      if (!ClaimList.IsActive || peer == null) return;
      // The peer uid is used as the owner id and no player id is known, so only the owner and the
      // character's user id can match.
      long owner = peer.m_uid;
      long user = peer.m_characterID.UserID;
      ReleaseNear(peer.GetRefPos(), owner, 0L, user, "disconnect");
    }

    internal static int ReleaseNear(
      Vector3 pos, long ownerUid, long playerId, long userId, string reason)
    {
      if (!ClaimList.IsActive) return 0;
      // With all three ids zero IdHit can never return true, so the sector scan is skipped.
      if (ownerUid == 0L && playerId == 0L && userId == 0L) return 0;
      if (ZDOMan.instance == null || ZoneSystem.instance == null) return 0;

      // Scratch is a shared buffer; it is emptied before the search and again afterwards so it
      // holds no ZDO references between calls.
      Scratch.Clear();
      Vector2i zone = ZoneSystem.GetZone(pos);
      ZDOMan.instance.FindSectorObjects(zone, SectorArea, 0, Scratch, null);

      int released = 0;
      for (int i = 0; i < Scratch.Count; i++)
      {
        ZDO z = Scratch[i];
        if (!ClaimList.IsListed(z)) continue;
        if (!MatchesIds(z, ownerUid, playerId, userId)) continue;
        if (ReleaseZdo(z)) released++;
      }
      Scratch.Clear();

      // Stats and the debug log are updated only when at least one ram changed.
      if (released > 0)
      {
        ClaimStats.NoteRelease(released, reason);
        Log.Debug("[CombatPrio claim] released " + released + " ram(s) (" + reason + ")");
      }
      return released;
    }

    /// <summary>Clear vanilla ownership/in-use on one ram ZDO.</summary>
    internal static bool ReleaseZdo(ZDO zdo)
    {
      if (zdo == null) return false;

      // A loaded Vagon for this ZDO is detached before its synced keys are cleared.
      DetachLive(zdo);

      // Earlier values are read before clearing so the return value shows whether anything was
      // actually claimed.
      bool hadOwner = zdo.HasOwner();
      long hadUser = zdo.GetLong(ZDOVars.s_user, 0L);
      bool wasInUse = zdo.GetBool(ZDOVars.s_inUse, false);
      bool wasAttached = zdo.GetBool(ZDOVars.s_attachJointHash, false);

      zdo.Set(ZDOVars.s_user, 0L);
      zdo.Set(ZDOVars.s_inUse, false);
      zdo.Set(ZDOVars.s_attachJointHash, false);
      zdo.Set(ZDOVars.s_zdoidUser, ZDOID.None);
      // The owner is reset only when one was set; the four keys above are written either way.
      if (hadOwner)
      {
        zdo.SetOwner(0L);
      }

      // Example: a ram with no owner and user 0 but inUse true still returns true and counts as
      // one release.
      return hadOwner || hadUser != 0L || wasInUse || wasAttached;
    }

    /// <summary>
    /// Vanilla-gated ram but no living seated/near occupant -> treat as abandoned shell.
    /// </summary>
    internal static bool OwnerIsStale(ZDO zdo)
    {
      if (zdo == null || !ClaimList.IsListed(zdo)) return false;

      long user = zdo.GetLong(ZDOVars.s_user, 0L);
      // A ram with neither owner nor user is unclaimed, so it is not stale.
      if (!zdo.HasOwner() && user == 0L) return false;

      if (HasLivingOccupant(zdo)) return false;

      return true;
    }

    /// <summary>
    /// Lazy release of a stale claim. Only while active (FAIL-OPEN latch clear).
    /// </summary>
    internal static bool TryReleaseIfStale(ZDO zdo)
    {
      if (!ClaimList.IsActive || zdo == null) return false;
      if (!OwnerIsStale(zdo)) return false;
      // A stale release counts once as a stale interaction and once as a release with reason
      // stale-interact.
      if (ReleaseZdo(zdo))
      {
        ClaimStats.NoteStaleInteract();
        ClaimStats.NoteRelease(1, "stale-interact");
        return true;
      }
      return false;
    }

    internal static bool TryReleaseIfStale(ZNetView nview)
    {
      if (nview == null || !nview.IsValid()) return false;
      return TryReleaseIfStale(nview.GetZDO());
    }

    private static bool HasLivingOccupant(ZDO ram)
    {
      // With no player list, no occupant is found and a claimed ram is treated as stale.
      List<Player> players = Player.GetAllPlayers();
      if (players == null) return false;

      Vector3 ramPos = ram.GetPosition();
      long owner = ram.GetOwner();
      long user = ram.GetLong(ZDOVars.s_user, 0L);

      for (int i = 0; i < players.Count; i++)
      {
        Player p = players[i];
        if (p == null || p.IsDead()) continue;
        if (!PlayerMatchesRam(p, owner, user)) continue;

        float dist = Vector3.Distance(p.transform.position, ramPos);
        // An attached matching player counts at any distance; otherwise the player must be within
        // OccupyingDistance of the ram.
        if (p.IsAttached())
        {
          return true;
        }
        if (dist <= OccupyingDistance)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Any of the player's ZDO owner, player id or ZDO user id may equal either the ram owner or
    /// the ram's user value; zero ram values are skipped.
    /// </summary>
    private static bool PlayerMatchesRam(Player player, long owner, long user)
    {
      ZNetView nv = VanillaCalls.GetView(player);
      ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
      long pOwner = z != null ? z.GetOwner() : 0L;
      long pId = player.GetPlayerID();
      long pUid = z != null ? z.m_uid.UserID : 0L;

      if (owner != 0L)
      {
        if (pOwner == owner || pId == owner || pUid == owner) return true;
      }
      if (user != 0L)
      {
        if (pOwner == user || pId == user || pUid == user) return true;
      }
      return false;
    }

    private static bool MatchesIds(ZDO ram, long ownerUid, long playerId, long userId)
    {
      long rOwner = ram.GetOwner();
      long user = ram.GetLong(ZDOVars.s_user, 0L);
      return IdHit(rOwner, ownerUid, playerId, userId) || IdHit(user, ownerUid, playerId, userId);
    }

    /// <summary>
    /// Example: a ram owner of 0 never matches, even when a caller id is also 0; a nonzero owner
    /// matches if it equals any nonzero caller id.
    /// </summary>
    private static bool IdHit(long value, long ownerUid, long playerId, long userId)
    {
      if (value == 0L) return false;
      if (ownerUid != 0L && value == ownerUid) return true;
      if (playerId != 0L && value == playerId) return true;
      return userId != 0L && value == userId;
    }

    private static void DetachLive(ZDO zdo)
    {
      if (ZNetScene.instance == null) return;
      ZNetView nv = ZNetScene.instance.FindInstance(zdo);
      if (nv == null) return;
      Vagon vagon = nv.GetComponent<Vagon>();
      if (vagon != null)
      {
        try { VanillaCalls.DetachVagon(vagon); } catch { }
      }
    }

    private static readonly List<ZDO> Scratch = new List<ZDO>(256);
  }
}
