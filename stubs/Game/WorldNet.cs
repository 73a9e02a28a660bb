// Stand-in for the game's networking (ZNet, ZNetView, ZDO): one process, no sockets. A ZDO is the
// shared network data of one object; the owner's view writes it, another client's copy of the
// object holds the same ZDO in a view that is not the owner.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<int, object> m_data = new Dictionary<int, object>();
    /// <summary>Counts changes to the data (readers can tell whether anything new arrived).</summary>
    public uint DataRevision;

    private void Put(int hash, object value)
    {
        if (m_data.TryGetValue(hash, out object old) && Equals(old, value)) return;
        m_data[hash] = value;
        DataRevision++;
    }

    public void Set(int hash, string value) => Put(hash, value ?? string.Empty);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);

    public string GetString(int hash, string defaultValue = "") => m_data.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_data.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_data.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_data.TryGetValue(hash, out object v) && v is Vector3 x ? x : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The object's network data; a view that spawns its object creates and owns it.</summary>
    internal ZDO m_zdo;
    internal bool m_owner;

    private void Awake()
    {
        m_zdo = new ZDO();
        m_owner = true;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_owner;

    /// <summary>Stand-in helper: this view becomes another client's copy of the object behind zdo.</summary>
    internal void BindRemote(ZDO zdo)
    {
        m_zdo = zdo;
        m_owner = false;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private void Awake() => instance = this;
    /// <summary>This process is a game client, never a dedicated server.</summary>
    public bool IsDedicated() => false;
    /// <summary>A client joined to someone else's server.</summary>
    public bool IsServer() => false;
}
