using System;
using System.Globalization;
using UnityEngine;

namespace DynamicMotionShared
{
    /// <summary>
    /// One box of a surface profile in the assembly's own space: centre, size along its yawed axes,
    /// yaw in degrees, and kind (0 floor, 1 upright). Public fields so JsonUtility saves them.
    /// </summary>
    [Serializable]
    internal sealed class SurfaceBox
    {
        private const float Tolerance = 0.001f;

        public Vector3 Center;
        public Vector3 Size;
        public float Yaw;
        public int Kind;

        internal bool Valid => MotionAuthority.Finite(Center) && MotionAuthority.Finite(Size) && MotionAuthority.Finite(Yaw) &&
                               Size.x > 0f && Size.y > 0f && Size.z > 0f && (Kind == 0 || Kind == 1);

        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        internal string Signature => Kind + ":" + F(Center.x) + "," + F(Center.y) + "," + F(Center.z) + ":" +
                                     F(Size.x) + "," + F(Size.y) + "," + F(Size.z) + ":" + F(Yaw);

        private Vector3 Local(Vector3 point) => Quaternion.Inverse(Quaternion.Euler(0f, Yaw, 0f)) * (point - Center);

        /// <summary>
        /// Whether the other box lies inside this one, whatever its yaw.
        /// </summary>
        internal bool Contains(SurfaceBox other)
        {
            Quaternion turn = Quaternion.Euler(0f, other.Yaw, 0f);
            Vector3 half = Size * 0.5f + Vector3.one * Tolerance;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = other.Center + turn * Vector3.Scale(other.Size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 p = Local(corner);
                if (Mathf.Abs(p.x) > half.x || Mathf.Abs(p.y) > half.y || Mathf.Abs(p.z) > half.z) return false;
            }
            return true;
        }

        /// <summary>
        /// Grows this box to take in the other when the two together are exactly one box: same kind
        /// and yaw, one inside the other, or equal across two axes and touching or overlapping along
        /// the third. Nothing that neither box covered is ever added.
        /// </summary>
        internal bool Merge(SurfaceBox other)
        {
            if (other.Kind != Kind || Mathf.Abs(Mathf.DeltaAngle(other.Yaw, Yaw)) > Tolerance) return false;
            if (Contains(other)) return true;
            if (other.Contains(this))
            {
                Center = other.Center;
                Size = other.Size;
                return true;
            }
            Vector3 offset = Local(other.Center);
            for (int axis = 0; axis < 3; axis++)
            {
                bool aligned = true;
                for (int k = 0; k < 3; k++)
                    if (k != axis && (Mathf.Abs(offset[k]) > Tolerance || Mathf.Abs(Size[k] - other.Size[k]) > Tolerance))
                        aligned = false;
                if (!aligned || Mathf.Abs(offset[axis]) > (Size[axis] + other.Size[axis]) * 0.5f + Tolerance) continue;
                float low = Mathf.Min(-Size[axis] * 0.5f, offset[axis] - other.Size[axis] * 0.5f);
                float high = Mathf.Max(Size[axis] * 0.5f, offset[axis] + other.Size[axis] * 0.5f);
                Vector3 shift = Vector3.zero;
                shift[axis] = (low + high) * 0.5f;
                Vector3 size = Size;
                size[axis] = high - low;
                Center += Quaternion.Euler(0f, Yaw, 0f) * shift;
                Size = size;
                return true;
            }
            return false;
        }
    }
}
