/*
 * Turns a bridge's box colliders into a small, order-independent set of boxes that is serialized
 * with JsonUtility. TryBox maps one collider into lift space and keeps it only if it is a flat
 * floor slab or an upright beam with one exactly vertical axis. Build sorts copies of the accepted
 * boxes by signature and merges them repeatedly until no pair merges. It then enforces the box and
 * text-size caps. Read rejects any text that fails validation or names different geometry, and
 * Covers asks whether any stored box contains a shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicBridges;
using UnityEngine;

namespace DynamicMotionShared
{
    /// Axis-aligned surface summary derived outside the physical bridge. Both clients must build and
    /// compare the exact same deterministic profile before using it for boarding instead of the
    /// authored mesh. It is visual/interactive geometry only and never supports pieces.
    [Serializable]
    internal sealed class SurfaceProfile
    {
        /// <summary>
        /// Caps: at most 512 inputs and 128 merged boxes, and Build and Read both limit the JSON to
        /// 64000 characters.
        /// </summary>
        internal const int MaxInputs = 512;
        internal const int MaxBoxes = 128;

        /// <summary>
        /// Valid accepts only version 2, so JSON carrying any other version is refused by Read.
        /// </summary>
        public int Version = 2;
        public int MemberCount;
        public string Geometry;
        public string InputSignature;
        public SurfaceBox[] Boxes;

        internal bool Valid =>
            Version == 2 && MemberCount >= 0 &&
            !string.IsNullOrEmpty(Geometry) && !string.IsNullOrEmpty(InputSignature) &&
            Boxes != null && Boxes.Length > 0 && Boxes.Length <= MaxBoxes &&
            Boxes.All(b => b != null && b.Valid);

        internal string Serialize() => JsonUtility.ToJson(this);

        internal static SurfaceProfile Read(string text, string geometry)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 64000)
                return null;
            try
            {
                SurfaceProfile profile = JsonUtility.FromJson<SurfaceProfile>(text);
                // Returns null for malformed JSON, an invalid profile, or geometry that is not
                // ordinally equal to the requested string.
                return profile != null && profile.Valid && profile.Geometry == geometry ? profile : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Ordinal sorting makes the result independent of list order: signatures "b" and "a" give
        /// "a|b". Duplicates remain as repeated entries.
        /// </summary>
        internal static string Signature(List<SurfaceBox> inputs) =>
            string.Join("|", inputs.Select(b => b.Signature).OrderBy(s => s, StringComparer.Ordinal));

        internal static SurfaceProfile Build(string geometry, List<SurfaceBox> inputs)
        {
            if (inputs == null || inputs.Count == 0 || inputs.Count > MaxInputs ||
                inputs.Any(b => b == null || !b.Valid)) return null;
            // Sorting first fixes the merge order regardless of input order. Merge is given only
            // these copies, never the caller's boxes.
            List<SurfaceBox> merged = inputs.OrderBy(b => b.Signature, StringComparer.Ordinal)
                .Select(b => new SurfaceBox { Center = b.Center, Size = b.Size, Yaw = b.Yaw, Kind = b.Kind })
                .ToList();
            bool changed;
            do
            {
                changed = false;
                // Candidates are walked downward so that RemoveAt never shifts an index still to
                // be visited. Another pass follows because a primary that grew may now merge with
                // a box it refused before.
                for (int primary = 0; primary < merged.Count; primary++)
                    for (int candidate = merged.Count - 1; candidate > primary; candidate--)
                        if (merged[primary].Merge(merged[candidate]))
                        {
                            merged.RemoveAt(candidate);
                            changed = true;
                        }
            } while (changed);
            if (merged.Count > MaxBoxes) return null;
            SurfaceProfile profile = new SurfaceProfile
            {
                Geometry = geometry,
                InputSignature = Signature(inputs),
                Boxes = merged.ToArray()
            };
            // The serialized size is checked here too, so every profile Build returns will also
            // pass Read's length limit.
            return profile.Valid && profile.Serialize().Length <= 64000 ? profile : null;
        }

        internal bool Covers(SurfaceBox shape) =>
            Boxes != null && Boxes.Any(b => b.Contains(shape));

        internal static bool TryBox(Collider collider, Matrix4x4 colliderToLift, out SurfaceBox result)
        {
            result = null;
            BoxCollider box = collider as BoxCollider;
            if (box == null || box.isTrigger) return false;
            Vector3 worldCenter = colliderToLift.MultiplyPoint3x4(box.center);
            Vector3[] axis = new Vector3[3];
            float[] length = new float[3];
            for (int i = 0; i < 3; i++)
            {
                Vector3 unit = Vector3.zero; unit[i] = 1f;
                // The image of a unit step gives each axis direction; its magnitude is the scale
                // on that axis. For example, a scale of 2 and a size of 0.5 give a length of 1.
                Vector3 direction = colliderToLift.MultiplyPoint3x4(box.center + unit) - worldCenter;
                float magnitude = Mathf.Sqrt(direction.sqrMagnitude);
                if (magnitude < 1e-5f || !MotionAuthority.Finite(direction) || box.size[i] <= 0f) return false;
                axis[i] = direction * (1f / magnitude);
                length[i] = magnitude * box.size[i];
            }
            // Non-orthogonal axes from a sheared matrix are rejected.
            for (int a = 0; a < 3; a++)
                for (int b = a + 1; b < 3; b++)
                    if (Mathf.Abs(Dot(axis[a], axis[b])) > 1e-5f) return false;
            int vertical = -1;
            // Exactly one axis must be close to vertical, and the two remaining axes must be flat.
            for (int i = 0; i < 3; i++) if (Mathf.Abs(axis[i].y) > 0.99999f) vertical = i;
            if (vertical < 0) return false;
            int first = (vertical + 1) % 3, second = (vertical + 2) % 3;
            if (Mathf.Abs(axis[first].y) > 1e-5f || Mathf.Abs(axis[second].y) > 1e-5f) return false;
            // A mechanical walk floor is horizontal, while a bulwark is a vertical beam on the
            // bridge's one lateral axis. Any other solid remains hazardous unknown geometry.
            bool horizontal = length[vertical] <= 0.6f && Mathf.Min(length[first], length[second]) >= 0.6f;
            // For example, a vertical length of 2 with horizontal lengths 0.3 and 4 makes an
            // upright beam. A vertical length of 0.2 with horizontal lengths 3 and 1 makes a
            // floor.
            bool upright = length[vertical] > 0.6f && Mathf.Min(length[first], length[second]) <= 0.65f &&
                Mathf.Max(length[first], length[second]) >= 0.65f;
            if (!horizontal && !upright) return false;

            // An upright box is oriented by its longer horizontal axis, and a floor by the first
            // horizontal axis.
            int principal = horizontal ? first : (length[first] >= length[second] ? first : second);
            // The yaw is the angle for which Euler(0, yaw, 0) turns +x onto the principal axis. A
            // box looks the same after a half turn, so the yaw is folded into [-90, 90): 100
            // becomes -80. Floors are also unchanged by a quarter turn, so they fold into [-45,
            // 45): 60 becomes -30.
            float yaw = (float)(Math.Atan2(-axis[principal].z, axis[principal].x) * 180d / Math.PI);
            while (yaw >= 90f) yaw -= 180f;
            while (yaw < -90f) yaw += 180f;
            if (horizontal)
            {
                if (yaw >= 45f) yaw -= 90f;
                if (yaw < -45f) yaw += 90f;
            }
            Quaternion inverse = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
            Vector3 localAxis0 = inverse * axis[0], localAxis1 = inverse * axis[1], localAxis2 = inverse * axis[2];
            // Each extent sums the absolute projections of the three scaled axes in the yaw frame.
            // A floor folded by 90 degrees therefore has its width and depth swapped.
            Vector3 size = new Vector3(
                Mathf.Abs(localAxis0.x) * length[0] + Mathf.Abs(localAxis1.x) * length[1] + Mathf.Abs(localAxis2.x) * length[2],
                Mathf.Abs(localAxis0.y) * length[0] + Mathf.Abs(localAxis1.y) * length[1] + Mathf.Abs(localAxis2.y) * length[2],
                Mathf.Abs(localAxis0.z) * length[0] + Mathf.Abs(localAxis1.z) * length[1] + Mathf.Abs(localAxis2.z) * length[2]);
            // Kind 0 marks a floor and Kind 1 an upright beam.
            result = new SurfaceBox { Center = worldCenter, Size = size, Yaw = yaw, Kind = horizontal ? 0 : 1 };
            if (!result.Valid) { result = null; return false; }
            return true;
        }

        private static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    }
}
