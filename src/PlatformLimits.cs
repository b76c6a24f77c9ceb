/*
 * Holds admin-tunable numeric limits. Each Limit wraps a float config entry with its range and
 * rounding rule. Reads clamp to that range, and writes are allowed only on the server or for an
 * admin.
 */
using BepInEx.Configuration;
using DynamicMotionShared;
using UnityEngine;

namespace DynamicBridges
{
    // Server and admin controls behind the structural limits. Ordinary clients only read these values.
    internal static class PlatformLimits
    {
        internal sealed class Limit
        {
            internal string Key;
            internal string Title;
            internal string Help;
            internal string Unit;
            internal float Min;
            internal float Max;
            internal float Default;
            internal bool Whole;
            internal ConfigEntry<float> Entry;
            /// <summary>
            /// Reads clamp even when the stored entry holds an out-of-range value; without an entry
            /// the default is used.
            /// </summary>
            internal float Value => Entry != null ? Mathf.Clamp(Entry.Value, Min, Max) : Default;
        }

        internal static bool CanEdit => ZNet.instance != null &&
            (ZNet.instance.IsServer() || Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin);

        internal static bool Set(Limit limit, float value)
        {
            // Refuses non-editors, missing entries and values that fail the finite check.
            if (!CanEdit || limit.Entry == null || !MotionAuthority.Finite(value)) return false;
            value = Mathf.Clamp(value, limit.Min, limit.Max);
            // With Min 1, Max 50 and Whole set, 60.7 clamps to 50 and 12.6 becomes 13.
            if (limit.Whole) value = Mathf.Round(value);
            limit.Entry.Value = value;
            return true;
        }

        internal static int Int(Limit limit) => Mathf.RoundToInt(limit.Value);
    }
}
