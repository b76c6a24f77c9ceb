// The short start: the host's part only. Boots the stand-in world, loads the plugin as BepInEx does,
// makes the vanilla prefabs available, places one Bridge Frame in front of the player and prints its
// hover text. The plugin's log lines print as they happen.
using DynamicBridges;
using StandIn;
using UnityEngine;

Host.Boot();
Host.LoadPlugins(typeof(BridgeFrame).Assembly);
Host.VanillaPrefabsAvailable();
Player player = Host.SpawnPlayer(Vector3.zero);
GameObject frame = Host.Place("DB_BridgeFrame", player.transform.position + new Vector3(0f, 0f, 3f), Quaternion.identity);
Host.Step(5);
System.Console.WriteLine(frame ? frame.GetComponent<Hoverable>().GetHoverText() : "The Bridge Frame was not placed.");
