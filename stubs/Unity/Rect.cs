// Stand-in for Unity's UnityEngine.Rect (the host engine); not part of the plugin.
namespace UnityEngine;

public struct Rect
{
    private float m_XMin;
    private float m_YMin;
    private float m_Width;
    private float m_Height;

    public Rect(float x, float y, float width, float height)
    {
        m_XMin = x; m_YMin = y; m_Width = width; m_Height = height;
    }

    public Rect(Vector2 position, Vector2 size)
    {
        m_XMin = position.x; m_YMin = position.y; m_Width = size.x; m_Height = size.y;
    }

    public float x { get => m_XMin; set => m_XMin = value; }
    public float y { get => m_YMin; set => m_YMin = value; }
    public float width { get => m_Width; set => m_Width = value; }
    public float height { get => m_Height; set => m_Height = value; }

    public float xMin { get => m_XMin; set { float oldMax = xMax; m_XMin = value; m_Width = oldMax - m_XMin; } }
    public float yMin { get => m_YMin; set { float oldMax = yMax; m_YMin = value; m_Height = oldMax - m_YMin; } }
    public float xMax { get => m_XMin + m_Width; set => m_Width = value - m_XMin; }
    public float yMax { get => m_YMin + m_Height; set => m_Height = value - m_YMin; }

    public Vector2 position
    {
        get => new Vector2(m_XMin, m_YMin);
        set { m_XMin = value.x; m_YMin = value.y; }
    }

    public Vector2 size
    {
        get => new Vector2(m_Width, m_Height);
        set { m_Width = value.x; m_Height = value.y; }
    }

    public Vector2 center
    {
        get => new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f);
        set { m_XMin = value.x - m_Width / 2f; m_YMin = value.y - m_Height / 2f; }
    }

    public bool Contains(Vector2 point) =>
        point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

    public bool Overlaps(Rect other) =>
        other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
}
