/*
 * Computes where each bridge segment sits in the frame's local space at a normalised progress u,
 * along with hinge positions and how long a full move takes. SegmentRange and SegmentAt convert
 * between segment indices and deck z. They start at ZStart and add each LinkLength. FromFixedEnd
 * and NearFar use Sign to reorder that so the fixed end comes first. Pose returns one segment's
 * pose by bridge type, and the Rolling and FoldUp types go through ChainPose, which composes each
 * link onto the one before it. FillPoses fills a whole array, doing the chained walk in a single
 * pass when Chain or Telescope is set.
 */
using System;
using UnityEngine;

namespace DynamicBridges
{
    /// <summary>Shared frame-local geometry and posing math for bridges.</summary>
    internal static class BridgeGeometry
    {
        /// <summary>
        /// Deck thickness, used to drop hinge pivots to the underside of a link. Because it is a
        /// static field that is not readonly, changing it changes the poses of every bridge.
        /// </summary>
        internal static float Thickness = 0.25f;

        /// <summary>
        /// z0 is ZStart plus the lengths of all earlier links, and z1 adds the segment's own
        /// length. For example, with ZStart -4 and links of 2, 3 and 3, index 2 gives z0 = -4+2+3 =
        /// 1 and z1 = 4. The index is clamped, so an index past either end yields the first or last
        /// segment.
        /// </summary>
        internal static void SegmentRange(BridgeConfig c, int index, out float z0, out float z1)
        {
            var n = c.SegmentCount;
            index = Mathf.Clamp(index, 0, n - 1);
            z0 = c.ZStart;
            for (var i = 0; i < index; i++) z0 += c.LinkLength(i);
            z1 = z0 + c.LinkLength(index);
        }

        /// <summary>
        /// Inverse of SegmentRange: returns the first segment whose end is at or past z. With
        /// ZStart -4 and links 2, 3, 3, z = -1.5 passes end -2 and stops at end 1, giving 1. The 1
        /// mm tolerance makes a z on a boundary resolve to the lower segment. A z before the deck
        /// gives 0, and a z past it gives n-1.
        /// </summary>
        internal static int SegmentAt(BridgeConfig c, float z)
        {
            var n = c.SegmentCount;
            var start = c.ZStart;
            if (z <= start) return 0;
            for (var i = 0; i < n; i++)
            {
                var end = start + c.LinkLength(i);
                if (z <= end + 0.001f) return i;
                start = end;
            }

            return n - 1;
        }

        // Segment order from the fixed end outward.
        internal static int[] FromFixedEnd(BridgeConfig c)
        {
            var n = c.SegmentCount;
            var order = new int[n];
            // A positive Sign puts the fixed end at ZStart, so the order is ascending. Otherwise
            // it is reversed: with n = 3 that gives [2, 1, 0].
            for (var i = 0; i < n; i++) order[i] = c.Sign > 0f ? i : n - 1 - i;
            return order;
        }

        /// <summary>
        /// near is the segment edge closer to the fixed end, and far is the other edge, so callers
        /// can ignore which way the deck runs.
        /// </summary>
        internal static void NearFar(BridgeConfig c, int index, out float near, out float far)
        {
            SegmentRange(c, index, out var a, out var b);
            if (c.Sign > 0f)
            {
                near = a;
                far = b;
            }
            else
            {
                near = b;
                far = a;
            }
        }

        /// <summary>
        /// Reports whether a segment turns about a hinge and, if so, the hinge's z. In a DrawDouble
        /// bridge only the outermost segments hinge, at their outer edges. In Rolling and FoldUp
        /// bridges every segment hinges at its near edge. VerticalLift has none, and every other
        /// type hinges only the fixed-end segment.
        /// </summary>
        internal static bool HingeLine(BridgeConfig c, int index, out float z)
        {
            SegmentRange(c, index, out var a, out var b);
            z = 0f;
            var n = c.SegmentCount;
            switch (c.Type)
            {
                case BridgeType.DrawDouble:
                    if (index == 0)
                    {
                        z = a;
                        return true;
                    }

                    if (index == n - 1)
                    {
                        z = b;
                        return true;
                    }

                    return false;
                case BridgeType.Rolling:
                case BridgeType.FoldUp:
                    z = c.Sign > 0f ? a : b;
                    return true;
                case BridgeType.VerticalLift:
                    return false;
                default:
                {
                    var fixedIndex = c.Sign > 0f ? 0 : n - 1;
                    if (index != fixedIndex) return false;
                    z = c.Sign > 0f ? a : b;
                    return true;
                }
            }
        }

        /// <summary>
        /// Blends linear progress with smoothstep by the ease weight. For u = 0.25, smoothstep is
        /// 0.0625 × 2.5 = 0.15625, so ease 0.5 gives 0.203125. Clamping u lets callers pass phase
        /// values outside 0..1 and get 0 or 1.
        /// </summary>
        internal static float Ease(float u, float ease)
        {
            u = Mathf.Clamp01(u);
            var smooth = u * u * (3f - 2f * u);
            return Mathf.Lerp(u, smooth, Mathf.Clamp01(ease));
        }

        /// <summary>
        /// Rotates about the local X axis. Flipping the angle by sign makes a positive angle raise
        /// the free end whichever way the deck runs from its hinge.
        /// </summary>
        private static Quaternion Lift(float sign, float degrees)
        {
            return Quaternion.Euler(-sign * degrees, 0f, 0f);
        }

        /// <summary>
        /// Builds a rotation about a pivot. Offsetting by pivot minus rotation × pivot makes the
        /// pivot map back onto itself when the rotation is applied about the frame origin.
        /// </summary>
        private static SegmentPose About(Vector3 pivot, Quaternion rotation)
        {
            return new SegmentPose
            {
                Position = pivot - (rotation * pivot),
                Rotation = rotation
            };
        }

        /// <summary>
        /// output must hold at least SegmentCount entries. Without Chain or Telescope, each segment
        /// is computed on its own through Pose. Otherwise one walk from the fixed end carries
        /// chainZ, the near edge of the current link, and the previous link's pose.
        /// </summary>
        internal static void FillPoses(BridgeConfig c, float u, SegmentPose[] output)
        {
            bool chain = c.Chain || c.Telescope;
            if (!chain)
            {
                for (var i = 0; i < c.SegmentCount; i++) output[i] = Pose(c, i, u);
                return;
            }

            var sign = c.Sign;
            // FoldDown == 1 negates every fold angle, so the links fold below the deck instead of
            // above it.
            var folds = c.FoldDown == 1 ? -1f : 1f;
            var eased = Ease(u, c.Ease);
            var edge = sign > 0f ? c.ZStart : c.ZEnd;
            var chainZ = edge;
            var previousAngle = 0f;
            var previousPose = SegmentPose.Identity;
            var drop = Mathf.Max(0f, c.Drop);
            // When the drop is over 1 cm, the first 30% of u drops the links and the remaining 70%
            // slides them. At u = 0.15, the drop is Ease(0.5) and the slide is clamped to 0. At u
            // = 0.65, the drop is 1 and the slide is Ease(0.5).
            var dropPhase = drop > 0.01f ? 0.3f : 0f;
            var dropProgress = dropPhase > 0f ? Ease(u / dropPhase, c.Ease) : 1f;
            var slideProgress = Ease(dropPhase > 0f ? (u - dropPhase) / (1f - dropPhase) : u, c.Ease);
            for (var step = 0; step < c.SegmentCount; step++)
            {
                var i = sign > 0f ? step : c.SegmentCount - 1 - step;
                if (c.Telescope)
                {
                    // Telescoping: the k-th link from the fixed end sinks k drops, so the links
                    // stack beneath one another. It slides toward the fixed edge by its near
                    // edge's distance from that edge, times RetractPercent. With 4 m links, the
                    // third link slides 8 m at full retraction, and the first link never moves.
                    output[i] = new SegmentPose
                    {
                        Position = new Vector3(0f, -step * drop * dropProgress, -sign * Mathf.Abs(edge - chainZ) * c.RetractPercent * slideProgress),
                        Rotation = Quaternion.identity
                    };
                }
                else
                {
                    // A Rolling link's absolute angle grows by FoldAngle per step, for example 90,
                    // 180 and 270, so the deck curls up. A FoldUp link alternates between plus and
                    // minus FoldAngle, folding the deck into a zig-zag.
                    var span = c.Type == BridgeType.Rolling ? (step + 1) * c.FoldAngle : ((step % 2 == 0 ? 1f : -1f) * c.FoldAngle);
                    var angle = folds * span * eased;
                    var delta = angle - previousAngle; // signed because folds can reverse direction
                    // The first pivot sits at hinge height, moved down by Thickness when folding
                    // downward. Later pivots sit half a FoldGap above the top face for upward
                    // relative folds, or half a gap below the underside for downward ones.
                    var y = step == 0
                        ? (folds > 0f ? 0f : -Thickness) + c.HingeHeight
                        : (delta >= 0f ? c.FoldGap * 0.5f : -Thickness - c.FoldGap * 0.5f);
                    var pivot = new Vector3(0f, y, chainZ);
                    var rotation = Lift(sign, angle);
                    // The pivot is given in the unmoved layout. previousPose.Apply carries it to
                    // where the previous link now is, and the absolute rotation is then applied
                    // about that point. The angle is already cumulative, so rotations are not
                    // multiplied together.
                    output[i] = new SegmentPose { Position = previousPose.Apply(pivot) - (rotation * pivot), Rotation = rotation };
                    previousPose = output[i];
                    previousAngle = angle;
                }

                // Advances chainZ to the next link's near edge, in the direction away from the
                // fixed end.
                chainZ += sign * c.LinkLength(i);
            }
        }

        /// <summary>
        /// The pose of one segment. Every DrawSingle segment turns together about the fixed-end
        /// hinge. VerticalLift raises the whole deck by LiftHeight. Unhandled types keep the
        /// identity pose.
        /// </summary>
        internal static SegmentPose Pose(BridgeConfig c, int index, float u)
        {
            switch (c.Type)
            {
                case BridgeType.DrawSingle:
                {
                    var sign = c.Sign;
                    var z = sign > 0f ? c.ZStart : c.ZEnd;
                    return About(new Vector3(0f, c.HingeHeight, z), Lift(sign, c.OpenAngle * Ease(u, c.Ease)));
                }
                case BridgeType.DrawDouble:
                {
                    // Segments before SplitAfter form the ZStart leaf, and the rest form the ZEnd
                    // leaf, which uses the opposite sign. Capping Stagger at 0.8 keeps the divisor
                    // at 0.2 or more. With stagger 0.2, the first leaf finishes at u = 0.8 and the
                    // second starts at u = 0.2, and Ease clamps the values outside those windows.
                    var stagger = Mathf.Clamp(c.Stagger, 0f, 0.8f);
                    var leaf = index < c.SplitAfter;
                    var local = leaf ? u / (1f - stagger) : (u - stagger) / (1f - stagger);
                    var sign = leaf ? 1f : -1f;
                    var z = leaf ? c.ZStart : c.ZEnd;
                    return About(new Vector3(0f, c.HingeHeight, z), Lift(sign, c.OpenAngle * Ease(local, c.Ease)));
                }
                case BridgeType.VerticalLift:
                    return new SegmentPose { Position = new Vector3(0f, c.LiftHeight * Ease(u, c.Ease), 0f), Rotation = Quaternion.identity };
                case BridgeType.Retractable:
                {
                    var sign = c.Sign;
                    var drop = Mathf.Max(0f, c.Drop);
                    var dropPhase = drop > 0.01f ? 0.3f : 0f;
                    var dropProgress = dropPhase > 0f ? Ease(u / dropPhase, c.Ease) : 1f;
                    var slideProgress = Ease(dropPhase > 0f ? (u - dropPhase) / (1f - dropPhase) : u, c.Ease);
                    float slide;
                    // In mode 1 each segment sinks by its rank from the fixed end times Drop, and
                    // slides by its near edge's distance from the fixed segment's near edge. In
                    // any other mode the whole deck sinks once and slides Length × RetractPercent.
                    if (c.RetractMode == 1)
                    {
                        var order = FromFixedEnd(c);
                        var rank = Array.IndexOf(order, index);
                        NearFar(c, order[0], out var fixedNear, out _);
                        NearFar(c, index, out var near, out _);
                        slide = Mathf.Abs(near - fixedNear) * c.RetractPercent * slideProgress;
                        return new SegmentPose
                        {
                            Position = new Vector3(0f, -rank * drop * dropProgress, -sign * slide),
                            Rotation = Quaternion.identity
                        };
                    }

                    slide = c.Length * c.RetractPercent * slideProgress;
                    return new SegmentPose { Position = new Vector3(0f, -drop * dropProgress, -sign * slide), Rotation = Quaternion.identity };
                }
                case BridgeType.Rolling:
                case BridgeType.FoldUp:
                    return ChainPose(c, index, u);
            }

            return SegmentPose.Identity;
        }

        /// <summary>
        /// Same link math as the chained branch of FillPoses, but it recomputes every link from the
        /// fixed end up to the requested one. A full set of poses built this way therefore costs
        /// quadratic time. Pivot z comes from NearFar.
        /// </summary>
        private static SegmentPose ChainPose(BridgeConfig c, int index, float u)
        {
            var sign = c.Sign;
            var folds = c.FoldDown == 1 ? -1f : 1f;
            var eased = Ease(u, c.Ease);
            var order = FromFixedEnd(c);
            var chain = SegmentPose.Identity;
            var previousAngle = 0f;
            for (var rank = 0; rank < order.Length; rank++)
            {
                var i = order[rank];
                var span = c.Type == BridgeType.Rolling ? (rank + 1) * c.FoldAngle : ((rank % 2 == 0 ? 1f : -1f) * c.FoldAngle);
                var angle = folds * span * eased;
                var deltaAngle = angle - previousAngle; // signed because folds can reverse direction
                NearFar(c, i, out var near, out var far);

                float y;
                if (rank == 0)
                {
                    y = (folds > 0f ? 0f : -Thickness) + c.HingeHeight;
                }
                else
                {
                    y = deltaAngle >= 0f ? c.FoldGap * 0.5f : -Thickness - c.FoldGap * 0.5f;
                }

                var pivot = new Vector3(0f, y, near);
                var pivotWorld = chain.Apply(pivot);
                var rotation = Lift(sign, angle);
                var pose = new SegmentPose { Position = pivotWorld - (rotation * pivot), Rotation = rotation };
                if (i == index) return pose;
                chain = pose;
                previousAngle = angle;
            }

            return SegmentPose.Identity;
        }

        // Seconds a full move takes, with speeds capped by the server limits.
        internal static float Duration(BridgeConfig c)
        {
            var angularSpeed = Mathf.Max(0.5f, Mathf.Min(c.AngularSpeed, BridgeLimits.MaxAngularSpeed.Value));
            var linearSpeed = Mathf.Max(0.05f, Mathf.Min(c.LinearSpeed, BridgeLimits.MaxLinearSpeed.Value));
            float seconds;
            switch (c.Type)
            {
                case BridgeType.DrawSingle:
                    seconds = c.OpenAngle / angularSpeed;
                    break;
                case BridgeType.DrawDouble:
                    seconds = c.OpenAngle / angularSpeed / (1f - Mathf.Clamp(c.Stagger, 0f, 0.8f));
                    break;
                case BridgeType.Rolling:
                    seconds = c.SegmentCount * c.FoldAngle / angularSpeed;
                    break;
                case BridgeType.FoldUp:
                    seconds = (2f * c.FoldAngle) / angularSpeed;
                    break;
                case BridgeType.VerticalLift:
                    seconds = c.LiftHeight / linearSpeed;
                    break;
                case BridgeType.Retractable:
                    var slideLength = c.Length * c.RetractPercent;
                    var dropDistance = c.RetractMode == 1 ? (c.SegmentCount - 1) * c.Drop : c.Drop;
                    // The drop gets 30% of the move and the slide 70%, so the move is sized to
                    // whichever needs longer. For a 1 m drop and a 10 m slide at 8 m/s, that is
                    // max(3.33, 14.29) / 8 ≈ 1.79 s.
                    seconds = c.Drop > 0.01f ? Mathf.Max(dropDistance / 0.3f, slideLength / 0.7f) / linearSpeed : slideLength / linearSpeed;
                    break;
                default:
                    seconds = 2f;
                    break;
            }

            // Smoothstep's peak rate is 1.5 times the linear rate, so full ease stretches the time
            // by up to 1.5 times to keep peak speed within the cap. For example, 90° at 90°/s with
            // ease 0.5 gives 1.25 s. No move is shorter than 0.5 s.
            return Mathf.Max(0.5f, seconds * Mathf.Lerp(1f, 1.5f, Mathf.Clamp01(c.Ease)));
        }
    }
}
