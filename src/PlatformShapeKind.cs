/*
 * Lists three platform outlines as enum values: Square, Rectangle, Octagon.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace DynamicBridges
{
    internal enum PlatformShapeKind
    {
        Square,
        Rectangle,
        Octagon,
    }
}
