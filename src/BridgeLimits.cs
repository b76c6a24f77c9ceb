/*
 * Declares the bridge caps as PlatformLimits.Limit records and binds each one in All to a float
 * config entry under "Bridge Limits", validated to the record's Min..Max range. Bind also adds a
 * bool that controls whether pieces pass through while moving. Code elsewhere reads the caps
 * through each Limit, and Int rounds those flagged as whole numbers. Before Bind runs,
 * GhostWhileMoving falls back to true and SetGhost refuses changes.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace DynamicBridges
{
    internal static class BridgeLimits
    {
        /// <summary>
        /// Shorthand constructor for a Limit record. whole marks counts such as pieces, segments
        /// and buttons, which are meant to be read through Int.
        /// </summary>
        private static PlatformLimits.Limit L(string key, string title, string unit, float min, float max, float def, string help, bool whole = false)
        {
            return new PlatformLimits.Limit { Key = key, Title = title, Unit = unit, Min = min, Max = max, Default = def, Help = help, Whole = whole };
        }

        internal static readonly PlatformLimits.Limit MaxLength = L("Max Bridge Length", "Max bridge length", "m", 4f, 200f, 40f, "Longest deck any bridge frame can use.");

        internal static readonly PlatformLimits.Limit MaxWidth = L("Max Bridge Width", "Max bridge width", "m", 2f, 40f, 12f, "Widest deck any bridge frame can use.");

        internal static readonly PlatformLimits.Limit MaxPieces = L("Max Pieces Per Bridge", "Max pieces per bridge", "", 10f, 3000f, 400f,
            "Pieces that can be attached to one bridge.", true);

        internal static readonly PlatformLimits.Limit MaxSegments = L("Max Bridge Segments", "Max bridge segments", "", 2f, 24f, 8f,
            "Segments for folding and telescoping bridges.", true);

        internal static readonly PlatformLimits.Limit MaxLiftHeight = L("Max Bridge Lift Height", "Max vertical-lift height", "m", 2f, 100f, 20f, "How high a vertical-lift bridge can rise.");

        internal static readonly PlatformLimits.Limit MaxAngularSpeed = L("Max Bridge Turn Speed", "Max turn speed", "°/s", 5f, 720f, 90f, "Fastest rotation for drawbridges and folding bridges.");

        internal static readonly PlatformLimits.Limit MaxLinearSpeed = L("Max Bridge Slide Speed", "Max slide/lift speed", "m/s", 0.5f, 100f, 8f,
            "Fastest speed for vertical-lift and retractable bridges.");

        internal static readonly PlatformLimits.Limit MaxBuildAbove = L("Max Bridge Build Height", "Max build height above deck", "m", 2f, 40f, 12f, "How high pieces can be built above a bridge deck.");

        internal static readonly PlatformLimits.Limit ButtonRange = L("Bridge Button Range", "Bridge button link range", "m", 5f, 300f, 60f, "How far a bridge button can be from its bridge's deck.");

        internal static readonly PlatformLimits.Limit MaxButtons = L("Max Buttons Per Bridge", "Max buttons per bridge", "", 1f, 64f, 16f,
            "Buttons that can link to one bridge (counted across saved world buttons).", true);

        internal static readonly PlatformLimits.Limit FullRateDistance = L("Bridge Full Rate Distance", "Full-rate animation distance", "m", 20f, 1000f, 150f,
            "Beyond this distance a moving bridge animates at 4 updates per second.");

        /// <summary>
        /// Bind gives each limit an entry in this array's order.
        /// </summary>
        internal static readonly PlatformLimits.Limit[] All =
        {
            MaxLength, MaxWidth, MaxPieces, MaxSegments, MaxLiftHeight,
            MaxAngularSpeed, MaxLinearSpeed, MaxBuildAbove, ButtonRange, MaxButtons
        };

        private static ConfigEntry<bool> ghostWhileMoving;

        internal static void Bind(ConfigFile config)
        {
            // Each later entry gets a lower order value. The pass-through toggle is bound last, so
            // it gets the lowest.
            var order = 200;
            foreach (var limit in All)
            {
                // Each entry defaults to the limit's Default, and its help text gains the synced,
                // admin-only note. AcceptableValueRange makes BepInEx hold values inside Min..Max.
                limit.Entry = config.BindConfig("Bridge Limits", limit.Key, limit.Default,
                    limit.Help + " Server synced; host/admin only.", true, order--,
                    new AcceptableValueRange<float>(limit.Min, limit.Max));
            }

            ghostWhileMoving = config.BindConfig("Bridge Limits", "Pieces Pass Through While Moving", true,
                "While a bridge moves, decorative solids are replaced by per-link floor/side-wall boxes; doors, containers and triggers remain active. Missing Auto profiles keep full collision. Test approximation coverage on the COLLISION tab. Turn off to keep every piece solid while moving. Server synced; host/admin only.", true, order--);
        }

        /// <summary>
        /// Reads true until Bind has created the entry.
        /// </summary>
        internal static bool GhostWhileMoving => ghostWhileMoving?.Value ?? true;

        /// <summary>
        /// Returns false and changes nothing when the local player may not edit the limits or Bind
        /// has not run yet. Otherwise it writes the entry and returns true.
        /// </summary>
        internal static bool SetGhost(bool value)
        {
            if (!PlatformLimits.CanEdit || ghostWhileMoving == null) return false;
            ghostWhileMoving.Value = value;
            return true;
        }

        /// <summary>
        /// Mathf.RoundToInt rounds halves to the even number, so 2.5 reads as 2.
        /// </summary>
        internal static int Int(PlatformLimits.Limit limit)
        {
            return Mathf.RoundToInt(limit.Value);
        }
    }
}
