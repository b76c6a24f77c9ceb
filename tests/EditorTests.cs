/*
 * Drives the Bridge Editor panel as the player would. OpenEditor hovers a target and presses P,
 * Click finds an enabled button by its label, and SliderFor finds a slider by the label that
 * shares its parent. Each test opens on a frame at Site and moves between pages by clicking the
 * tab labels. Results are checked on the bridge, its config and the panel's texts.
 */
using System.Linq;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DynamicBridges.Tests;

// The Bridge Editor window, page by page, driven as the player drives it.
public class EditorTests : BridgeWorld
{
    private readonly BridgeFrame bridge;

    public EditorTests() => bridge = PlaceFrame(Site);

    /// <summary>
    /// The first Text matching the label wins, so a label must be unique on the panel and sit
    /// beside its slider.
    /// </summary>
    private static Slider SliderFor(string label) =>
        Panel.GetComponentsInChildren<Text>().First(t => t.text == label).transform.parent.GetComponentInChildren<Slider>();

    private void OpenOn(string tab)
    {
        OpenEditor(bridge.gameObject);
        Click(tab);
    }

    [Fact]
    public void TheEditorKeyOpensItOnAFrameOrPieceAndEscapeTheKeyOrTheCrossCloseIt()
    {
        GameObject floor = PlaceOn(bridge, new Vector3(0f, 0f, 3f));
        // Opening on the frame's own child object also works, and while the editor is open, game
        // input is blocked and the cursor is shown.
        OpenEditor(bridge.transform.Find("DB_Visual/new").gameObject);
        Assert.True(BridgeEditor.IsOpen && GUIManager.InputBlocked && Cursor.visible);
        // There are seven tabs, and since Click requires an enabled button, each of them can be
        // clicked.
        Assert.Equal(7, Panel.transform.Find("DynamicBridgesTabs").childCount);
        foreach (string tab in new[] { "SHAPE", "MOTION", "COLLISION", "BRIDGES", "SETTINGS", "HELP", "BRIDGE" }) Click(tab);
        Host.Press(KeyCode.Escape);
        Assert.False(BridgeEditor.IsOpen || GUIManager.InputBlocked || Cursor.visible);

        OpenEditor(floor);
        Assert.True(BridgeEditor.IsOpen);
        // P on an open editor closes it again.
        Host.Press(KeyCode.P);
        Assert.False(BridgeEditor.IsOpen);

        OpenEditor(floor);
        Click("×");
        Assert.False(BridgeEditor.IsOpen);
    }

    [Fact]
    public void TheBridgePageSetsTypePoseAccessLockAndNameAndRemovesAnEmptyFrame()
    {
        OpenOn("BRIDGE");
        Click("Vertical lift");
        Host.Step();
        Assert.Equal(BridgeType.VerticalLift, bridge.Config.Type);
        // The frame has no pieces yet, so finishing is disabled, which matches the refusal the
        // owner gives for building with no pieces.
        Assert.False(Control<Button>("Finish building").interactable);

        // 50% holds the bridge half open, and after 3 s its state text reports the hold.
        Click("50%");
        Run(3f);
        Assert.Equal(0.5f, bridge.Target);
        Assert.Equal("Held at 50% open", bridge.StateText);
        Click("Closed");
        Run(3f);

        // Builder only is access 2.
        Click("Builder only");
        Assert.Equal(2, bridge.Access);
        Control<Toggle>("Lock bridge changes (only you can edit it)").isOn = true;
        Host.Step();
        Assert.True(bridge.Locked);
        InputField name = Panel.GetComponentsInChildren<InputField>().First();
        // The name is committed when the field loses focus, and two steps pass before it is saved.
        name.ActivateInputField();
        name.text = "Moat";
        name.DeactivateInputField();
        Host.Step(2);
        Assert.Equal("Moat", bridge.BridgeName);
        // The header shows the name at size 32, and the status line starts at zero pieces and zero
        // linked buttons.
        Assert.Contains(Panel.GetComponentsInChildren<Text>(), t => t.text == "Moat" && t.fontSize == 32);
        Assert.Contains(Panel.GetComponentsInChildren<Text>(), t => t.text.StartsWith("0 / 400 pieces | 0 buttons linked | "));

        Click("Open bridge");
        Assert.Equal(1f, bridge.Target);
        Run(4f);
        Click("Close bridge");
        Run(4f);
        Click("Remove empty frame");
        Host.Step();
        // A destroyed Unity object compares false, so this checks that the frame is gone and the
        // editor closed with it.
        Assert.False(bridge || BridgeEditor.IsOpen);
    }

    // Sliders send once the drag is over and no more than five times a second.
    private static void Slide(string label, float value)
    {
        SliderFor(label).value = value;
        Run(0.3f);
    }

    [Fact]
    public void TheShapePageSizesLinksHidesThemAndTurnsAndRaisesTheDeck()
    {
        OpenOn("BRIDGE");
        // The Rolling type is chosen first, then the number of links is set to 5 on the SHAPE
        // page.
        Click("Rolling");
        Click("SHAPE");
        Slide("Number of links", 5f);
        Assert.Equal(5, bridge.Config.SegmentCount);
        Control<Toggle>("All links the same size").isOn = false;
        Run(0.3f);
        // Slider labels count from 1 while LinkLength counts from 0, so "Link 2" sets
        // LinkLength(1) to 3 m and turns off equal links.
        Panel.GetComponentsInChildren<Text>().First(t => t.text == "Link 2").transform.parent.GetComponentInChildren<Slider>().value = 3f;
        Run(0.3f);
        Assert.Equal(3f, bridge.Config.LinkLength(1));
        Assert.False(bridge.Config.EqualLinks);

        // Solo hides the other four of the five links, including link 1's blueprint.
        Click("Solo");
        Assert.Equal(4, bridge.HiddenLinkCount);
        Assert.False(bridge.Segment(1).Find("DB_Blueprint").gameObject.activeSelf);
        Click("Show all links");
        Assert.Equal(0, bridge.HiddenLinkCount);

        // Turning left gives a yaw of -90°, and raising by 1 m puts the deck at y = 5 + 1 = 6.
        Click("Turn left 90°");
        Slide("Raise / lower (m)", 1f);
        Assert.Equal(-90f, bridge.YawOffset);
        Assert.Equal(1f, bridge.PositionOffset.y, 3);
        Assert.Equal(Site.y + 1f, bridge.Deck.position.y, 3);

        // With the anchor at End B the deck and the blueprint's arrow run toward End A, away from the player.
        Click("Far end (End B)");
        Run(0.3f);
        Click("Point away from me");
        Run(0.3f);
        // The player stands at z = -3, so pointing away puts the deck's ZStart more than 1 m ahead
        // along +z, with the arrow ahead as well.
        Assert.True(bridge.Deck.TransformPoint(new Vector3(0f, 0f, bridge.Config.ZStart)).z > bridge.Deck.position.z + 1f);
        Assert.True(bridge.Deck.Find("DB_Arrow").position.z > bridge.Deck.position.z);
    }

    [Fact]
    public void TheMotionPageSetsAngleSpeedAndPreviewAndTestsTheBridge()
    {
        OpenOn("MOTION");
        // Each slider gets 0.3 s to send before the config is read back.
        Slide("Open angle (°)", 60f);
        Slide("Turn speed (°/s)", 45f);
        Slide("Close itself after (s, 0 = off)", 20f);
        Assert.Equal(60f, bridge.Config.OpenAngle);
        Assert.Equal(45f, bridge.Config.AngularSpeed);
        Assert.Equal(20f, bridge.Config.AutoClose);

        // Moving the preview slider to 0.5 relabels it as a 50% preview. Testing the bridge sets
        // Target to 1 and the label returns to Live.
        SliderFor("Live: 0% open").value = 0.5f;
        Host.Step();
        Assert.Contains(Panel.GetComponentsInChildren<Text>(), t => t.text == "Preview: 50% open");
        Click("Test open / close");
        Assert.Equal(1f, bridge.Target);
        Host.Step();
        Assert.Contains(Panel.GetComponentsInChildren<Text>(), t => t.text.StartsWith("Live: "));
    }

    [Fact]
    public void TheCollisionPageShowsBoxesAndSwitchesToManualWalls()
    {
        OpenOn("COLLISION");
        // Turning on the left wall switches collision to manual and gives link 0 two visible
        // boxes.
        Control<Toggle>("Show the collision boxes on the bridge (your screen only)").isOn = true;
        Control<Toggle>("Left wall").isOn = true;
        Run(0.3f);
        Assert.True(BridgeFrame.ShowCollision);
        Assert.False(bridge.Config.CollisionAuto);
        Assert.True(bridge.Config.WallLeft);
        Renderer[] boxes = bridge.Segment(0).Find("DB_Collision").GetComponentsInChildren<Renderer>();
        Assert.Equal(2, boxes.Length);
        Assert.All(boxes, b => Assert.True(b.enabled));

        // Auto shows each new measurement of the build, also one of the same size elsewhere.
        Click("Auto");
        GameObject floor = PlaceOn(bridge, new Vector3(0f, 0f, 3f));
        Click("Measure from my build now");
        Host.Remove(floor);
        Run(0.3f);
        floor = PlaceOn(bridge, new Vector3(0f, 0f, 4f));
        Click("Measure from my build now");
        Host.Step();
        Bounds shown = Assert.Single(bridge.Segment(0).Find("DB_Collision").GetComponentsInChildren<Renderer>()).bounds;
        Assert.True(Vector3.Distance(floor.GetComponentInChildren<Collider>().bounds.center, shown.center) < 1e-3f);
        // ShowCollision is static and would carry into later tests in the same process, so it is
        // reset here.
        BridgeFrame.ShowCollision = false;
    }

    [Fact]
    public void TheSettingsPageAppliesServerLimitsAndTheCollisionSwitch()
    {
        OpenOn("SETTINGS");
        // Turning off the collision switch on this page sets GhostWhileMoving to false.
        Control<Toggle>("Simplified collision while a bridge moves").isOn = false;
        Host.Step();
        Assert.False(BridgeLimits.GhostWhileMoving);
        InputField length = Panel.GetComponentsInChildren<Text>().First(t => t.text == "Max bridge length (m)")
            .transform.parent.GetComponentInChildren<InputField>();
        // 500 is past the allowed maximum, so Apply clamps it to 200 and writes 200 back into the
        // field.
        length.text = "500";
        Click("Apply");
        Assert.Equal(200f, BridgeLimits.MaxLength.Value);
        Assert.Equal("200", length.text);
    }
}
