// Stand-in for Unity's UnityEngine.Transform (the host engine); not part of the plugin.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine;

/// <summary>
/// A transform is a node with a parent link and an ordered child list. World position, rotation,
/// scale and matrices are recomputed on every read by walking up the parents. Reparenting an
/// inactive object into an active tree passes it to Engine.AwakenTree.
/// </summary>
public class Transform : Component, IEnumerable
{
    [SerializeField] private Vector3 m_LocalPosition;
    [SerializeField] private Quaternion m_LocalRotation = Quaternion.identity;
    [SerializeField] private Vector3 m_LocalScale = Vector3.one;
    internal Transform parentTransform;
    internal readonly List<Transform> children = new();

    internal void TakeOver(Transform old)
    {
        m_LocalPosition = old.m_LocalPosition; m_LocalRotation = old.m_LocalRotation; m_LocalScale = old.m_LocalScale;
        parentTransform = old.parentTransform;
        if (parentTransform is not null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
        children.AddRange(old.children);
        foreach (Transform child in children) child.parentTransform = this;
        old.children.Clear();
        old.destroyed = true;
    }

    public Transform parent { get => parentTransform; set => SetParent(value, true); }
    public int childCount => children.Count;
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        if (newParent is not null && !newParent) newParent = null;
        Vector3 position = this.position, scale = lossyScale;
        Quaternion rotation = this.rotation;
        bool wasActive = gameObject.activeInHierarchy;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays)
        {
            this.position = position;
            this.rotation = rotation;
            Vector3 parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
            m_LocalScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
        }
        if (!wasActive && gameObject.activeInHierarchy) Engine.AwakenTree(gameObject);
    }

    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 position
    {
        get => parentTransform is null ? m_LocalPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
        set => m_LocalPosition = parentTransform is null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation
    {
        get => parentTransform is null ? m_LocalRotation : (parentTransform.rotation * m_LocalRotation).normalized;
        set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => parentTransform is null ? m_LocalScale : Vector3.Scale(parentTransform.lossyScale, m_LocalScale);
    public Vector3 forward => rotation * Vector3.forward;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
    public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

    public Transform Find(string path)
    {
        Transform at = this;
        foreach (string part in path.Split('/'))
        {
            at = at.children.FirstOrDefault(c => c && c.name == part);
            if (at is null) return null;
        }
        return at;
    }

    public bool IsChildOf(Transform other)
    {
        for (Transform t = this; t is not null; t = t.parentTransform) if (t == other) return true;
        return false;
    }

    public void SetSiblingIndex(int index)
    {
        if (parentTransform is null) return;
        parentTransform.children.Remove(this);
        parentTransform.children.Insert(Mathf.Clamp(index, 0, parentTransform.children.Count), this);
    }
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
}
