// Stand-in for Unity's UI controls (UnityEngine.UI: Selectable, Button, Toggle, Slider, Scrollbar, InputField,
// Dropdown, ScrollRect) (the host engine); not part of the plugin. Nothing is clicked or dragged here: values
// and events behave as in Unity and a test drives them directly.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI;

/// <summary>
/// Each control routes its setters through one Set method that clamps or trims, skips unchanged
/// values and raises the event only when notifying. targetGraphic, graphic, fillRect and handleRect
/// are stored but never moved or faded as Unity's controls do.
/// </summary>
public class Selectable : MonoBehaviour
{
    public bool interactable { get; set; } = true;
    public Graphic targetGraphic { get; set; }
}

public class Button : Selectable
{
    public class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick { get; set; } = new();
}

public class Toggle : Selectable
{
    public class ToggleEvent : UnityEvent<bool> { }
    private bool m_IsOn;
    public Graphic graphic { get; set; }
    public ToggleEvent onValueChanged { get; set; } = new();
    public bool isOn { get => m_IsOn; set => Set(value, true); }
    public void SetIsOnWithoutNotify(bool value) => Set(value, false);
    private void Set(bool value, bool notify)
    {
        if (m_IsOn == value) return;
        m_IsOn = value;
        if (notify) onValueChanged.Invoke(value);
    }
}

public class Slider : Selectable
{
    public class SliderEvent : UnityEvent<float> { }
    private float m_MinValue, m_MaxValue = 1f, m_Value;
    private bool m_WholeNumbers;
    public RectTransform fillRect { get; set; }
    public RectTransform handleRect { get; set; }
    public SliderEvent onValueChanged { get; set; } = new();
    public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
    public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
    public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
    public float value { get => m_Value; set => Set(value, true); }
    public void SetValueWithoutNotify(float input) => Set(input, false);
    private void Set(float input, bool notify)
    {
        float next = Mathf.Clamp(input, m_MinValue, m_MaxValue);
        if (m_WholeNumbers) next = Mathf.Round(next);
        if (next == m_Value) return;
        m_Value = next;
        if (notify) onValueChanged.Invoke(next);
    }
}

public class Scrollbar : Selectable
{
    public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    public Direction direction { get; set; }
    public RectTransform handleRect { get; set; }
}

public class InputField : Selectable
{
    public enum ContentType { Standard, IntegerNumber, DecimalNumber }
    public class SubmitEvent : UnityEvent<string> { }
    public class OnChangeEvent : UnityEvent<string> { }
    private string m_Text = "";
    public Text textComponent { get; set; }
    public Graphic placeholder { get; set; }
    public ContentType contentType { get; set; }
    public int characterLimit { get; set; }
    public bool isFocused { get; private set; }
    public SubmitEvent onEndEdit { get; set; } = new();
    public OnChangeEvent onValueChanged { get; set; } = new();
    public string text { get => m_Text; set => Set(value, true); }
    public void SetTextWithoutNotify(string input) => Set(input, false);
    // Focus as when the player clicks into the field; losing it ends the edit.
    public void ActivateInputField() => isFocused = true;
    /// <summary>
    /// ActivateInputField focuses at once here, while Unity waits for the next update to focus the
    /// field.
    /// </summary>
    public void DeactivateInputField()
    {
        if (!isFocused) return;
        isFocused = false;
        onEndEdit.Invoke(m_Text);
    }
    /// <summary>
    /// contentType is not applied here: Unity drops characters that an IntegerNumber or
    /// DecimalNumber field would reject, but this keeps them.
    /// </summary>
    private void Set(string input, bool notify)
    {
        input ??= "";
        if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
        if (input == m_Text) return;
        m_Text = input;
        if (textComponent) textComponent.text = input;
        if (notify) onValueChanged.Invoke(input);
    }
}

public class Dropdown : Selectable
{
    public class OptionData
    {
        public string text { get; set; }
        public OptionData(string text) { this.text = text; }
    }
    public class DropdownEvent : UnityEvent<int> { }
    private int m_Value;
    public RectTransform template { get; set; }
    public Text captionText { get; set; }
    public Text itemText { get; set; }
    public List<OptionData> options { get; set; } = new();
    public DropdownEvent onValueChanged { get; set; } = new();
    public int value { get => m_Value; set => Set(value, true); }
    public void SetValueWithoutNotify(int input) => Set(input, false);
    public void AddOptions(List<string> list)
    {
        foreach (string option in list) options.Add(new OptionData(option));
        RefreshShownValue();
    }
    public void RefreshShownValue() { if (captionText) captionText.text = m_Value < options.Count ? options[m_Value].text : ""; }
    private void Set(int input, bool notify)
    {
        if (input == m_Value || options.Count == 0) return;
        m_Value = Mathf.Clamp(input, 0, options.Count - 1);
        RefreshShownValue();
        if (notify) onValueChanged.Invoke(m_Value);
    }
}

public class ScrollRect : MonoBehaviour
{
    public RectTransform content { get; set; }
    public RectTransform viewport { get; set; }
    public bool horizontal { get; set; } = true;
    public Scrollbar verticalScrollbar { get; set; }
    public float scrollSensitivity { get; set; } = 1f;
    /// <summary>
    /// Empty because nothing scrolls here, so there is no motion to stop.
    /// </summary>
    public void StopMovement() { }
}
