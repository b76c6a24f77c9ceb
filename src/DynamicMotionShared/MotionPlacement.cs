using System;
using UnityEngine;

namespace DynamicMotionShared
{
    internal static class MotionPlacement
    {
        /// <summary>
        /// Whether a collider of the piece being placed touches a collider that owns accepts. The
        /// placement ghost's colliders count even while the game keeps them switched off.
        /// </summary>
        internal static bool Touches(GameObject placing, Func<Collider, bool> owns)
        {
            foreach (Collider own in placing.GetComponentsInChildren<Collider>(true))
            {
                if (!own || own.isTrigger) continue;
                Bounds bounds = own.bounds;
                // A small margin lets faces that meet count as touching despite rounding.
                foreach (Collider other in Physics.OverlapBox(bounds.center, bounds.extents + Vector3.one * 0.02f, Quaternion.identity))
                    if (other && !other.transform.IsChildOf(placing.transform) && owns(other)) return true;
            }
            return false;
        }
    }
}
