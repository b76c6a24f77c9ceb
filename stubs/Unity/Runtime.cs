// Stand-in for Unity's Time, Input, Cursor, Screen, Resources and JsonUtility (the host engine); not part of the plugin.
// The host loop (StandIn.Engine) advances time and feeds input.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using StandIn;

namespace UnityEngine;

/// <summary>
/// KeyCode values here run 0, 1, 2 in declaration order, unlike Unity's codes such as 97 for A, so
/// integer casts differ.
/// </summary>
public enum KeyCode
{
    None, Backspace, Tab, Return, Escape, Space, Delete,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2
}

public enum CursorLockMode { None, Locked, Confined }

public static class Time
{
    public static float time => (float)timeAsDouble;
    public static double timeAsDouble { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
    public static float timeScale { get; set; } = 1f;
}

public static class Input
{
    internal static readonly HashSet<KeyCode> held = new(), pressed = new();
    internal static readonly bool[] mouse = new bool[3];
    public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    public static bool GetMouseButton(int button) => button >= 0 && button < mouse.Length && mouse[button];
}

public static class Cursor
{
    public static bool visible { get; set; }
    public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
}

public static class Screen
{
    public static int width { get; internal set; } = 1920;
    public static int height { get; internal set; } = 1080;
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live.OfType<T>().ToArray();
}

// Public fields only, as Unity's JsonUtility serializes them.
public static class JsonUtility
{
    private static readonly JsonSerializerOptions options = new()
    {
        IncludeFields = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    if (info.Kind != JsonTypeInfoKind.Object) return;
                    foreach (JsonPropertyInfo property in info.Properties.Where(p => p.AttributeProvider is not FieldInfo).ToList())
                        info.Properties.Remove(property);
                }
            }
        }
    };

    /// <summary>
    /// This resolver keeps only public fields, while Unity also writes private fields marked
    /// SerializeField. ToJson(null) throws here, where Unity returns an empty string.
    /// </summary>
    public static string ToJson(object value) => JsonSerializer.Serialize(value, value.GetType(), options);
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
}
