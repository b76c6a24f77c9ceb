using System;
using System.Linq;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DynamicBridges.Tests;

// One booted world per test: the plugin loaded as BepInEx does, vanilla prefabs available, a player.
// Bridges stand at y = 5, clear of the stand-in's ground, so only the bridge holds its pieces up.
public abstract class BridgeWorld : IDisposable
{
    protected static readonly Vector3 Site = new(0f, 5f, 0f);
    protected readonly Player player;

    protected BridgeWorld()
    {
        Host.Boot();
        Host.LoadPlugin(typeof(BridgesPlugin));
        Host.VanillaPrefabsAvailable();
        player = Host.SpawnPlayer(Site + new Vector3(0f, 0f, -3f));
        Host.Step();
    }

    // Callbacks that threw during the test fail it, as Unity would have logged them.
    public void Dispose() => Assert.Empty(Engine.Errors);

    protected static BridgeFrame PlaceFrame(Vector3 at, float yaw = 0f)
    {
        GameObject frame = Host.Place("DB_BridgeFrame", at, Quaternion.Euler(0f, yaw, 0f));
        Host.Step();
        return frame.GetComponent<BridgeFrame>();
    }

    // A wood floor whose top lies on the deck, at a point given in the deck's own space.
    protected static GameObject PlaceOn(BridgeFrame bridge, Vector3 onDeck, string prefab = "wood_floor")
    {
        GameObject piece = Host.Place(prefab, bridge.Deck.TransformPoint(onDeck), bridge.Deck.rotation);
        Host.Step();
        return piece;
    }

    protected static void Run(float seconds) => Host.Step(Mathf.CeilToInt(seconds / 0.02f));

    protected static void Command(BridgeFrame bridge, string command, Action<ZPackage> write = null)
    {
        bridge.Send(command, write);
        Host.Step();
    }

    protected static string LastMessage => MessageHud.instance.Shown.LastOrDefault();

    protected static GameObject Panel => GUIManager.CustomGUIFront.transform.Find("DynamicBridgesBridgeEditor")?.gameObject;

    protected static T Control<T>(string label) where T : Component =>
        Panel.GetComponentsInChildren<T>().First(c => c.GetComponentInChildren<Text>().text == label);

    // Clicks as the player does: only a control that is enabled.
    protected static void Click(string label)
    {
        Button button = Control<Button>(label);
        Assert.True(button.interactable, label + " is disabled");
        button.onClick.Invoke();
        Host.Step();
    }

    protected static void OpenEditor(GameObject target)
    {
        Host.Hover(target);
        Host.Press(KeyCode.P);
    }
}
