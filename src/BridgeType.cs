/*
 * Enumerates six bridge mechanisms as named values numbered in declaration order.
 */
using BepInEx.Configuration;

namespace DynamicBridges
{
    internal enum BridgeType
    {
        DrawSingle,
        DrawDouble,
        VerticalLift,
        Retractable,
        Rolling,
        FoldUp,
    }
}
