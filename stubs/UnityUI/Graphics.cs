// Stand-in for Unity's UI graphics (UnityEngine.UI: Graphic, Image, Text, RectMask2D) (the host engine); not part of the plugin.
// Nothing is drawn: graphics keep the state the plugin gives them.
namespace UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public abstract class Graphic : MonoBehaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}

public class Image : Graphic
{
    public Sprite sprite { get; set; }
}

public class Text : Graphic
{
    public string text { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; } = 14;
    public TextAnchor alignment { get; set; }
}

public class RectMask2D : MonoBehaviour { }
