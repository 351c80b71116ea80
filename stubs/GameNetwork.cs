// Stand-in for the game's own assembly (the host program, not to be had here), part 1: the world's
// networked objects (ZDO), their manager, zones, the scene of prefabs and live instances, and the
// network itself. Plain stored state on one machine; nothing is sent over a wire. Methods that the
// plugin patches (and GetPrefab and FindInstance, where the tests inject faults) are kept from being
// inlined into their callers, so the patches always run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

public static class ZDOVars
{
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_zdoidUser = "userZDOID".GetStableHashCode();
}

/// <summary>One networked object: its prefab, position, owning machine and typed values.</summary>
public sealed class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
    }

    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    private long m_owner;
    public ZDOID m_uid;

    public ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
    }

    public ObjectType Type { get; set; }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public void SetOwner(long uid) => m_owner = uid;

    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, ZDOID value) => m_values[hash] = value;

    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
}

/// <summary>Holds the world's ZDOs for this machine (its session id) and runs the send pass.</summary>
public sealed class ZDOMan
{
    /// <summary>Zones around the receiver whose objects one send pass gathers.</summary>
    private const int SendArea = 2;

    private readonly List<ZDO> m_objects = new List<ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static ZDOMan instance { get; private set; }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    /// <summary>A new object created and owned by this machine.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefabHash, position);
        zdo.SetOwner(m_sessionID);
        m_objects.Add(zdo);
        return zdo;
    }

    /// <summary>
    /// Adds to sectorObjects the objects whose zone is at least minDistance and at most area zones
    /// (in rings) from sector. Nothing here is gathered for distantSectorObjects.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, int area, int minDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in m_objects)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            int ring = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (ring >= minDistance && ring <= area) sectorObjects.Add(zdo);
        }
    }

    /// <summary>
    /// The host's send pass toward a receiver at refPos: gathers the objects around it and sorts them
    /// with the server or the client sort, as this machine's role says. Returns them in send order.
    /// </summary>
    public List<ZDO> SendZDOs(Vector3 refPos)
    {
        var objects = new List<ZDO>();
        FindSectorObjects(ZoneSystem.GetZone(refPos), SendArea, 0, objects, null);
        if (ZNet.instance != null && ZNet.instance.IsServer()) ServerSortSendZDOS(objects, refPos);
        else ClientSortSendZDOS(objects, refPos);
        return objects;
    }

    /// <summary>Nearest to the receiver first; equal distances keep their order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerSortSendZDOS(List<ZDO> objects, Vector3 refPos)
    {
        SortByDistance(objects, refPos);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClientSortSendZDOS(List<ZDO> objects, Vector3 refPos)
    {
        SortByDistance(objects, refPos);
    }

    private static void SortByDistance(List<ZDO> objects, Vector3 refPos)
    {
        List<ZDO> sorted = objects.OrderBy(z => Vector3.Distance(z.GetPosition(), refPos)).ToList();
        objects.Clear();
        objects.AddRange(sorted);
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public sealed class ZoneSystem : MonoBehaviour
{
    private const float ZoneSize = 64f;

    public static ZoneSystem instance { get; private set; }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor(point.x / ZoneSize + 0.5f), (int)Math.Floor(point.z / ZoneSize + 0.5f));

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The prefabs by name hash, and the live instance (ZNetView) of each spawned ZDO.</summary>
public sealed class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<int, GameObject> m_prefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Registers a prefab of that name with those parts, unless the name is known already.
    /// It stays inactive, as prefabs do, so its parts never wake.</summary>
    public void AddPrefab(string name, params Type[] parts)
    {
        int hash = name.GetStableHashCode();
        if (m_prefabs.ContainsKey(hash)) return;
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        foreach (Type part in parts) prefab.AddComponent(part);
        m_prefabs[hash] = prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(int hash) => m_prefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    /// <summary>Spawns the live instance of a ZDO: its view, then a fresh copy of each part of its prefab.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        var go = new GameObject(prefab.name);
        go.transform.position = zdo.GetPosition();
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        m_instances[zdo] = view;
        foreach (Component part in prefab.GetComponents<Component>())
        {
            if (!(part is Transform) && !(part is ZNetView)) go.AddComponent(part.GetType());
        }
        return go;
    }
}

public sealed class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();

    /// <summary>Makes this machine the owner of the object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
}

/// <summary>A connected machine, as the server sees it.</summary>
public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public Vector3 m_refPos;

    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>
/// The network. The host decides before Awake whether this machine serves the world
/// (m_startAsServer, m_startDedicated); Awake opens the world and Shutdown closes it.
/// </summary>
public sealed class ZNet : MonoBehaviour
{
    public static bool m_startAsServer;
    public static bool m_startDedicated;

    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>Whether the server granted this client's player admin rights.</summary>
    public bool m_localPlayerIsAdmin;
    private bool m_isServer;
    private bool m_isDedicated;

    public static ZNet instance { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_isServer = m_startAsServer;
        m_isDedicated = m_startDedicated;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_localPlayerIsAdmin;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            Disconnect(peer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }
}
