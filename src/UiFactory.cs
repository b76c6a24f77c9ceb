/*
 * Builds the editor's widgets in code from Unity UI components, with no prefabs. Empty makes a
 * sized child RectTransform, and Block adds a coloured Image to it. Every other builder is made
 * from these two, so each part keeps Unity's default centred anchors and pivot unless it changes
 * them, as the scroll view's content does. Clickable widgets go through Plain, which makes the
 * Image the target graphic and attaches the listener, and the labels and trims laid over them are
 * made non-raycast. Fonts and the orange and beige colours are read from Jotunn's
 * GUIManager.Instance when a widget is built.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DynamicBridges
{
    /// <summary>
    /// Builds the editor's widgets from plain Unity UI parts, in the game's fonts and colours.
    /// Every widget is centred on its position inside its parent and sized in pixels.
    /// </summary>
    internal static class UiFactory
    {
        /// <summary>
        /// Face fills buttons, tabs, tiles and dropdowns; Edge draws the thin borders and the
        /// scrollbar handle; Well backs the toggle box, the slider track, the input field and the
        /// scrollbar.
        /// </summary>
        private static readonly Color Face = new Color(0.08f, 0.085f, 0.095f, 0.96f);
        private static readonly Color Edge = new Color(0.54f, 0.43f, 0.28f, 1f);
        private static readonly Color Well = new Color(0f, 0f, 0f, 0.6f);

        /// <summary>
        /// Every other builder starts here. Because SetParent is given worldPositionStays false,
        /// the parent's own placement and scale do not rewrite the size and position set next, so
        /// both stay in the parent's local pixels.
        /// </summary>
        internal static GameObject Empty(string name, Transform parent, Vector2 position, float width, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = position;
            return go;
        }

        /// <summary>
        /// The Image draws the colour, and it is the graphic that takes raycasts and tints for the
        /// buttons, toggles and fields built on top of it.
        /// </summary>
        internal static GameObject Block(string name, Transform parent, Vector2 position, float width, float height, Color colour)
        {
            GameObject go = Empty(name, parent, position, width, height);
            go.AddComponent<Image>().color = colour;
            return go;
        }

        // Four edge bars; the inside stays open.
        internal static GameObject OutlineBox(string name, Transform parent, Vector2 position, float width, float height, Color colour, float thickness)
        {
            GameObject go = Empty(name, parent, position, width, height);
            Edges(go.transform, width, height, colour, thickness);
            return go;
        }

        /// <summary>
        /// Each bar is moved from the centre by half of (size − thickness), so its outer side lies
        /// on the box's edge. For a 100×40 box with thickness 2, the top bar is centred at y = 19
        /// and covers y 18 to 20, the box's top being 20. The bars overlap at the corners.
        /// </summary>
        private static void Edges(Transform parent, float width, float height, Color colour, float thickness)
        {
            Block("BorderTop", parent, new Vector2(0f, (height - thickness) * 0.5f), width, thickness, colour);
            Block("BorderBottom", parent, new Vector2(0f, (thickness - height) * 0.5f), width, thickness, colour);
            Block("BorderLeft", parent, new Vector2((thickness - width) * 0.5f, 0f), thickness, height, colour);
            Block("BorderRight", parent, new Vector2((width - thickness) * 0.5f, 0f), thickness, height, colour);
        }

        // A null colour means white.
        internal static Text Label(string text, Transform parent, Vector2 position, float width, float height,
            int fontSize = 16, TextAnchor anchor = TextAnchor.MiddleLeft, Color? colour = null, bool bold = true)
        {
            // bold chooses AveriaSerifBold, otherwise AveriaSerif. The text is set as given and is
            // not localized here.
            Text label = Empty("Label", parent, position, width, height).AddComponent<Text>();
            label.font = bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif;
            label.fontSize = fontSize;
            label.alignment = anchor;
            label.color = colour ?? Color.white;
            label.text = text;
            return label;
        }

        // The game-styled button: orange text on dark wood.
        internal static Button Button(string text, Transform parent, Vector2 position, float width, float height, UnityAction onClick)
            => Clickable(text, parent, position, width, height, new Color(0.2f, 0.13f, 0.07f, 0.95f), GUIManager.Instance.ValheimOrange, onClick);

        // A flat button; its label is its child Text.
        internal static Button CleanButton(string text, Transform parent, Vector2 position, float width, float height, UnityAction onClick)
            => Clickable(text, parent, position, width, height, Face, Color.white, onClick);

        private static Button Clickable(string text, Transform parent, Vector2 position, float width, float height, Color back, Color ink, UnityAction onClick)
        {
            // The button's background Image comes from Plain.
            Button button = Plain("Button", parent, position, width, height, back, onClick);
            // The label is 8 px narrower than the button, which leaves 4 px each side, and it
            // takes no raycasts, so the button's Image is what the pointer hits.
            Label(text, button.transform, Vector2.zero, width - 8f, height, 15, TextAnchor.MiddleCenter, ink).raycastTarget = false;
            return button;
        }

        // A block that clicks, with no label yet.
        private static Button Plain(string name, Transform parent, Vector2 position, float width, float height, Color back, UnityAction onClick)
        {
            // The Image made by Block becomes targetGraphic, so the Button's default colour tint
            // on hover and press acts on the background.
            GameObject go = Block(name, parent, position, width, height, back);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            button.onClick.AddListener(onClick);
            return button;
        }

        // A button with its title in a "Title" child above a smaller description.
        internal static Button CleanChoiceTile(string title, string description, Transform parent, Vector2 position, float width, float height,
            UnityAction onClick, int descriptionSize)
        {
            // Layout example for a 120 px tall tile: the title is centred at y = 44 and, being 24
            // tall, covers 32 to 56, which is 4 px under the top at 60. The description is centred
            // at −12 and is 86 tall, so it covers −55 to 31, just under the title. descriptionSize
            // is only the description's font size.
            Button tile = Plain("ChoiceTile", parent, position, width, height, Face, onClick);
            Text label = Label(title, tile.transform, new Vector2(0f, height * 0.5f - 16f), width - 10f, 24f, 15, TextAnchor.MiddleCenter);
            label.name = "Title";
            label.raycastTarget = false;
            Label(description, tile.transform, new Vector2(0f, -12f), width - 12f, height - 34f, descriptionSize, TextAnchor.UpperCenter,
                GUIManager.Instance.ValheimBeige, false).raycastTarget = false;
            return tile;
        }

        // A tab button with BorderTop/Bottom/Left/Right edges, an Accent bar and a Title text.
        internal static Button CleanTab(string title, Transform parent, Vector2 position, float width, float height, UnityAction onClick)
        {
            // The 1 px borders use Edge.
            Button tab = Plain("Tab", parent, position, width, height, Face, onClick);
            Edges(tab.transform, width, height, Edge, 1f);
            // The accent is 3 px tall and centred 2.5 px above the bottom, so it covers 1 to 4 px
            // above it, just inside the 1 px bottom border. Its width, 2 px less than the tab's,
            // keeps it inside the side borders. It takes no raycasts.
            Block("Accent", tab.transform, new Vector2(0f, 2.5f - height * 0.5f), width - 2f, 3f, GUIManager.Instance.ValheimOrange)
                .GetComponent<Image>().raycastTarget = false;
            Text label = Label(title, tab.transform, Vector2.zero, width - 8f, height, 15, TextAnchor.MiddleCenter);
            label.name = "Title";
            label.raycastTarget = false;
            return tab;
        }

        internal static Toggle CleanToggle(string label, Transform parent, Vector2 position, float width, bool isOn, UnityAction<bool> onChange)
        {
            GameObject go = Empty("Toggle", parent, position, width, 32f);
            Toggle toggle = go.AddComponent<Toggle>();
            // The 24 px box is centred at 13 − width/2, so its left side is 1 px in from the
            // toggle's left edge.
            GameObject box = Block("Box", go.transform, new Vector2(13f - width * 0.5f, 0f), 24f, 24f, Well);
            Edges(box.transform, 24f, 24f, Edge, 1f);
            toggle.targetGraphic = box.GetComponent<Image>();
            // The Checkmark is the graphic the Toggle fades in when on and out when off.
            toggle.graphic = Block("Checkmark", box.transform, Vector2.zero, 14f, 14f, GUIManager.Instance.ValheimOrange).GetComponent<Image>();
            // isOn is set before the listener is added, so the starting value never calls
            // onChange.
            toggle.isOn = isOn;
            toggle.onValueChanged.AddListener(onChange);
            // Centred at x = 18 and width − 36 wide, the label runs from 36 px after the left edge
            // to the right edge. That leaves an 11 px gap after the box, which ends at 25 px.
            Label(label, go.transform, new Vector2(18f, 0f), width - 36f, 32f, 15, TextAnchor.MiddleLeft, Color.white, false);
            return toggle;
        }

        internal static Slider CleanSlider(Transform parent, Vector2 position, float width, float min, float max, float value,
            bool wholeNumbers, UnityAction<float> onChange)
        {
            // The 22 px height fits the handle; the 6 px track is centred in it.
            GameObject go = Empty("Slider", parent, position, width, 22f);
            Block("Track", go.transform, Vector2.zero, width, 6f, Well);
            Slider slider = go.AddComponent<Slider>();
            // The slider stretches the fill and moves the handle along its own width.
            slider.fillRect = Block("Fill", go.transform, Vector2.zero, 0f, 6f, GUIManager.Instance.ValheimOrange).GetComponent<RectTransform>();
            GameObject handle = Block("Handle", go.transform, Vector2.zero, 12f, 22f, GUIManager.Instance.ValheimBeige);
            slider.handleRect = handle.GetComponent<RectTransform>();
            slider.targetGraphic = handle.GetComponent<Image>();
            // The range is set before value because Slider clamps value to its current range.
            // Setting value 50 first, against the default range 0 to 1, would store 1. The
            // listener is added last, so none of these assignments calls onChange.
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = wholeNumbers;
            slider.value = value;
            slider.onValueChanged.AddListener(onChange);
            return slider;
        }

        internal static InputField InputField(Transform parent, Vector2 position, float width, string placeholder,
            InputField.ContentType contentType = default)
        {
            // The placeholder is the same label style at 40% alpha and shows while the text is
            // empty. Both texts are 16 px narrower than the field, for 8 px padding each side. The
            // default contentType is the enum's zero value, Standard.
            GameObject go = Block("InputField", parent, position, width, 34f, Well);
            InputField field = go.AddComponent<InputField>();
            field.targetGraphic = go.GetComponent<Image>();
            field.placeholder = Label(placeholder, go.transform, Vector2.zero, width - 16f, 34f, 15, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 0.4f), false);
            field.textComponent = Label("", go.transform, Vector2.zero, width - 16f, 34f, 15, TextAnchor.MiddleLeft, Color.white, false);
            field.contentType = contentType;
            return field;
        }

        internal static Dropdown Dropdown(Transform parent, Vector2 position, float width, string[] options, int index, UnityAction<int> onChange)
        {
            GameObject go = Block("Dropdown", parent, position, width, 34f, Face);
            Dropdown dropdown = go.AddComponent<Dropdown>();
            dropdown.targetGraphic = go.GetComponent<Image>();
            dropdown.captionText = Label("", go.transform, Vector2.zero, width - 16f, 34f, 15, TextAnchor.MiddleLeft, Color.white, false);
            // Unity builds the open list from this hidden template: one toggle item per option.
            GameObject template = Block("Template", go.transform, new Vector2(0f, -32f), width, 30f, Face);
            GameObject item = Empty("Item", template.transform, Vector2.zero, width, 30f);
            item.AddComponent<Toggle>();
            dropdown.itemText = Label("", item.transform, Vector2.zero, width - 16f, 30f, 15, TextAnchor.MiddleLeft, Color.white, false);
            // The template stays hidden; only the list that Dropdown makes from it when opened is
            // shown.
            template.SetActive(false);
            dropdown.template = template.GetComponent<RectTransform>();
            dropdown.AddOptions(new List<string>(options));
            // SetValueWithoutNotify, and adding the listener only afterwards, keep the starting
            // index from calling onChange.
            dropdown.SetValueWithoutNotify(index);
            dropdown.onValueChanged.AddListener(onChange);
            return dropdown;
        }

        // A vertical scroll view; its content is "Viewport/Content", anchored to the top and
        // contentHeight tall.
        internal static GameObject CleanScrollView(Transform parent, Vector2 position, float width, float height, float contentHeight)
        {
            GameObject go = Empty("ScrollView", parent, position, width, height);
            ScrollRect scroll = go.AddComponent<ScrollRect>();
            // The viewport is 14 px narrower and shifted left by 7, so it spans from the left edge
            // to width/2 − 14. The 10 px scrollbar, centred at width/2 − 5, fills width/2 − 10 to
            // width/2, leaving a 4 px gap. The clear Image draws nothing but still takes raycasts,
            // so drags and wheel input over empty space reach the ScrollRect.
            GameObject viewport = Block("Viewport", go.transform, new Vector2(-7f, 0f), width - 14f, height, Color.clear);
            // RectMask2D clips the content to the viewport's rectangle.
            viewport.AddComponent<RectMask2D>();
            RectTransform content = Empty("Content", viewport.transform, Vector2.zero, 0f, contentHeight).GetComponent<RectTransform>();
            // With the anchors stretched across the top, the 0 width from Empty means exactly the
            // viewport's width. The top pivot with position zero pins the content's top to the
            // viewport's top. Position is reset because Empty set it before the anchors changed.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            GameObject bar = Block("Scrollbar", go.transform, new Vector2(width * 0.5f - 5f, 0f), 10f, height, Well);
            Scrollbar scrollbar = bar.AddComponent<Scrollbar>();
            // BottomToTop makes scrollbar value 1 the top, the same way round as the ScrollRect's
            // vertical position.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            // The handle starts at zero size; the Scrollbar sizes it through its anchors, so no
            // fixed size is needed.
            scrollbar.handleRect = Block("Handle", bar.transform, Vector2.zero, 0f, 0f, Edge).GetComponent<RectTransform>();
            scrollbar.targetGraphic = scrollbar.handleRect.GetComponent<Image>();
            scroll.content = content;
            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.horizontal = false;
            scroll.verticalScrollbar = scrollbar;
            // Wheel movement is multiplied by 30 instead of Unity's default of 1.
            scroll.scrollSensitivity = 30f;
            return go;
        }
    }
}
