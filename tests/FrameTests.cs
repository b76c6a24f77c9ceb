/*
 * Tests plugin loading and a freshly placed frame. Loading must bind the config entries, patch
 * Piece.SetCreator under the plugin's GUID, add the shared components and put both pieces in the
 * hammer table. A placed frame starts in build mode with default name and config, the placing
 * player as creator, snap points and colliders of its own. A floor placed on its deck joins it as
 * a member.
 */
using System;
using System.Linq;
using BepInEx;
using DynamicMotionShared;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using Xunit;

namespace DynamicBridges.Tests;

public class FrameTests : BridgeWorld
{
    [Fact]
    public void LoadingBindsConfigPatchesAndRegistersBothPieces()
    {
        BridgesPlugin plugin = UnityEngine.Object.FindObjectOfType<BridgesPlugin>();
        Assert.Contains(plugin.Config.Entries, e => e.Definition.Key == "Editor Key");
        Assert.Contains(plugin.Config.Entries, e => e.Definition.Key == "Max Bridge Length");
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Piece), "SetCreator")).Owners, o => o == BridgesPlugin.PluginGuid);
        Assert.True(plugin.GetComponent<MotionAuthority>() && BridgeEditor.Instance && BridgeRegistry.Instance);
        var hammer = PieceManager.Instance.GetPieceTable(PieceTables.Hammer).m_pieces.Select(p => p.name).ToList();
        Assert.Contains("DB_BridgeFrame", hammer);
        Assert.Contains("DB_BridgeButton", hammer);
    }

    [Fact]
    public void PlacedFrameBecomesABridgeInBuildModeWithABlueprint()
    {
        BridgeFrame bridge = PlaceFrame(Site);
        // The key parses as a GUID in "N" format, which is 32 hex digits without hyphens.
        Assert.True(Guid.TryParseExact(bridge.Key, "N", out _));
        Assert.Equal("Bridge", bridge.BridgeName);
        Assert.Equal(BridgeConfig.Default.Serialize(), bridge.Config.Serialize());
        Assert.True(bridge.BuildMode);
        Assert.Equal(player.GetPlayerID(), bridge.Creator);
        Assert.True(bridge.SnapCount > 0);
        // At least one of the frame's colliders is claimed as its own by OwnsCollider.
        Assert.Contains(bridge.GetComponentsInChildren<Collider>(), bridge.OwnsCollider);

        GameObject floor = PlaceOn(bridge, new Vector3(0f, 0f, 3f));
        BridgeAttachment attached = floor.GetComponent<BridgeAttachment>();
        // The floor's BridgeAttachment points back at this frame, and the frame lists it among its
        // members.
        Assert.Same(bridge, attached.Bridge);
        Assert.Contains(attached, bridge.Members);
        Assert.Contains("[<color=yellow><b>P</b></color>] Bridge Editor", attached.GetHoverText());
    }
}
