/*
 * Checks the guards a bridge puts on its pieces: removal needs build mode, a still bridge and no
 * lock against the player. It also checks that the frame comes off only once it is empty, that
 * bridge pieces hold nothing else up, that damage lands only in build mode, and that a chest in
 * use survives dismantling. Each test starts from a freshly placed frame.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace DynamicBridges.Tests;

// Removal, support, damage and containers on a bridge (BridgePatches).
public class ProtectionTests : BridgeWorld
{
    private readonly BridgeFrame bridge;

    public ProtectionTests() => bridge = PlaceFrame(Site);

    [Fact]
    public void PiecesComeOffOnlyInBuildModeByAnEditorWhileStill()
    {
        GameObject floor = PlaceOn(bridge, new Vector3(0f, 0f, 3f));
        Command(bridge, "build", p => p.Write(false));
        // With build mode off, removal is refused for that reason first.
        Assert.False(Host.Remove(floor));
        Assert.Equal("Turn on the bridge's build mode to remove its pieces.", LastMessage);

        Command(bridge, "build", p => p.Write(true));
        Command(bridge, "open");
        Assert.False(Host.Remove(floor));
        Assert.Equal("Wait for the bridge to stop.", LastMessage);
        // Letting the opening motion finish means the next refusal comes from the lock alone.
        Run(5f);

        ZDO saved = bridge.GetComponent<ZNetView>().GetZDO();
        saved.Set(ZDOVars.s_creator, 999L);
        saved.Set("dpb_locked", true);
        Assert.False(Host.Remove(floor));
        Assert.Equal("This bridge is locked by its builder.", LastMessage);

        saved.Set("dpb_locked", false);
        // Clearing the lock is enough, even though the creator is still someone else.
        Assert.True(Host.Remove(floor));
        Host.Step();
        Assert.False(floor);
    }

    [Fact]
    public void TheHammerRemovesTheFrameOnlyOnceItIsEmpty()
    {
        GameObject floor = PlaceOn(bridge, new Vector3(0f, 0f, 3f));
        // Refused while the floor is still on the frame.
        Assert.False(Host.Remove(bridge.gameObject));
        Assert.Equal("Remove all bridge pieces before removing its frame.", LastMessage);
        Host.Remove(floor);
        Host.Step();
        // Remove still returns false with the frame empty, yet the frame is gone after one step.
        Assert.False(Host.Remove(bridge.gameObject));
        Host.Step();
        Assert.False(bridge);
    }

    [Fact]
    public void BridgePiecesStandUnaidedButHoldNothingElseUp()
    {
        GameObject floor = PlaceOn(bridge, new Vector3(0f, 0f, 3f));
        Command(bridge, "build", p => p.Write(false));
        // Built against the bridge piece outside build mode: a world piece that only that piece could hold.
        GameObject beside = Host.Place("wood_floor", bridge.Deck.TransformPoint(new Vector3(2f, 0f, 3f)), bridge.Deck.rotation);
        // Outside build mode the new piece is not attached to the bridge.
        Assert.Null(beside.GetComponent<BridgeAttachment>());
        Run(2f);
        Assert.True(floor);
        // After two seconds the bridge piece still stands, while the world piece that only it
        // could hold has fallen.
        Assert.False(beside);
    }

    [Fact]
    public void DamageLandsOnlyInBuildMode()
    {
        GameObject floor = PlaceOn(bridge, new Vector3(0f, 0f, 3f));
        ZDO saved = floor.GetComponent<ZNetView>().GetZDO();
        floor.GetComponent<WearNTear>().Damage(new HitData { m_damage = 30f });
        // 30 damage in build mode brings the health down to 70.
        Assert.Equal(70f, saved.GetFloat(ZDOVars.s_health));
        Command(bridge, "build", p => p.Write(false));
        floor.GetComponent<WearNTear>().Damage(new HitData { m_damage = 30f });
        // With build mode off the same hit changes nothing, so the health stays at 70.
        Assert.Equal(70f, saved.GetFloat(ZDOVars.s_health));
    }

    [Fact]
    public void AChestOnADismantlingBridgeStaysShutAndAnOpenOneKeepsItsPiece()
    {
        GameObject chest = PlaceOn(bridge, new Vector3(0f, 0f, 3f), "piece_chest_wood");
        // Using the chest opens it, so it counts as in use.
        Host.Use(chest);
        bridge.BeginDismantling();
        chest.GetComponent<WearNTear>().Remove();
        Host.Step();
        // An open chest keeps its piece even while the bridge is dismantling.
        Assert.True(chest);

        chest.GetComponent<Container>().SetInUse(false);
        // Once closed, it cannot be opened again on a dismantling bridge, and its removal then
        // goes through.
        Assert.False(Host.Use(chest));
        Assert.Equal("This bridge is being dismantled.", LastMessage);
        chest.GetComponent<WearNTear>().Remove();
        Host.Step();
        Assert.False(chest);
    }
}
