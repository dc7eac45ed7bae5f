// Stand-in for the game's networking (ZNet, ZNetView, ZDO, ZDOID, ZNetScene) and its stable string
// hash. One process: ZNet.GetUID() is this peer; RPCs reach the handlers registered in this process;
// another peer is represented by a view whose ZDO is owned by another peer id, and the host can hand
// a view an RPC from that peer with HandleRPC.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic 32-bit FNV-1a hash, the same on every run and every peer.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own stable hash uses a different mix, so values here match only other
            // values computed by this stub. A null string hashes as empty here, where the game's
            // version throws.
            uint hash = 2166136261;
            foreach (char c in str ?? string.Empty) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // This process's peer id.
    public static long s_uid = 1;
    public bool m_dedicated;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static long GetUID() => s_uid;
    public bool IsDedicated() => m_dedicated;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static readonly ZDOID None = default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_nextId = 1;
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    private readonly Dictionary<int, object> m_values = new();

    public ZDO(long owner, int prefab)
    {
        m_uid = new ZDOID(owner, s_nextId++);
        m_owner = owner;
        m_prefab = prefab;
    }

    public int GetPrefab() => m_prefab;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value ?? string.Empty;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    /// <summary>
    /// Getters here convert between stored types, so a float or long set under a key also answers
    /// GetInt and GetBool. The game keeps each type in its own table, where a value set as a float
    /// or long is not seen by GetInt or GetBool.
    /// </summary>
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out object v)
        ? v switch { bool b => b, int i => i != 0, long l => l != 0, float f => f != 0f, _ => defaultValue } : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out object v)
        ? v switch { int i => i, bool b => b ? 1 : 0, long l => (int)l, float f => (int)f, _ => defaultValue } : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => m_values.TryGetValue(hash, out object v)
        ? v switch { long l => l, int i => i, bool b => b ? 1 : 0, _ => defaultValue } : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out object v)
        ? v switch { float f => f, int i => i, long l => l, _ => defaultValue } : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_values.TryGetValue(hash, out object v) && v is Vector3 p ? p : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public static readonly List<ZNetView> s_views = new();
    public ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        // Every view makes a fresh ZDO owned by this peer. In the game, a view spawned for
        // existing network data takes that data's ZDO and owner, so here another peer's object
        // needs SetOwner afterwards.
        m_zdo = new ZDO(ZNet.GetUID(), PrefabName(gameObject.name).GetStableHashCode());
        s_views.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        s_views.Remove(this);
        m_functions.Clear();
        m_zdo = null;
    }

    public static string PrefabName(string objectName) => (objectName ?? string.Empty).Replace("(Clone)", string.Empty).Trim();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void Unregister(string name) => m_functions.Remove(name);

    // To the owner of this object; in one process the owner's handlers are the ones registered here.
    public void InvokeRPC(string method, params object[] parameters) => HandleRPC(ZNet.GetUID(), method, parameters);

    // To a peer or to ZNetView.Everybody; every peer's handlers for this view live in this process.
    public void InvokeRPC(long target, string method, params object[] parameters) => HandleRPC(ZNet.GetUID(), method, parameters);

    // Delivers an RPC that arrived from peer `sender` (the host uses it for messages from another peer).
    public void HandleRPC(long sender, string method, params object[] parameters)
    {
        if (m_zdo != null && m_functions.TryGetValue(method, out var f)) f(sender, parameters ?? Array.Empty<object>());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p != null && ZNetView.PrefabName(p.name).GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => GetPrefab(ZNetView.PrefabName(name).GetStableHashCode());
}
