// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour (the host engine); not part of the plugin.

namespace UnityEngine;

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject ? gameObject.name : base.name; set { if (gameObject) gameObject.name = value; } }
    public bool CompareTag(string value) => gameObject.CompareTag(value);
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    [SerializeField] private bool m_Enabled = true;
    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
}

// Awake, Start, Update, LateUpdate and OnDestroy are found by name and called by the frame loop (StandIn.Engine).
public class MonoBehaviour : Behaviour
{
    internal bool awoken, started;
}
