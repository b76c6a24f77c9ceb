// Stand-in for Jotunn's GUIManager (the modding library the plugin builds on); not part of the plugin.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers;

public class GUIManager
{
    private static int blocks;

    public static GUIManager Instance { get; } = new();
    public static GameObject CustomGUIFront { get; private set; }
    // Each BlockInput(true) holds input until its BlockInput(false).
    public static bool InputBlocked => blocks > 0;

    public Color ValheimOrange { get; } = new(1f, 0.631f, 0.235f, 1f);
    public Color ValheimBeige { get; } = new(1f, 0.885f, 0.686f, 1f);
    public Font AveriaSerif { get; private set; }
    public Font AveriaSerifBold { get; private set; }

    /// <summary>
    /// This is always false here, while Jotunn's reports true on a dedicated server.
    /// </summary>
    public static bool IsHeadless() => false;
    public static void BlockInput(bool block) => blocks = Mathf.Max(0, blocks + (block ? 1 : -1));

    /// <summary>
    /// The panel is a plain Image with no wood sprite and draggable is ignored, whereas Jotunn's
    /// adds the sprite and a drag handler.
    /// </summary>
    public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
        float width = 0f, float height = 0f, bool draggable = true)
    {
        GameObject panel = new("Woodpanel", typeof(RectTransform), typeof(Image));
        panel.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)panel.transform;
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        rect.anchoredPosition = position;
        return panel;
    }

    // The host calls this on each world boot: a fresh screen-sized overlay canvas and no input blocked.
    internal static void Boot()
    {
        if (CustomGUIFront) Object.DestroyImmediate(CustomGUIFront);
        CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
        CustomGUIFront.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        RectTransform rect = (RectTransform)CustomGUIFront.transform;
        rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        rect.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        if (!Instance.AveriaSerif) Instance.AveriaSerif = new Font("AveriaSerifLibre-Regular");
        if (!Instance.AveriaSerifBold) Instance.AveriaSerifBold = new Font("AveriaSerifLibre-Bold");
        blocks = 0;
    }
}
