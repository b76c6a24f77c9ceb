// Stand-in host loop for tests and the example: boots a one-host game world, loads plugins as BepInEx does,
// steps frames and acts as the local player. Not part of the plugin.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn;

public static class Host
{
    private const long PeerId = 1001L, PlayerId = 2002L;
    private static GameObject manager;

    private static Player LocalPlayer =>
        Player.m_localPlayer ? Player.m_localPlayer : throw new InvalidOperationException("No local player; call SpawnPlayer first.");

    // Tears down the previous world (every live object, newest first, so OnDestroy runs) and makes a fresh one.
    // Time keeps running across boots so that times the plugin remembers in statics stay in the past.
    public static void Boot()
    {
        Engine.FlushDestroyed();
        for (int pass = 0; pass < 3 && Engine.Live.Any(); pass++)
        {
            Object[] alive = Engine.Live.OrderByDescending(o => o.GetInstanceID()).ToArray();
            foreach (GameObject go in alive.OfType<GameObject>()) if (go && !go.transform.parent) Object.DestroyImmediate(go);
            foreach (Object o in alive) if (o && o is not GameObject && o is not Component) Object.DestroyImmediate(o);
        }
        Time.timeScale = 1f;
        Time.deltaTime = Time.unscaledDeltaTime = 0f;
        Input.held.Clear();
        Input.pressed.Clear();
        Array.Clear(Input.mouse);
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        Engine.Errors.Clear();
        Jotunn.Main.Reset();
        ZNetView.m_forceDisableInit = false;
        ZNetView.m_initZDO = null;
        ZNetScene.ActiveRange = 96f;
        PrivateArea.m_allAreas.Clear();
        WearNTear.ClearAll();
        Player.m_localPlayer = null;
        InventoryGui.Visible = Menu.Visible = TextInput.Visible = global::Console.Visible = false;
        manager = null;

        ZDOMan.instance = new ZDOMan(PeerId);
        ZRoutedRpc.instance = new ZRoutedRpc();
        Localization.instance = new Localization();
        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        GameObject hud = new GameObject("_GameMain");
        hud.AddComponent<Minimap>();
        hud.AddComponent<MessageHud>();
        VanillaPrefabs.Create();
        GUIManager.Boot();
    }

    // As BepInEx does: the plugin component goes on the shared "BepInEx_Manager" object.
    public static BaseUnityPlugin LoadPlugin(Type pluginType)
    {
        if (!manager) manager = new GameObject("BepInEx_Manager");
        return (BaseUnityPlugin)manager.AddComponent(pluginType);
    }

    public static BaseUnityPlugin[] LoadPlugins(Assembly assembly) => assembly.GetTypes()
        .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
        .Select(LoadPlugin).ToArray();

    public static void VanillaPrefabsAvailable() => PrefabManager.FireVanillaPrefabsAvailable();

    public static Player SpawnPlayer(Vector3 position)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, PlayerId);
        return Player.m_localPlayer = go.AddComponent<Player>();
    }

    public static void Step(int frames = 1, float seconds = 0.02f) => Engine.Steps(frames, seconds);

    // A tap: down for one frame, then released.
    public static void Press(KeyCode key)
    {
        Engine.Press(key);
        Engine.Step();
        Engine.Release(key);
    }

    public static void Hover(GameObject target) => LocalPlayer.m_hovering = target;

    // As the player with the hammer: a ghost at the pose, the placement check, then placing. Returns the new piece or null.
    public static GameObject Place(string prefabName, Vector3 position, Quaternion rotation)
    {
        Player player = LocalPlayer;
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        PieceTable hammer = PieceManager.Instance.GetPieceTable(PieceTables.Hammer);
        if (!prefab || !hammer || !hammer.m_pieces.Contains(prefab)) return null;
        GameObject ghost;
        ZNetView.m_forceDisableInit = true;
        try { ghost = Object.Instantiate(prefab, position, rotation); }
        finally { ZNetView.m_forceDisableInit = false; }
        ghost.name = prefab.name;
        player.m_placementGhost = ghost;
        player.m_lastPlaced = null;
        try
        {
            player.UpdatePlacementGhost(false);
            player.TryPlacePiece(prefab.GetComponent<Piece>());
            return player.m_lastPlaced;
        }
        finally
        {
            player.m_placementGhost = null;
            player.m_lastPlaced = null;
            Object.DestroyImmediate(ghost);
        }
    }

    public static bool Remove(GameObject piece)
    {
        Hover(piece);
        return LocalPlayer.RemovePiece();
    }

    public static bool Use(GameObject target)
    {
        Interactable interactable = target ? target.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(LocalPlayer, false, false);
    }
}
