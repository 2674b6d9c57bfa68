/*
 * Stand-in for the game's network layer, played by one peer that is both server and client:
 * ZDOID, ZDO (typed values under hashed keys), ZDOMan, ZNet (network clock), ZNetView (an
 * object's ZDO), ZNetScene (prefabs by name, live instances by ZDOID), ZRoutedRpc (routed calls
 * delivered at once to this peer) and ZDOVars.
 */
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_fuel = ZDO.Hash("fuel");
}

/// <summary>One networked object's data: typed values (float, int, long, bool, Vector3, ZDOID) under
/// int keys; a string key is hashed.</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal bool m_destroyed;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, ZDOID> m_ids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID uid) { m_uid = uid; }

    /// <summary>Stable 32-bit FNV-1a hash of a key name (the same in every run).</summary>
    public static int Hash(string name)
    {
        unchecked
        {
            uint h = 2166136261u;
            foreach (char c in name) { h ^= c; h *= 16777619u; }
            return (int)h;
        }
    }

    private static T Get<T>(Dictionary<int, T> d, int key, T def) => d.TryGetValue(key, out T v) ? v : def;

    public bool IsOwner() => !m_destroyed;
    // Nothing reads a ZDO's position here.
    public void SetPosition(Vector3 pos) { }

    public void Set(int key, float value) => m_floats[key] = value;
    public void Set(int key, int value) => m_ints[key] = value;
    public void Set(int key, long value) => m_longs[key] = value;
    public void Set(int key, bool value) => m_ints[key] = value ? 1 : 0;
    public void Set(int key, Vector3 value) => m_vecs[key] = value;
    public void Set(int key, ZDOID value) => m_ids[key] = value;
    public void Set(string key, float value) => Set(Hash(key), value);
    public void Set(string key, int value) => Set(Hash(key), value);
    public void Set(string key, long value) => Set(Hash(key), value);
    public void Set(string key, bool value) => Set(Hash(key), value);
    public void Set(string key, Vector3 value) => Set(Hash(key), value);
    public void Set(string key, ZDOID value) => Set(Hash(key), value);

    public float GetFloat(int key, float def = 0f) => Get(m_floats, key, def);
    public int GetInt(int key, int def = 0) => Get(m_ints, key, def);
    public long GetLong(int key, long def = 0L) => Get(m_longs, key, def);
    public bool GetBool(int key, bool def = false) => Get(m_ints, key, def ? 1 : 0) != 0;
    public Vector3 GetVec3(int key, Vector3 def) => Get(m_vecs, key, def);
    public ZDOID GetZDOID(int key) => Get(m_ids, key, ZDOID.None);
    public float GetFloat(string key, float def = 0f) => GetFloat(Hash(key), def);
    public int GetInt(string key, int def = 0) => GetInt(Hash(key), def);
    public long GetLong(string key, long def = 0L) => GetLong(Hash(key), def);
    public bool GetBool(string key, bool def = false) => GetBool(Hash(key), def);
    public Vector3 GetVec3(string key, Vector3 def) => GetVec3(Hash(key), def);
    public ZDOID GetZDOID(string key) => GetZDOID(Hash(key));
}

/// <summary>Holds every ZDO of this peer; ids are this session's id and a running number.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID = 1001L;
    private uint m_nextID = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextID++));
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objects.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_destroyed = true;
        m_objects.Remove(zdo.m_uid);
    }
}

/// <summary>The network: makes the ZDOMan and keeps the network clock.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly System.DateTime s_start = new System.DateTime(2000, 1, 1);

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
    }

    public System.DateTime GetTime() => s_start.AddSeconds(Time.time);
}

/// <summary>Gives its object a ZDO when it wakes (prefabs never wake, so they have none).</summary>
public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO();
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo.m_uid, this);
    }

    public ZDO GetZDO() => m_zdo != null && !m_zdo.m_destroyed ? m_zdo : null;
    public bool IsValid() => GetZDO() != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
}

/// <summary>Prefabs by name and the live object of each ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() => instance = this;

    /// <summary>Registers a prefab (the vanilla ones and Jotunn's PrefabManager.AddPrefab).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab != null) m_namedPrefabs[prefab.name] = prefab;
    }

    public GameObject GetPrefab(string name) => name != null && m_namedPrefabs.TryGetValue(name, out GameObject p) ? p : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    internal void RemoveInstance(ZDOID id, ZNetView view)
    {
        if (m_instances.TryGetValue(id, out ZNetView v) && v == view) m_instances.Remove(id);
    }

    public GameObject FindInstance(ZDOID id)
    {
        return m_instances.TryGetValue(id, out ZNetView v) && v != null ? v.gameObject : null;
    }

    /// <summary>Destroys the object and its ZDO; a second call for the same object does nothing new.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo.m_uid);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}

/// <summary>Routed calls by method name; this one peer receives what is sent to everybody or to itself.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, System.Action<long, object[]>> m_functions = new Dictionary<string, System.Action<long, object[]>>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, System.Action<long, T> f)
        => m_functions[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T1, T2>(string name, System.Action<long, T1, T2> f)
        => m_functions[name] = (s, a) => f(s, (T1)a[0], (T2)a[1]);
    public void Register<T1, T2, T3>(string name, System.Action<long, T1, T2, T3> f)
        => m_functions[name] = (s, a) => f(s, (T1)a[0], (T2)a[1], (T3)a[2]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != Everybody && targetPeerID != self) return;
        if (m_functions.TryGetValue(methodName, out var f)) f(self, parameters);
    }
}
