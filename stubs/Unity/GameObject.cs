// Stand-in for Unity's UnityEngine.GameObject (the host engine); not part of the plugin.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine;

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool active = true;

    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public Transform transform => (Transform)components[0];
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public GameObject(string name) : this(name, Array.Empty<Type>()) { }
    public GameObject(string name, params Type[] types)
    {
        this.name = name;
        bool rect = types.Contains(typeof(RectTransform));
        Attach(rect ? new RectTransform() : new Transform());
        foreach (Type type in types.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(type);
    }

    // Used by Instantiate: the clone receives its components one by one.
    internal GameObject(string name, bool active) { this.name = name; this.active = active; }

    internal void Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
    }

    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        // Only activation does anything beyond the flag, and then only Awake for components not
        // yet woken; Unity also sends OnEnable on activation and OnDisable on deactivation, which
        // this stub never does.
        if (value && activeInHierarchy) Engine.AwakenTree(this);
    }

    public bool CompareTag(string value) => tag == value;

    public Component AddComponent(Type type)
    {
        foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            if (!GetComponent(required.m_Type0)) AddComponent(required.m_Type0);
        if (type == typeof(RectTransform))
        {
            if (transform is RectTransform existing) return existing;
            RectTransform replacement = new RectTransform();
            replacement.TakeOver(transform);
            components[0] = replacement;
            replacement.gameObject = this;
            return replacement;
        }
        Component component = (Component)Activator.CreateInstance(type, true);
        Attach(component);
        if (activeInHierarchy) Engine.Awaken(component);
        return component;
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    internal IEnumerable<Component> Alive => components.Where(c => c);

    public Component GetComponent(Type type) => Alive.FirstOrDefault(type.IsInstanceOfType);
    public T GetComponent<T>() => Alive.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => Alive.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        List<T> found = new();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }
    private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        found.AddRange(go.Alive.OfType<T>());
        foreach (Transform child in go.transform.children.ToArray()) if (child) Collect(child.gameObject, includeInactive, found);
    }
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found is not null && (found is not Object o || o)) return found;
            }
        return default;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        GameObject go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        // Every primitive gets a BoxCollider here, 10 by 0 by 10 for a plane and a unit box
        // otherwise; Unity gives all shapes but the cube a sphere, capsule or mesh collider
        // instead.
        go.AddComponent<BoxCollider>().size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : Vector3.one;
        return go;
    }
}
