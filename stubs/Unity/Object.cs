// Stand-in for Unity's UnityEngine.Object and its small attributes (the host engine); not part of the plugin.
using System;
using System.Linq;
using StandIn;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public readonly Type m_Type0;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
}

public class Object
{
    private static int nextId;
    private readonly int id = ++nextId;
    private string objectName = "";
    internal bool destroyed;
    internal bool destroyQueued;

    public Object() { Engine.Register(this); }

    public virtual string name { get => objectName; set => objectName = value ?? ""; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;
    public override int GetHashCode() => id;
    public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
    public override string ToString() => name + " (" + GetType().Name + ")";

    // A destroyed object compares equal to null and converts to false, as in Unity.
    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;

    // Destroy takes effect at the end of the current frame; DestroyImmediate at once.
    public static void Destroy(Object o) { if (o) Engine.QueueDestroy(o); }
    public static void DestroyImmediate(Object o) { if (o) Engine.DestroyNow(o); }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Engine.Clone(original, null, position, rotation);

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object =>
        Engine.Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
}

public static class Debug
{
    /// <summary>
    /// Writes the exception to standard error only; Unity's Debug.LogException goes through the
    /// Unity log and raises Application.logMessageReceived.
    /// </summary>
    public static void LogException(Exception error) => System.Console.Error.WriteLine(error);
}
