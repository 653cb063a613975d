// Stand-in for the game's network layer in a single process: object ids, network views, the scene's prefabs, the server link.
using System.Collections.Generic;
using UnityEngine;

public readonly record struct ZDOID(uint ID)
{
    public static readonly ZDOID None = default;
}

/// <summary>A networked object's data; here just its id.</summary>
public class ZDO
{
    public ZDOID m_uid;

    public ZDO(ZDOID uid) { m_uid = uid; }
}

/// <summary>Gives its object a ZDO on Awake and makes it findable through ZNetScene.FindInstance.</summary>
public class ZNetView : MonoBehaviour
{
    private static uint s_nextId;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO(new ZDOID(++s_nextId));
        ZNetScene.s_views[m_zdo.m_uid] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.s_views.Remove(m_zdo.m_uid);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    /// <summary>One process owns everything.</summary>
    public bool IsOwner() => m_zdo != null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static readonly Dictionary<ZDOID, ZNetView> s_views = new Dictionary<ZDOID, ZNetView>();

    /// <summary>Host: the prefabs the scene can spawn, found by object name (e.g. "piece_workbench").</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p && p.name == name);

    public GameObject FindInstance(ZDOID id) => s_views.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;
}

/// <summary>The link to the server; in one process it is always connected.</summary>
public class ZRpc
{
    public bool IsConnected() => true;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Host: true on a host or solo world; false on a client, which then talks through m_serverRPC.</summary>
    public bool m_isServer = true;
    public ZRpc m_serverRPC = new ZRpc();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    public ZRpc GetServerRPC() => m_isServer ? null : m_serverRPC;
}
