// Stand-in for the Unity engine's player loop: object registry, Awake/Update/LateUpdate/OnDestroy calls,
// Instantiate and Destroy, time and input. Not part of the plugin.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn;

public static class Engine
{
    private static readonly HashSet<Object> live = new();
    private static readonly List<MonoBehaviour> behaviours = new();
    private static readonly List<Object> doomed = new();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    // Exceptions thrown by plugin callbacks; Unity logs them and goes on, so the loop does too.
    public static readonly List<Exception> Errors = new();

    internal static IEnumerable<Object> Live => live.Where(o => o).ToArray();
    internal static void Register(Object o) => live.Add(o);

    // Runs one frame: Update on every enabled behaviour, then LateUpdate, then pending destroys.
    public static void Step(float seconds = 0.02f)
    {
        Time.frameCount++;
        // Any step length is used as given; Unity caps deltaTime at Time.maximumDeltaTime, so one
        // long step here advances scaled timers further than a single Unity frame would.
        Time.deltaTime = seconds * Time.timeScale;
        Time.unscaledDeltaTime = seconds;
        Time.timeAsDouble += Time.deltaTime;
        Time.unscaledTime += seconds;
        MonoBehaviour[] running = behaviours.ToArray();
        foreach (MonoBehaviour b in running)
            if (Runs(b))
            {
                // Start and Update are interleaved behaviour by behaviour, so one behaviour's
                // Update can run before another's first Start in the same frame; Unity runs all of
                // a frame's pending Start calls before its Update calls.
                if (!b.started) { b.started = true; Send(b, "Start"); }
                if (Runs(b)) Send(b, "Update");
            }
        foreach (MonoBehaviour b in running) if (Runs(b) && b.started) Send(b, "LateUpdate");
        FlushDestroyed();
        Input.pressed.Clear();
    }

    public static void Steps(int frames, float seconds = 0.02f) { for (int i = 0; i < frames; i++) Step(seconds); }

    private static bool Runs(MonoBehaviour b) => b && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

    // A key pressed now reads as down during the next frame and held until released.
    public static void Press(KeyCode key) { Input.pressed.Add(key); Input.held.Add(key); }
    public static void Release(KeyCode key) => Input.held.Remove(key);

    internal static void Send(MonoBehaviour target, string message)
    {
        MethodInfo method = Message(target.GetType(), message);
        if (method is null) return;
        try { method.Invoke(target, null); }
        catch (TargetInvocationException e) { Errors.Add(e.InnerException); Debug.LogException(e.InnerException); }
    }

    private static MethodInfo Message(Type type, string name)
    {
        if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
        for (Type t = type; t is not null && found is null && t != typeof(MonoBehaviour); t = t.BaseType)
            found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
        return messages[(type, name)] = found;
    }

    internal static void Awaken(Component component)
    {
        if (component is not MonoBehaviour b || b.awoken) return;
        b.awoken = true;
        behaviours.Add(b);
        Send(b, "Awake");
    }

    // Awake for every component under an object that has just become active, parents first.
    internal static void AwakenTree(GameObject go)
    {
        if (!go || !go.activeInHierarchy) return;
        foreach (Component c in go.components.ToArray()) if (c && go.activeInHierarchy) Awaken(c);
        foreach (Transform child in go.transform.children.ToArray()) if (child) AwakenTree(child.gameObject);
    }

    internal static void QueueDestroy(Object o) { if (!o.destroyQueued) { o.destroyQueued = true; doomed.Add(o); } }

    public static void FlushDestroyed()
    {
        while (doomed.Count > 0)
        {
            Object[] batch = doomed.ToArray();
            doomed.Clear();
            foreach (Object o in batch) if (o) DestroyNow(o);
        }
    }

    internal static void DestroyNow(Object o)
    {
        if (o is GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray()) if (child) DestroyNow(child.gameObject);
            foreach (Component c in go.components.ToArray()) if (c) Finish(c);
            go.transform.parentTransform?.children.Remove(go.transform);
            go.transform.parentTransform = null;
        }
        else if (o is Transform t) throw new InvalidOperationException("Destroying the transform component of " + t.name + " is not allowed.");
        else if (o is Component c)
        {
            Finish(c);
            c.gameObject.components.Remove(c);
            return;
        }
        o.destroyed = true;
        live.Remove(o);
    }

    private static void Finish(Component c)
    {
        if (c is MonoBehaviour b && b.awoken) { Send(b, "OnDestroy"); behaviours.Remove(b); }
        c.destroyed = true;
        live.Remove(c);
    }

    // Instantiate: copies the hierarchy with its components and their serialized fields (public, or marked
    // [SerializeField]); references to objects inside the copied hierarchy point at their copies.
    internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
    {
        GameObject source = original as GameObject ?? (original as Component)?.gameObject
            ?? throw new ArgumentException("Only game objects and components can be instantiated here.");
        Dictionary<Object, Object> map = new();
        GameObject copy = CopyTree(source, map);
        copy.name = source.name + "(Clone)";
        foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            if (pair.Key is Component from && pair.Key is not Transform) CopyFields(from, (Component)pair.Value, map);
        if (parent) copy.transform.SetParent(parent, false);
        if (position.HasValue) copy.transform.position = position.Value;
        if (rotation.HasValue) copy.transform.rotation = rotation.Value;
        AwakenTree(copy);
        return original is GameObject ? (T)(Object)copy : (T)map[original];
    }

    private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
    {
        GameObject copy = new GameObject(source.name, source.activeSelf) { layer = source.layer, tag = source.tag };
        map[source] = copy;
        foreach (Component c in source.components.Where(c => c))
        {
            Component made = (Component)Activator.CreateInstance(c.GetType(), true);
            if (made is Transform t) CopyFields(c, t, map);
            copy.Attach(made);
            map[c] = made;
        }
        foreach (Transform child in source.transform.children.Where(c => c))
        {
            GameObject childCopy = CopyTree(child.gameObject, map);
            childCopy.transform.parentTransform = copy.transform;
            copy.transform.children.Add(childCopy.transform);
        }
        return copy;
    }

    private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
    {
        for (Type type = from.GetType(); type is not null && type != typeof(Object); type = type.BaseType)
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() is null) continue;
                field.SetValue(to, Remap(field.GetValue(from), map));
            }
    }

    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object o: return map.TryGetValue(o, out Object copy) ? copy : o;
            case Array array:
                Array newArray = (Array)array.Clone();
                for (int i = 0; i < newArray.Length; i++) newArray.SetValue(Remap(newArray.GetValue(i), map), i);
                return newArray;
            case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                IList newList = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) newList.Add(Remap(item, map));
                return newList;
            // Other values come back unchanged, so an instance of a [Serializable] class is shared
            // by the original and the clone, and references inside it or inside a struct are not
            // remapped; Unity's Instantiate copies such values field by field.
            default: return value;
        }
    }
}
