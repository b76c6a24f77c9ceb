/*
 * Tests bridge motion against BridgeGeometry. Configure sends a config change and asserts the
 * bridge saved exactly the clamped request. AssertAt recomputes every link's pose for a given
 * progress and compares it with the links and one piece in the scene. The theory runs all six
 * bridge types open and closed. The facts cover a level telescope, toggling mid-move, auto close,
 * carrying a player and the reduced update rate far from the player.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace DynamicBridges.Tests;

public class MotionTests : BridgeWorld
{
    private static void Configure(BridgeFrame bridge, BridgeConfig next)
    {
        string expected = bridge.Config.Serialize(), text = next.Clamped().Serialize();
        Command(bridge, "config", p => { p.Write(expected); p.Write(text); });
        Assert.Equal(text, bridge.Config.Serialize());
    }

    private static void AssertAt(BridgeFrame bridge, float progress, GameObject piece, Vector3 placedOnDeck)
    {
        // Poses are in deck space, so TransformPoint and Deck.rotation map them into the world.
        // Links must match within 1 mm and 0.01°.
        SegmentPose[] poses = new SegmentPose[bridge.SegmentCount];
        BridgeGeometry.FillPoses(bridge.Config, progress, poses);
        for (int i = 0; i < poses.Length; i++)
        {
            Assert.True(Vector3.Distance(bridge.Deck.TransformPoint(poses[i].Position), bridge.Segment(i).position) < 1e-3f);
            Assert.True(Quaternion.Angle(bridge.Deck.rotation * poses[i].Rotation, bridge.Segment(i).rotation) < 0.01f);
        }
        // The piece follows only the link it is attached to, so its expected position is that
        // link's pose applied to where it was placed on the deck.
        int link = piece.GetComponent<BridgeAttachment>().SegmentIndex;
        Vector3 expected = bridge.Deck.TransformPoint(poses[link].Apply(placedOnDeck));
        Assert.True(Vector3.Distance(expected, piece.transform.position) < 1e-3f);
    }

    [Theory]
    [InlineData(0)] // DrawSingle
    [InlineData(1)] // DrawDouble
    [InlineData(2)] // VerticalLift
    [InlineData(3)] // Retractable
    [InlineData(4)] // Rolling
    [InlineData(5)] // FoldUp
    public void EachTypeOpensAndClosesItsLinksAndPieces(int type)
    {
        BridgeFrame bridge = PlaceFrame(Site);
        Configure(bridge, bridge.Config.WithType((BridgeType)type));
        Vector3 spot = new(0f, 0f, 7f);
        GameObject floor = PlaceOn(bridge, spot);

        Command(bridge, "open");
        Assert.True(bridge.Moving);
        Assert.StartsWith("Opening", bridge.StateText);
        // One tenth of a second past the computed duration is enough for the move to finish.
        Run(BridgeGeometry.Duration(bridge.Config) + 0.1f);
        Assert.Equal("Open", bridge.StateText);
        AssertAt(bridge, 1f, floor, spot);
        // The owner saved where the piece came to rest.
        Assert.Equal(floor.transform.position, floor.GetComponent<ZNetView>().GetZDO().GetPosition());

        Command(bridge, "close");
        Run(BridgeGeometry.Duration(bridge.Config) + 0.1f);
        Assert.True(bridge.Closed);
        AssertAt(bridge, 0f, floor, spot);
    }

    [Fact]
    public void AClosedTelescopeStaysLevelWhenItsDropIsNegative()
    {
        // RetractMode is set before WithType and Drop after it. At progress 0, FillPoses must
        // agree with Pose for each link.
        BridgeConfig telescope = BridgeConfig.Default;
        telescope.RetractMode = 1;
        telescope = telescope.WithType(BridgeType.Retractable);
        telescope.Drop = -1f;
        SegmentPose[] poses = new SegmentPose[telescope.SegmentCount];
        BridgeGeometry.FillPoses(telescope, 0f, poses);
        for (int i = 0; i < poses.Length; i++) Assert.Equal(BridgeGeometry.Pose(telescope, i, 0f).Position, poses[i].Position);
    }

    [Fact]
    public void ToggleReversesAMoveUnderWay()
    {
        BridgeFrame bridge = PlaceFrame(Site);
        Command(bridge, "toggle");
        // Running 40% of the trip and then toggling turns the target back to 0 while the bridge
        // keeps moving from no further than it had reached.
        Run(BridgeGeometry.Duration(bridge.Config) * 0.4f);
        float reached = bridge.Progress;
        Command(bridge, "toggle");
        Assert.Equal(0f, bridge.Target);
        Assert.True(bridge.Progress <= reached && bridge.Moving);
        Assert.StartsWith("Closing", bridge.StateText);
    }

    [Fact]
    public void AutoCloseStartsClosingAfterItsDelayButNotFromABuildPose()
    {
        BridgeFrame bridge = PlaceFrame(Site);
        BridgeConfig c = bridge.Config;
        c.AutoClose = 2f;
        Configure(bridge, c);
        // moveto holds the bridge at a build pose, so the 2 s auto close does not fire even after
        // the trip plus 3 s.
        Command(bridge, "moveto", p => p.Write(1f));
        Run(BridgeGeometry.Duration(bridge.Config) + 3f);
        Assert.Equal(1f, bridge.Target);
        Assert.True(bridge.Posed);

        Command(bridge, "open");
        // After "open", Target is still 1 at 1 s and drops to 0 by 2.5 s, past the 2 s delay.
        Run(1f);
        Assert.Equal(1f, bridge.Target);
        Run(1.5f);
        Assert.Equal(0f, bridge.Target);
    }

    [Fact]
    public void ACharacterStandingOnARisingLinkIsCarried()
    {
        BridgeFrame bridge = PlaceFrame(Site);
        BridgeConfig lift = bridge.Config.WithType(BridgeType.VerticalLift);
        Configure(bridge, lift);
        // The player stands 4 m along the lift's deck and ends up raised by the clamped
        // LiftHeight.
        player.transform.position = bridge.Deck.TransformPoint(new Vector3(0f, 0f, 4f));
        Host.Step();
        Command(bridge, "open");
        Run(BridgeGeometry.Duration(bridge.Config) + 0.2f);
        Assert.Equal(Site.y + lift.Clamped().LiftHeight, player.transform.position.y, 3);
    }

    [Fact]
    public void BeyondTheFullRateDistanceAMovingBridgeIsPosedFourTimesASecond()
    {
        // An active range of 400 m keeps the bridge live with the player 200 m away.
        ZNetScene.ActiveRange = 400f;
        BridgeFrame bridge = PlaceFrame(Site);
        player.transform.position = Site + new Vector3(0f, 0f, -200f);
        Command(bridge, "open");
        Quaternion posed = bridge.Segment(0).rotation;
        // Four times a second is every 0.25 s, or 12.5 steps. After 5 steps the link has not been
        // posed again, and after 15 more it has.
        Host.Step(5);
        Assert.Equal(posed, bridge.Segment(0).rotation);
        Host.Step(10);
        Assert.NotEqual(posed, bridge.Segment(0).rotation);
    }
}
