// Stand-in for the game's own assembly (the host program, not to be had here), part 2: characters and
// the players, the pieces a player uses (chairs, carts, saddles, ship controls), and the marker
// components that the send order looks for on prefabs. Plain stored state; methods that the plugin
// patches are kept from being inlined into their callers, so the patches always run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected bool m_dead;

    public bool IsDead() => m_dead;
}

public class Humanoid : Character
{
}

public sealed class Player : Humanoid
{
    private static readonly List<Player> s_players = new List<Player>();

    public static Player m_localPlayer;

    public long m_playerID;
    public float m_carryWeight;
    public float m_maxCarryWeight = 300f;
    private bool m_attached;

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>The player nearest to point, if one is within maxRange.</summary>
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance <= best)
            {
                closest = player;
                best = distance;
            }
        }
        return closest;
    }

    public long GetPlayerID() => m_playerID;
    public bool IsEncumbered() => m_carryWeight > m_maxCarryWeight;
    public bool IsAttached() => m_attached;

    /// <summary>Sits the player on attachPoint (the player moves there).</summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
                            string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        m_attached = true;
        transform.position = attachPoint.position;
    }

    public void AttachStop() => m_attached = false;

    /// <summary>The player died on the machine that owns it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => m_dead = true;

    /// <summary>The owner told the others that its player died.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OnDeath(long sender) => m_dead = true;
}

public sealed class Chair : MonoBehaviour
{
    private const float SitCooldown = 2f;

    private static float m_lastSitTime;

    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    /// <summary>Sits the player down, unless held, out of reach, too soon after the last sit, encumbered, or the seat is taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        var player = human as Player;
        if (hold || player == null || !InUseDistance(human)) return false;
        if (Time.time - m_lastSitTime < SitCooldown || player.IsEncumbered()) return false;
        Player occupant = Player.GetClosestPlayer(m_attachPoint.position, 0.1f);
        if (occupant != null && occupant != player) return false;

        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset, null);
        m_lastSitTime = Time.time;
        return true;
    }

    private bool InUseDistance(Humanoid human) =>
        Vector3.Distance(human.transform.position, m_attachPoint.position) < m_useDistance;
}

/// <summary>A cart: one character at a time pulls it, from the machine that owns it.</summary>
public sealed class Vagon : MonoBehaviour
{
    private Character m_attachedTo;

    public bool IsAttached(Character character) => m_attachedTo != null && m_attachedTo == character;

    private void Detach() => m_attachedTo = null;

    /// <summary>Takes the cart when no other machine owns it: ownership, then the user fields.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        ZNetView view = GetComponent<ZNetView>();
        ZDO zdo = view.GetZDO();
        if (hold || (zdo.HasOwner() && !view.IsOwner())) return false;

        view.ClaimOwnership();
        m_attachedTo = character;
        ZNetView user = character.GetComponent<ZNetView>();
        zdo.Set(ZDOVars.s_user, character is Player player ? player.GetPlayerID() : 0L);
        zdo.Set(ZDOVars.s_inUse, true);
        zdo.Set(ZDOVars.s_attachJointHash, true);
        zdo.Set(ZDOVars.s_zdoidUser, user != null && user.IsValid() ? user.GetZDO().m_uid : ZDOID.None);
        return true;
    }

    /// <summary>Hands ownership to the asking machine while nobody pulls the cart.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOwn(long sender)
    {
        if (m_attachedTo == null) GetComponent<ZNetView>().GetZDO().SetOwner(sender);
    }
}

public sealed class Sadle : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestControl(long sender, long playerID) => ShipControlls.GrantControl(this, sender, playerID);
}

public sealed class ShipControlls : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestControl(long sender, long playerID) => GrantControl(this, sender, playerID);

    /// <summary>Control goes to the asking player unless another player already has it.</summary>
    internal static void GrantControl(Component controls, long sender, long playerID)
    {
        ZDO zdo = controls.GetComponentInParent<ZNetView>().GetZDO();
        long user = zdo.GetLong(ZDOVars.s_user, 0L);
        if (user != 0L && user != playerID) return;
        zdo.Set(ZDOVars.s_user, playerID);
        zdo.SetOwner(sender);
    }
}

public sealed class Projectile : MonoBehaviour
{
}

public sealed class Aoe : MonoBehaviour
{
}

public sealed class Ship : MonoBehaviour
{
}

public sealed class Turret : MonoBehaviour
{
}

public sealed class Trap : MonoBehaviour
{
}
