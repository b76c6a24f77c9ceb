/*
 * Checks the "Your Bridges" flow from the configuration action through the list, the map pin,
 * opening the editor and dismantling. The constructor gives each test a frame holding a floor and
 * a chest. Tests click through the panel and wait two seconds between server requests before
 * checking BridgeRegistry.Message or the saved ZDOs.
 */
using System.Linq;
using BepInEx.Configuration;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DynamicBridges.Tests;

// "Your Bridges": the list, the map marker, opening a listed bridge, and dismantling it.
public class RegistryTests : BridgeWorld
{
    private readonly BridgeFrame bridge;

    public RegistryTests()
    {
        bridge = PlaceFrame(Site);
        // Together with the chest below, this makes the "2 pieces" the list shows.
        PlaceOn(bridge, new Vector3(0f, 0f, 3f));
        PlaceOn(bridge, new Vector3(0f, 0f, 5f), "piece_chest_wood");
    }

    // The config action, as the player checks it in the configuration manager: a one-shot.
    private static void OpenYourBridges()
    {
        ConfigEntry<bool> action = (ConfigEntry<bool>)Object.FindObjectOfType<BridgesPlugin>().Config.Entries
            .First(e => e.Definition.Key == "Open Your Bridges");
        action.Value = true;
        Host.Step();
        // The action turns itself back off after one step, so it works as a button.
        Assert.False(action.Value);
        Run(0.1f);
    }

    [Fact]
    public void TheListShowsMarksOpensAndDismantlesYourBridge()
    {
        OpenYourBridges();
        Assert.True(BridgeEditor.IsOpen);
        BridgeRegistry.Entry entry = Assert.Single(BridgeRegistry.Entries);
        Assert.Equal(bridge.Key, entry.Key);
        Assert.Contains(Panel.GetComponentsInChildren<Text>(), t => t.text == "Drawbridge | 2 pieces | build mode");

        Click("Show on map");
        Assert.Equal("Bridge", Minimap.instance.m_pins.Single().m_name);
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        // Showing the pin on the large map closes the editor.
        Assert.False(BridgeEditor.IsOpen);

        // Each request to the server waits two seconds after the last.
        Run(2f);
        OpenYourBridges();
        Click("Open editor");
        Assert.True(Control<Button>("SHAPE"));
        Run(2f);
        Click("BRIDGES");
        // Each request to the server waits two seconds after the last.
        Run(2f);
        Click("Delete bridge…");
        Click("Dismantle bridge");
        Run(2f);
        Assert.False(bridge);
        // No saved ZDO still carries the key, either as a frame's own dpb_key or as a piece's
        // dpb_bridge.
        Assert.DoesNotContain(SavedFrames(), z => z.GetString("dpb_key") == entry.Key || z.GetString("dpb_bridge") == entry.Key);
        Run(2f);
        Assert.Equal("You have no placed bridges in this world.", BridgeRegistry.Message);
    }

    private static System.Collections.Generic.IEnumerable<ZDO> SavedFrames() =>
        DynamicMotionShared.SavedMotionWorld.ObjectsById.Values;

    [Fact]
    public void DismantlingRefusesAChangedCountAndAnOpenChest()
    {
        OpenYourBridges();
        // Adding a third piece after the list loaded makes the count differ from the two that were
        // listed.
        PlaceOn(bridge, new Vector3(0f, 0f, 1f));
        Run(2f);
        Click("Delete bridge…");
        Click("Dismantle bridge");
        Run(0.5f);
        Assert.Equal("The bridge's block count changed. Refresh and confirm again.", BridgeRegistry.Message);

        Run(2f);
        Click("Refresh list");
        Run(2f);
        // Opening the chest blocks the dismantling that follows.
        Host.Use(bridge.Members.First(m => m.GetComponent<Container>()).gameObject);
        Click("Delete bridge…");
        Click("Dismantle bridge");
        // The refusal shows at once, with no wait, and the members and the dismantling flag stay
        // as they were.
        Assert.Equal("Close the containers and check every block is removable. Nothing was removed.", BridgeRegistry.Message);
        Assert.Equal(3, bridge.Members.Count);
        Assert.False(bridge.Dismantling);
    }
}
