// Stand-in for Unity's UnityEngine.RectTransform (the host engine); not part of the plugin.
namespace UnityEngine;

/// <summary>
/// Anchor layout against the parent rect. Size is sizeDelta plus the anchor span times the parent's
/// size, and anchoredPosition is localPosition measured from the parent point the pivot picks
/// between the anchors.
/// </summary>
public sealed class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }

    [SerializeField] private Vector2 m_AnchorMin = new(0.5f, 0.5f);
    [SerializeField] private Vector2 m_AnchorMax = new(0.5f, 0.5f);
    [SerializeField] private Vector2 m_Pivot = new(0.5f, 0.5f);
    [SerializeField] private Vector2 m_SizeDelta = new(100f, 100f);

    private Vector2 ParentSize => parentTransform is RectTransform p ? p.rect.size : Vector2.zero;
    // The point in the parent's space that anchoredPosition is measured from.
    private Vector2 AnchorReference
    {
        get
        {
            if (parentTransform is not RectTransform p) return Vector2.zero;
            Rect r = p.rect;
            return new Vector2(r.x + r.width * Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                r.y + r.height * Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
        }
    }

    public Vector2 anchorMin { get => m_AnchorMin; set { Vector2 kept = anchoredPosition; m_AnchorMin = value; anchoredPosition = kept; } }
    public Vector2 anchorMax { get => m_AnchorMax; set { Vector2 kept = anchoredPosition; m_AnchorMax = value; anchoredPosition = kept; } }
    public Vector2 pivot { get => m_Pivot; set { Vector2 kept = anchoredPosition; m_Pivot = value; anchoredPosition = kept; } }
    public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
    public Vector2 anchoredPosition
    {
        get { Vector3 p = localPosition; Vector2 a = AnchorReference; return new Vector2(p.x - a.x, p.y - a.y); }
        set { Vector2 a = AnchorReference; localPosition = new Vector3(a.x + value.x, a.y + value.y, localPosition.z); }
    }

    public Rect rect
    {
        get
        {
            Vector2 parent = ParentSize;
            Vector2 size = new(m_SizeDelta.x + parent.x * (m_AnchorMax.x - m_AnchorMin.x),
                m_SizeDelta.y + parent.y * (m_AnchorMax.y - m_AnchorMin.y));
            return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
        }
    }

    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        Vector2 parent = ParentSize;
        int i = (int)axis;
        Vector2 delta = m_SizeDelta;
        delta[i] = size - parent[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
        m_SizeDelta = delta;
    }
}
