/*
 * Places a fresh bridge frame at Site for each test and checks which placements against it are
 * refused, with what message, and where accepted pieces end up. Refused waits one second, expects
 * PlaceOn to return null, then looks for the reason in LastMessage. The tests change the frame's
 * state through Command ("open", "close", "config", "moveto") and through direct ZDO writes, and
 * let time pass with Run or Host.Step before asserting.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace DynamicBridges.Tests;

// What BridgeRules decides while the player builds against a bridge, and what becomes of the pieces.
public class PlacementTests : BridgeWorld
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own frame.
    /// </summary>
    private readonly BridgeFrame bridge;

    public PlacementTests() => bridge = PlaceFrame(Site);

    // The refusal shows at most once a second, so each try waits for the last one's message to lapse.
    private void Refused(Vector3 onDeck, string message, string prefab = "wood_floor")
    {
        Run(1f);
        Assert.Null(PlaceOn(bridge, onDeck, prefab));
        Assert.Contains(message, LastMessage);
    }

    [Fact]
    public void EachRefusalShowsItsReason()
    {
        // The x offset of 2.5 places the piece to the side of the deck.
        Refused(new Vector3(2.5f, 0f, 3f), "must stay within 1 m of its deck");
        Refused(new Vector3(0f, 0f, 3f), "can't be built on a bridge", "portal_wood");
        // A second frame is refused when placed inside the first.
        Refused(new Vector3(0f, 0f, 3f), "Bridge frames can't be built inside another bridge", "DB_BridgeFrame");
        Command(bridge, "open");
        // The check comes right after "open", while the bridge is still moving.
        Refused(new Vector3(0f, 0f, 3f), "Wait for the bridge to stop.");
        Command(bridge, "close");
        // Five seconds let the close finish, so the lock check that follows is not answered with
        // the motion message.
        Run(5f);
        // Creator 999 makes someone other than the local player the builder, so the lock applies.
        bridge.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 999L);
        bridge.GetComponent<ZNetView>().GetZDO().Set("dpb_locked", true);
        Refused(new Vector3(0f, 0f, 3f), "This bridge is locked by its builder.");
        bridge.BeginDismantling();
        // The lock is still set here, yet the dismantling message wins, so dismantling is checked
        // before the lock.
        Refused(new Vector3(0f, 0f, 3f), "This bridge is being dismantled.");
    }

    [Fact]
    public void APieceOverAHiddenLinkIsRefusedAndTheLimitCountsPieces()
    {
        BridgeConfig links = bridge.Config.WithType(BridgeType.DrawDouble).Clamped();
        string expected = bridge.Config.Serialize();
        // The command carries the serialized config it expects to replace, followed by the new
        // one.
        Command(bridge, "config", p => { p.Write(expected); p.Write(links.Serialize()); });
        PlaceOn(bridge, new Vector3(0f, 0f, 4.5f));
        bridge.SetLinkHidden(0, true);
        Host.Step();
        // Hiding link index 0 refuses a piece at z 2.5, and the message numbers that link from one
        // ("Link 1").
        Refused(new Vector3(0f, 0f, 2.5f), "Link 1 is hidden");
        // Showing the links again keeps the limit check below from being blocked by the hidden
        // link.
        bridge.ShowAllLinks();
        Host.Step();

        DynamicBridges.PlatformLimits.Set(BridgeLimits.MaxPieces, 10f);
        // The piece at z 4.5 already counts as one, so these nine, stacked 0.2 to 1.8 high, bring
        // the total to 10 and the next one at 2.0 is refused.
        for (int i = 1; i < 10; i++) Assert.NotNull(PlaceOn(bridge, new Vector3(0f, 0.2f * i, 4.5f)));
        Refused(new Vector3(0f, 2f, 4.5f), "already has the maximum of 10 pieces");
    }

    [Fact]
    public void APieceBuiltOnAPosedLinkStaysWithThatLink()
    {
        // Moving to 0.5 leaves the bridge in a pose partway along its travel, and Run(5) gives it
        // time to get there.
        Command(bridge, "moveto", p => p.Write(0.5f));
        Run(5f);
        Assert.True(bridge.Posed);
        // This is the point 5 m along segment 0 as it sits in that pose.
        Vector3 onLink = bridge.Segment(0).TransformPoint(new Vector3(0f, 0f, 5f));
        GameObject floor = Host.Place("wood_floor", onLink, bridge.Segment(0).rotation);
        Host.Step();
        Assert.True(floor.GetComponent<BridgeAttachment>().PinnedLink);
        Command(bridge, "moveto", p => p.Write(0f));
        Run(5f);
        // Back at 0, the floor sits within 1 mm of deck z 5, so it moved with its link.
        Assert.True(Vector3.Distance(bridge.Deck.TransformPoint(new Vector3(0f, 0f, 5f)), floor.transform.position) < 1e-3f);
    }

    [Fact]
    public void PiecesLinkAgainWhenTheyLoadAndTheBridgeStaysWhole()
    {
        // Raising the cap keeps Clamped from cutting the 150 m length down.
        PlatformLimits.Set(BridgeLimits.MaxLength, 200f);
        BridgeConfig longer = bridge.Config;
        longer.Length = 150f;
        string expected = bridge.Config.Serialize(), text = longer.Clamped().Serialize();
        Command(bridge, "config", p => { p.Write(expected); p.Write(text); });
        GameObject near = PlaceOn(bridge, new Vector3(0f, 0f, 3f));
        GameObject far = PlaceOn(bridge, new Vector3(0f, 0f, 140f));
        ZDO farZdo = far.GetComponent<ZNetView>().GetZDO();

        // Only the near end is in range, yet the far piece and the frame stay loaded.
        player.transform.position = Site + new Vector3(0f, 0f, -80f);
        Host.Step(3);
        Assert.True(far && bridge);

        // Out of range of all of it: everything unloads; back again, the pieces link to the new frame.
        player.transform.position = Site + new Vector3(0f, 0f, -500f);
        Host.Step(3);
        // Destroyed Unity objects test false, so this checks that all three unloaded.
        Assert.False(far || near || bridge);
        player.transform.position = Site + new Vector3(0f, 0f, -3f);
        Host.Step(40);
        // The original GameObject is gone, so the reloaded piece is found through its saved ZDO.
        GameObject reloaded = ZNetScene.instance.FindInstance(farZdo).gameObject;
        BridgeAttachment attachment = reloaded.GetComponent<BridgeAttachment>();
        // Two members are the near and far floors, both linked to the frame as it loads again.
        Assert.True(attachment && attachment.Bridge && attachment.Bridge.Members.Count == 2);
        Assert.Contains("Bridge Editor", attachment.GetHoverText());
    }
}
