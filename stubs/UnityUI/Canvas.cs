// Stand-in for Unity's UI-side engine types (Canvas, Camera, RectTransformUtility, Sprite, TextAnchor,
// ImageConversion) (the host engine); not part of the plugin. Nothing is drawn.
using System;
using System.Buffers.Binary;

namespace UnityEngine;

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

public sealed class Camera : Behaviour { }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
    public Canvas rootCanvas
    {
        get
        {
            Canvas root = this;
            for (Transform t = transform.parent; t; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c && c) root = c;
            return root;
        }
    }
    // Layout is never deferred here, so there is nothing to bring up to date.
    public static void ForceUpdateCanvases() { }
}

public static class RectTransformUtility
{
    // Only overlay canvases exist here, whose world units are screen pixels.
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new(worldPoint.x, worldPoint.y);
}

public sealed class Sprite : Object
{
    private Sprite() { }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
}

public static class ImageConversion
{
    private static readonly byte[] Png = { 137, 80, 78, 71, 13, 10, 26, 10 };

    // Takes a PNG's size from its header; no pixels are decoded.
    public static bool LoadImage(this Texture2D tex, byte[] data)
    {
        if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Png)) return false;
        tex.Resize(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)));
        return true;
    }
}
