/*
 * Tests how a moving bridge swaps its pieces' colliders for boxes per link. The constructor places
 * a frame and one wood floor 3 m along the deck and keeps the floor's collider, and Boxes reads
 * the colliders under link 0's DB_Collision child. Trip sends "open" and checks that a move has
 * started. Settings change through the "config" command, which carries the config as last read and
 * then the requested one.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DynamicBridges.Tests;

// Simplified collision while a bridge moves: the pieces' solids give way to per-link boxes.
public class CollisionTests : BridgeWorld
{
    private readonly BridgeFrame bridge;
    private readonly Collider floorSolid;

    public CollisionTests()
    {
        bridge = PlaceFrame(Site);
        floorSolid = PlaceOn(bridge, new Vector3(0f, 0f, 3f)).GetComponentInChildren<Collider>();
    }

    private Collider[] Boxes => bridge.Segment(0).Find("DB_Collision").GetComponentsInChildren<Collider>();

    private void Trip()
    {
        Command(bridge, "open");
        Assert.True(bridge.Moving);
    }

    [Fact]
    public void ManualBoxesStandInForThePiecesDuringATripOnly()
    {
        BridgeConfig manual = bridge.Config;
        manual.CollisionAuto = false;
        manual.WallRight = true;
        // expected is the config before the edit and text is the clamped request, so the owner can
        // tell whether the page was out of date.
        string expected = bridge.Config.Serialize(), text = manual.Clamped().Serialize();
        Command(bridge, "config", p => { p.Write(expected); p.Write(text); });
        Trip();
        Assert.False(floorSolid.enabled);
        // One of the two boxes is the wall, picked out as the one whose local x scale is below 1.
        Assert.Equal(2, Boxes.Length);
        Assert.All(Boxes, b => Assert.True(b.enabled));
        // The right wall stands inside the deck's right edge (x = 2), as thick as set.
        Bounds wall = Boxes.Single(b => b.transform.localScale.x < 1f).bounds;
        // The deck edge is at x = 2 and the wall is 0.3 m thick, so its inner face lies at x =
        // 1.7, compared to three decimals.
        Assert.Equal(2f - 0.3f, wall.min.x, 3);

        // Once the trip ends, the floor is solid again and every box is disabled.
        Run(BridgeGeometry.Duration(bridge.Config) + 0.1f);
        Assert.True(floorSolid.enabled);
        Assert.All(Boxes, b => Assert.False(b.enabled));
    }

    [Fact]
    public void AutoUsesTheMeasurementTakenOnFinishingAndWithoutOneKeepsFullCollision()
    {
        // With auto collision and no measurement yet, the floor keeps its own collider and no
        // boxes exist.
        Trip();
        Assert.True(floorSolid.enabled);
        Assert.Empty(Boxes);
        Command(bridge, "close");
        Run(5f);

        // Finishing build mode takes the measurement, so the next trip uses a single box centred
        // within 1 mm of the floor's collider.
        Command(bridge, "build", p => p.Write(false));
        Trip();
        Assert.False(floorSolid.enabled);
        Bounds measured = Assert.Single(Boxes).bounds;
        Assert.True(Vector3.Distance(floorSolid.bounds.center, measured.center) < 1e-3f);
    }

    [Fact]
    public void WithTheServerSwitchOffEveryPieceStaysSolid()
    {
        // SetGhost returns true when the switch is applied. After that, manual collision does not
        // disable the floor and no box is enabled.
        Assert.True(BridgeLimits.SetGhost(false));
        BridgeConfig manual = bridge.Config;
        manual.CollisionAuto = false;
        string expected = bridge.Config.Serialize(), text = manual.Clamped().Serialize();
        Command(bridge, "config", p => { p.Write(expected); p.Write(text); });
        Trip();
        Assert.True(floorSolid.enabled);
        Assert.All(Boxes, b => Assert.False(b.enabled));
    }
}
