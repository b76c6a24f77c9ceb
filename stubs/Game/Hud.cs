// Stand-in for Valheim's HUD and menus (Minimap, MessageHud, Localization, InventoryGui, Menu, TextInput,
// Console) (the game); not part of the plugin.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new();
    public MapMode m_mode = MapMode.Small;

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
    public void SetMapMode(MapMode mode) => m_mode = mode;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> Shown = new();

    private void Awake() => instance = this;

    /// <summary>
    /// Records the localized text in Shown instead of displaying it on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text) =>
        Shown.Add(Localization.instance != null ? Localization.instance.Localize(text) : text);
}

public class Localization
{
    public static Localization instance;
    private static readonly Regex Token = new(@"\$\w+");
    private readonly Dictionary<string, string> m_translations = new()
    {
        ["KEY_Use"] = "E",
        ["piece_woodfloor"] = "Wood floor",
        ["piece_sign"] = "Sign",
        ["piece_chest_wood"] = "Chest",
        ["piece_portal"] = "Portal",
        ["piece_guardstone"] = "Ward",
        ["msg_invalidplacement"] = "Invalid placement",
        ["msg_privatezone"] = "This area is protected",
        ["msg_cantremovenow"] = "Can't remove this now",
    };

    /// <summary>
    /// Only the few keys listed are known; any other $token is left as written.
    /// </summary>
    public string Localize(string text) => text == null ? "" :
        Token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}

public static class InventoryGui
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class Menu
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class TextInput
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class Console
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}
