/*
 * Lists three placement outcomes as enum values: World, Attach, Blocked.
 */
using UnityEngine;

namespace DynamicBridges
{
    internal enum PlacementVerdict
    {
        World,
        Attach,
        Blocked,
    }
}
