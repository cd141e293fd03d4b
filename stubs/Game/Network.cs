// Stand-in for the game's networking: ZNetScene, which holds the prefabs by name, and ZNetView,
// an object's RPCs and its network record (ZDO). There is one machine here, so an RPC calls the
// handlers registered on this object at once, with this peer's id as the sender.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public static ZNetScene instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs.ToArray())
        {
            Register(prefab);
        }
    }

    internal void Register(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab))
        {
            m_prefabs.Add(prefab);
        }
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out prefab) ? prefab : null;
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same number on every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // This machine's peer id; it owns what it makes.
    private const long LocalPeer = 1L;

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private readonly ZDO m_zdo = new ZDO();
    private long m_owner;

    private void Awake()
    {
        m_owner = LocalPeer;
    }

    public bool IsOwner() => m_owner == LocalPeer;

    // The object's network record, which other machines and a reload read.
    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        m_owner = LocalPeer;
    }

    public void Register(string name, Action<long> f) => m_functions[name] = f;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        InvokeRPC(m_owner, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        Delegate f;
        if (m_functions.TryGetValue(method, out f))
        {
            object[] args = new object[parameters.Length + 1];
            args[0] = LocalPeer;
            parameters.CopyTo(args, 1);
            f.DynamicInvoke(args);
        }
    }
}

public class ZDO
{
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public void Set(string name, int value) => m_ints[name] = value;

    public int GetInt(string name) => m_ints.TryGetValue(name, out int value) ? value : 0;
}
