// Stand-in for Valheim's networking and world data (ZDO, ZDOMan, ZNet, ZRoutedRpc, ZNetView, ZNetScene, ZPackage)
// as one listen-server host with no remote peers (the game); not part of the plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // This is a single pass of hash × 33 xor char. The game's GetStableHashCode mixes two
            // interleaved passes, so these hashes differ from the game's and only match other
            // hashes made here.
            int hash = 5381;
            foreach (char c in text) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }

    public void Write(int data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);
    public void Write(float data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(string data) => writer.Write(data);
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public void Write(byte[] array) { writer.Write(array.Length); writer.Write(array); }
    public void Write(ZPackage package) => Write(package.GetArray());

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public byte[] ReadByteArray()
    {
        int count = ReadInt();
        if (count < 0 || count > stream.Length - stream.Position) throw new EndOfStreamException();
        return reader.ReadBytes(count);
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public int Size() => (int)stream.Length;
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) => stream.Position = pos;
}

public class ZDO
{
    public ZDOID m_uid;
    internal bool valid = true;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private long owner;
    private readonly Dictionary<int, object> values = new();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; this.position = position; }

    public bool IsValid() => valid;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) => rotation = rot;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => ZDOMan.instance != null && owner == ZDOMan.instance.GetMyID();

    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(int hash, Vector3 value) => values[hash] = value;
    public void Set(int hash, Quaternion value) => values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID id) { Set(name + "_u", id.UserID); Set(name + "_i", (long)id.ID); }

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    internal ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public long GetMyID() => m_sessionID;
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    internal IEnumerable<ZDO> All => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        zdo.valid = false;
    }
}

public class ZNetPeer
{
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double m_netTime;

    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => true;
    public double GetTimeSeconds() => m_netTime;
    public long GetUID() => ZDOMan.instance.GetMyID();
    /// <summary>
    /// Gives null for every id, as no peer ever connects here. The game returns the connected peer
    /// with that id.
    /// </summary>
    public ZNetPeer GetPeer(long uid) => null;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Delegate> m_functions = new();

    /// <summary>
    /// Registering a name that is already registered replaces the handler here, and
    /// ZNetView.Register does the same. In the game both add to a table and throw for a name
    /// already registered.
    /// </summary>
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => m_functions[name] = f;

    private long GetServerPeerID() => ZDOMan.instance.GetMyID();

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    // Only this peer exists: calls to it or to everybody are handled at once, others are dropped.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long me = ZDOMan.instance.GetMyID();
        if (targetPeerID != me && targetPeerID != Everybody) return;
        object[] args = parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p).ToArray();
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName, out Delegate f)) Call(f, me, args);
            return;
        }
        ZDO zdo = ZDOMan.instance.GetZDO(targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view) view.HandleRoutedRPC(me, methodName, args);
    }

    // A handler that throws is logged and the host goes on, as the game does.
    internal static void Call(Delegate f, long sender, object[] args)
    {
        try { f.DynamicInvoke(new object[] { sender }.Concat(args).ToArray()); }
        catch (Exception e)
        {
            Exception error = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
            Engine.Errors.Add(error);
            Debug.LogException(error);
        }
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public string GetPrefabName() => gameObject.name.Replace("(Clone)", "");

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, object[] args)
    {
        if (m_functions.TryGetValue(method, out Delegate f)) ZRoutedRpc.Call(f, sender, args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public static float ActiveRange = 96f;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake() => instance = this;
    private void Update() => CreateDestroyObjects();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // Every valid ZDO within ActiveRange (horizontal) of the local player, and the player's own, is near; nothing is distant.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestroyObjects()
    {
        if (ZDOMan.instance == null) return;
        Player player = Player.m_localPlayer;
        Vector3 center = player ? player.transform.position : Vector3.zero;
        ZDO own = player ? player.GetComponent<ZNetView>()?.GetZDO() : null;
        // The game sorts objects into near and distant by zone around the player's zone. Here a
        // plain horizontal radius decides, and the distant list stays empty, so every object
        // outside ActiveRange is removed at once instead of being kept as distant.
        List<ZDO> currentNearObjects = ZDOMan.instance.All.Where(z => z.IsValid() && (z == own ||
            new Vector2(z.GetPosition().x - center.x, z.GetPosition().z - center.z).magnitude <= ActiveRange)).ToList();
        List<ZDO> currentDistantObjects = new();
        CreateObjects(currentNearObjects, currentDistantObjects);
        RemoveObjects(currentNearObjects, currentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects.Concat(currentDistantObjects).ToArray())
        {
            if (!zdo.IsValid() || FindInstance(zdo)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.m_initZDO = zdo;
            try { Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { ZNetView.m_initZDO = null; }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        HashSet<ZDO> keep = new(currentNearObjects.Concat(currentDistantObjects));
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToArray())
        {
            if (keep.Contains(pair.Key) && pair.Key.IsValid() && pair.Value) continue;
            m_instances.Remove(pair.Key);
            if (!pair.Value) continue;
            pair.Value.ResetZDO();
            Object.Destroy(pair.Value.gameObject);
        }
    }
}
