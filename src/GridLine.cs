/*
 * Holds a segment between two 2D points, with a Major flag.
 */
using UnityEngine;

namespace DynamicBridges
{
    internal struct GridLine
    {
        internal Vector2 A;
        internal Vector2 B;
        internal bool Major;
    }
}
