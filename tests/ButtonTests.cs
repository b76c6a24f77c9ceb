/*
 * Tests the bridge button against one frame and one button that the constructor places, covering
 * linking on placement, hover and sign text, use in each mode, access refusals on both client and
 * server, and the editor page that relinks the button. Each action goes through Host.Use or the
 * panel helpers and is followed by Host.Step. Results are then read back from the bridge's Target,
 * where 0 means closed and 1 means open.
 */
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DynamicBridges.Tests;

public class ButtonTests : BridgeWorld
{
    private readonly BridgeFrame bridge;
    private readonly BridgeButton button;

    public ButtonTests()
    {
        bridge = PlaceFrame(Site);
        // On the ground beside the raised bridge, since a world piece needs support.
        button = Host.Place("DB_BridgeButton", new Vector3(3f, 0f, 1f), Quaternion.identity).GetComponent<BridgeButton>();
        // The step lets the new button finish placing and link itself before any test reads
        // BridgeKey.
        Host.Step();
    }

    [Fact]
    public void APlacedButtonLinksItselfAndOperatesItsBridgeBySign()
    {
        Assert.Equal(bridge.Key, button.BridgeKey);
        Assert.Equal("Link requested for Bridge.", LastMessage);
        Assert.Equal("Bridge Button\nBridge: <color=orange>Closed</color>\n[<color=yellow><b>E</b></color>] Open bridge\n" +
                     "[<color=yellow><b>P</b></color>] Button settings", button.GetHoverText());
        // Run(0.6f) is 30 steps of 0.02 s, so the sign text is checked only after the button has
        // had time to show the bridge's state.
        Run(0.6f);
        Assert.Equal("BRIDGE\nClosed", button.GetComponentInChildren<TextMeshPro>().text);

        // Use returns true when the button takes the interaction. After one step the bridge heads
        // fully open, and the hover text offers closing instead.
        Assert.True(Host.Use(button.gameObject));
        Host.Step();
        Assert.Equal(1f, bridge.Target);
        Assert.Contains("Close bridge", button.GetHoverText());
    }

    [Fact]
    public void ModesOpenOnlyOrCloseOnlyAndAccessIsCheckedFirst()
    {
        // Mode 2 only closes, so using it on the closed bridge leaves Target at 0. Mode 1 only
        // opens, so two uses in a row both leave Target at 1.
        button.SetMode(2);
        Host.Step();
        Host.Use(button.gameObject);
        Host.Step();
        Assert.Equal(0f, bridge.Target);
        button.SetMode(1);
        Host.Step();
        Host.Use(button.gameObject);
        Host.Step();
        Host.Use(button.gameObject);
        Host.Step();
        Assert.Equal(1f, bridge.Target);

        // Writing creator 999 and access 2 straight into the saved ZDO makes the player no longer
        // the builder of a builder-only bridge.
        ZDO saved = bridge.GetComponent<ZNetView>().GetZDO();
        saved.Set(ZDOVars.s_creator, 999L);
        saved.Set("dpb_access", 2);
        button.SetMode(2);
        Host.Step();
        Host.Use(button.gameObject);
        Assert.Equal("Only the bridge's builder can use it.", LastMessage);
        // The server checks again when the client's own check is skipped.
        bridge.Send("close");
        Host.Step();
        // The bridge stays open and the same refusal reaches the player from the owner's side.
        Assert.Equal(1f, bridge.Target);
        Assert.Equal("Only the bridge's builder can use it.", LastMessage);
    }

    [Fact]
    public void TheButtonPagePicksABridgeAndAMode()
    {
        // The second frame stands 12 m along x. Its dropdown entry starts with its name, then " |
        // Drawbridge".
        BridgeFrame other = PlaceFrame(Site + new Vector3(12f, 0f, 0f));
        Command(other, "name", p => p.Write("Far"));
        OpenEditor(button.gameObject);
        Assert.NotNull(Panel);
        Dropdown pick = Panel.GetComponentInChildren<Dropdown>();
        pick.value = pick.options.FindIndex(o => o.text.StartsWith("Far | Drawbridge"));
        Host.Step();
        Assert.Equal(other.Key, button.BridgeKey);
        // The first bridge is nearer to the button at (3, 0, 1): about 5.9 m against about 10.3 m
        // for the other, so linking to the nearest bridge restores it.
        Click("Link to nearest bridge");
        Assert.Equal(bridge.Key, button.BridgeKey);
        Click(BridgeButton.ModeNames[2]);
        Assert.Equal(2, button.Mode);
    }
}
