/*
 * Value type holding snap grid settings. Clamped returns a normalized copy, and Signature yields a
 * string that changes whenever any setting differs at two-decimal precision.
 */
using UnityEngine;

namespace DynamicBridges
{
    // Build snap grid settings: spacing, offsets, grid angle and which points are included.
    internal struct PlatformGrid
    {
        internal float Spacing;
        internal float OffsetX;
        internal float OffsetZ;
        // Step 0 is 0 degrees, 1 is 22.5 degrees and 2 is the 45 degree diagonal.
        internal int RotationStep;
        internal bool Inner;
        internal bool Edges;
        internal const int MaxSnapPoints = 400;
        internal static readonly string[] RotationNames = { "0°", "22.5°", "45°" };
        /// <summary>
        /// Out-of-range steps are clamped first, so step 5 gives 45 degrees.
        /// </summary>
        internal float Angle => Mathf.Clamp(RotationStep, 0, RotationNames.Length - 1) * 22.5f;

        /// <summary>
        /// Spacing 1, zero offsets, step 0, with inner and edge points on.
        /// </summary>
        internal static PlatformGrid Default => new PlatformGrid { Spacing = 1f, Inner = true, Edges = true };

        internal PlatformGrid Clamped()
        {
            PlatformGrid result = this;
            // Spacing snaps to quarter metres within 0.25 to 2, so 0.6 becomes 0.5 and 3 becomes
            // 2.
            result.Spacing = Mathf.Clamp(Mathf.Round(result.Spacing * 4f) / 4f, 0.25f, 2f);
            // Offsets are clamped after spacing, to half the new spacing; at 0.5 spacing an offset
            // of 0.4 becomes 0.25.
            result.OffsetX = Mathf.Clamp(result.OffsetX, -result.Spacing * 0.5f, result.Spacing * 0.5f);
            result.OffsetZ = Mathf.Clamp(result.OffsetZ, -result.Spacing * 0.5f, result.Spacing * 0.5f);
            result.RotationStep = Mathf.Clamp(result.RotationStep, 0, RotationNames.Length - 1);
            return result;
        }

        internal string Signature => Spacing.ToString("0.00") + "|" + OffsetX.ToString("0.00") + "|" +
                                     OffsetZ.ToString("0.00") + "|" + RotationStep + "|" + Inner + "|" + Edges;
    }
}
