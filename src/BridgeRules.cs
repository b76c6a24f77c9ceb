/*
 * Decides where a piece being placed belongs: in the world, attached to a bridge, or refused with
 * a message. Evaluate walks the loaded bridges and skips invalid ones and the placed object
 * itself. It stops at the first bridge the piece touches if the piece is a bridge frame, or if
 * that bridge is being edited or dismantled. Excluded lists the object kinds that may never ride a
 * bridge and gives the display name used in the refusal. A piece that touches only bridges that
 * are neither being edited nor dismantled falls through to world placement.
 */
using DynamicMotionShared;
using UnityEngine;

namespace DynamicBridges
{
    internal static class BridgeRules
    {
        /// <summary>
        /// Reports the localized piece name when a Piece exists, else the object name. Returns true
        /// for portals, beds, crafting stations, ships, bridge frames and components whose class
        /// name matches one of the three lift names.
        /// </summary>
        internal static bool Excluded(GameObject go, out string name)
        {
            Piece piece = go.GetComponent<Piece>();
            name = piece ? Core.Localize(piece.m_name) : go.name;
            return go.GetComponent<TeleportWorld>() ||
                go.GetComponent<Bed>() ||
                go.GetComponent<CraftingStation>() ||
                go.GetComponent<Ship>() ||
                go.GetComponent<BridgeFrame>() ||
                Core.HasComponentNamed(go, "LiftPlatform") ||
                Core.HasComponentNamed(go, "LiftCallButton") ||
                Core.HasComponentNamed(go, "LiftControls");
        }

        /// <summary>
        /// Overload for callers that do not need the segment.
        /// </summary>
        internal static PlacementVerdict Evaluate(GameObject placing, out BridgeFrame bridge, out string reason)
        {
            return Evaluate(placing, out bridge, out reason, out _);
        }

        internal static PlacementVerdict Evaluate(GameObject placing, out BridgeFrame bridge, out string reason,
            out int segment)
        {
            // The outputs are reset first, so an early return leaves no bridge, an empty reason
            // and segment -1.
            bridge = null;
            reason = "";
            segment = -1;
            // Null objects and bridge buttons go to the world without any bridge check.
            if (!placing || placing.GetComponent<BridgeButton>())
                return PlacementVerdict.World;
            bool bridgeFrame = placing.GetComponent<BridgeFrame>();
            Bounds bounds = Core.RenderBounds(placing);
            foreach (BridgeFrame candidate in BridgeFrame.Loaded)
            {
                if (!candidate || !candidate.Valid || candidate.gameObject == placing)
                    continue;
                BridgeConfig config = candidate.Config;
                bool editing = candidate.BuildMode;
                // A segment is resolved only for a posed bridge in build mode; otherwise -1 means
                // no specific segment.
                int targetSegment = editing && candidate.Posed
                        ? candidate.SegmentFor(bounds.center)
                        : -1;
                if (!Touches(placing, bounds, candidate))
                    continue;
                // A bridge frame touching any valid bridge is refused, whatever mode that bridge
                // is in.
                if (bridgeFrame)
                {
                    bridge = candidate;
                    reason = "Bridge frames can't be built inside another bridge.";
                    return PlacementVerdict.Blocked;
                }

                // The checks below run in a fixed order: dismantling, lock, movement, hidden link,
                // excluded kind, piece count, then build space.
                if (editing || candidate.Dismantling)
                {
                    bridge = candidate;
                    if (candidate.Dismantling)
                    {
                        reason = "This bridge is being dismantled.";
                        return PlacementVerdict.Blocked;
                    }

                    if (!candidate.LocalCanEdit)
                    {
                        reason = "This bridge is locked by its builder.";
                        return PlacementVerdict.Blocked;
                    }

                    if (candidate.Moving)
                    {
                        reason = "Wait for the bridge to stop.";
                        return PlacementVerdict.Blocked;
                    }

                    // Falls back to the link at the piece centre when no build segment was
                    // resolved; the message counts links from one, so segment 2 reads as Link 3.
                    int selectedSegment = targetSegment >= 0 ? targetSegment : candidate.LinkAt(bounds.center);
                    if (candidate.LinkHidden(selectedSegment))
                    {
                        reason = "Link " + (selectedSegment + 1) +
                                 " is hidden. Show it on the SHAPE tab to build on it.";
                        return PlacementVerdict.Blocked;
                    }

                    if (Excluded(placing, out string excludedName))
                    {
                        reason = excludedName + " can't be built on a bridge.";
                        return PlacementVerdict.Blocked;
                    }

                    int maxPieces = BridgeLimits.Int(BridgeLimits.MaxPieces);
                    // The test is >=, so with a limit of 50 a bridge that already holds 50 members
                    // refuses the 51st piece.
                    if (candidate.Members.Count >= maxPieces)
                    {
                        reason = "This bridge already has the maximum of " + maxPieces + " pieces.";
                        return PlacementVerdict.Blocked;
                    }

                    // Uses a 0.25 tolerance and the resolved segment, which is -1 when none was
                    // found.
                    if (!candidate.BoundsInside(bounds, 0.25f, targetSegment))
                    {
                        reason = "Pieces on a bridge must stay within " +
                                 config.SideMargin.ToString("0.#") + " m of its deck, " +
                                 config.AboveHeight.ToString("0.#") + " m above and " +
                                 config.BelowDepth.ToString("0.#") +
                                 " m below. Change the build space on the SHAPE tab.";
                        return PlacementVerdict.Blocked;
                    }

                    // Attach returns the build-mode segment, not the fallback link used for the
                    // hidden check.
                    segment = targetSegment;
                    return PlacementVerdict.Attach;
                }
            }

            // No touched bridge claimed the piece.
            return PlacementVerdict.World;
        }

        private static bool Touches(GameObject placing, Bounds bounds, BridgeFrame bridge)
        {
            // Contact is decided by the shared placement test against the colliders the bridge
            // reports owning.
            return MotionPlacement.Touches(placing, bridge.OwnsCollider);
        }
    }
}
