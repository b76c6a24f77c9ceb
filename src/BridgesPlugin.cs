/*
 * Plugin entry point that wires the bridge feature into the game. Awake binds client-side config
 * entries, installs Harmony patches and motion streaming for the frame prefab, and routes frame
 * and button network commands through a MotionAuthority. It then adds the editor and registry
 * components and waits for vanilla prefabs before registering pieces. The bridge frame is cloned
 * from the wood floor: its snap points are stripped, its children are moved under a visual root,
 * and its mesh extents are measured into Core. The bridge button is cloned from the sign.
 * OnDestroy reverses the subscription and the patches.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DynamicMotionShared;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DynamicBridges
{
    /// <summary>
    /// Every player must run this mod at a matching version, down to the patch number, to connect.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    internal sealed class BridgesPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.gardetec.DynamicBridges";
        public const string PluginName = "DynamicPlatforms Bridges";
        public const string PluginVersion = "0.2.0";
        internal const string BuildCategory = "Dynamic Storage";
        /// <summary>
        /// Set in Awake; the static helpers read config through it.
        /// </summary>
        internal static BridgesPlugin Current { get; private set; }
        private ConfigEntry<KeyCode> editorKey;
        /// <summary>
        /// Falls back to P before Awake has run or when the config entry is missing.
        /// </summary>
        internal static KeyCode EditorKey => Current?.editorKey?.Value ?? KeyCode.P;

        /// <summary>
        /// Puts the key name in bold yellow brackets before the action, so "Edit" with key P
        /// becomes the bracketed P followed by " Edit".
        /// </summary>
        internal static string EditorPromptText(string action) =>
            "[<color=yellow><b>" + EditorKey + "</b></color>] " + action;

        /// <summary>
        /// Uses the localized Use key label, or the plain word when localization is not yet
        /// available.
        /// </summary>
        internal static string UseKeyLabel => Localization.instance != null
            ? Localization.instance.Localize("$KEY_Use") : "Use";

        // Bridge editor controls use the game's own Use key; only the editor menu key is remappable.
        internal static string UsePromptText(string action) =>
            "[<color=yellow><b>" + UseKeyLabel + "</b></color>] " + action;
        internal static EditorMenuAction ManagementAction;
        internal static ConfigEntry<float> WindowOpacity;
        private Harmony harmony;

        private void Awake()
        {
            Current = this;
            // Order values 100, 95 and 90 place these three entries in that sequence within the
            // Bridge Editor section.
            editorKey = Config.Bind("Bridge Editor", "Editor Key", KeyCode.P,
                new ConfigDescription(
                    "Client-local. Key that opens the Bridge Editor while looking at a bridge, a bridge piece or " +
                    "a bridge button. P matches the DynamicPlatforms Elevators editor; both work together.",
                    null, new ConfigurationManagerAttributes { Order = 100 }));
            ManagementAction = new EditorMenuAction(Config.Bind("Bridge Editor", "Open Your Bridges",
                false, new ConfigDescription(
                    "Client-local action. Check to open your bridge list without targeting a bridge; resets after use. " +
                    "Editor shortcuts require a targeted bridge, attached floor/wall or button.",
                    null, new ConfigurationManagerAttributes { Order = 95 })));
            // The acceptable range keeps the value between 0.25 and 1.
            WindowOpacity = Config.Bind("Bridge Editor", "Window Opacity", 1f,
                new ConfigDescription("Client-local window background opacity. Minimum 25%.",
                    new AcceptableValueRange<float>(0.25f, 1f),
                    new ConfigurationManagerAttributes { Order = 90 }));
            BridgeLimits.Bind(Config);
            harmony = new Harmony(PluginGuid);
            // The streaming hook is keyed to the DB_BridgeFrame name, which must match the prefab
            // name cloned in RegisterBridgeFrame.
            MotionStreaming.Install(harmony, "DB_BridgeFrame", "dpb_bridge", "dpb_key");
            BridgePatches.Install(harmony);
            MotionAuthority authority = gameObject.AddComponent<MotionAuthority>();
            authority.Initialize(PluginGuid);
            // Each route pairs a command name with a prefab name and an authorization callback.
            authority.AddRoute("DPB_Cmd", "DB_BridgeFrame", BridgeFrame.Authorize);
            authority.AddRoute("DPB_ButtonCmd", "DB_BridgeButton", BridgeButton.Authorize);
            gameObject.AddComponent<BridgeEditor>();
            gameObject.AddComponent<BridgeRegistry>();
            // Registration waits for this event because it clones the vanilla wood_floor and sign
            // prefabs.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPieces;
            Jotunn.Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            // Undoes the subscription and Harmony patches made in Awake.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
            harmony?.UnpatchSelf();
            EditorBranding.Release();
        }

        private void RegisterPieces()
        {
            // Unsubscribes first, so registration runs only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
            // Each piece registers in its own try block, so one failure is logged without stopping
            // the other.
            try { RegisterBridgeFrame(); }
            catch (Exception e) { Jotunn.Logger.LogError("Bridge Frame not registered: " + e); }
            try
            {
                RegisterSignPiece<BridgeButton>("DB_BridgeButton", "Bridge Button",
                    "Build near a bridge. Links to the nearest bridge; use it to open and close the bridge.");
            }
            catch (Exception e) { Jotunn.Logger.LogError("Bridge Button not registered: " + e); }
        }

        /// <summary>
        /// Builds the config shared by both pieces: the hammer table, this mod's build category and
        /// a cost of one Wood.
        /// </summary>
        private static PieceConfig TestCost(string name, string description)
        {
            PieceConfig config = new PieceConfig
            {
                Name = name, Description = description,
                PieceTable = PieceTables.Hammer, Category = BuildCategory
            };
            config.AddRequirement(new RequirementConfig("Wood", 1));
            return config;
        }

        private static void RegisterBridgeFrame()
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab("wood_floor");
            if (!vanilla)
            {
                Jotunn.Logger.LogError("Bridge Frame: vanilla wood_floor missing.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("DB_BridgeFrame", vanilla);
            // Nothing else can proceed without the clone, so this returns without logging.
            if (!prefab)
                return;
            // ToArray collects the snap points before any are destroyed, so the hierarchy is not
            // changed while it is being enumerated; the root itself is excluded.
            foreach (Transform snapPoint in prefab.GetComponentsInChildren<Transform>(true)
                         .Where(t => t && t != prefab.transform && t.CompareTag("snappoint")).ToArray())
                UnityEngine.Object.DestroyImmediate(snapPoint.gameObject);
            // Move the floor's children under a separate visual root.
            GameObject visual = new GameObject(Core.VisualName);
            // Parented without keeping world position, so the visual root sits at the prefab
            // origin.
            visual.transform.SetParent(prefab.transform, false);
            // Children are snapshotted before reparenting because the child list changes as each
            // one moves; keeping world position leaves the floor looking unchanged.
            foreach (Transform child in prefab.transform.Cast<Transform>()
                         .Where(t => t != visual.transform).ToArray())
                child.SetParent(visual.transform, true);
            // Runs after the move; the search is recursive, so the reparented meshes are still
            // found.
            MeasureFloor(prefab.transform);
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            // Turns roof and support wear on for the frame and stops automatic fragment creation.
            if (wnt)
            {
                wnt.m_noRoofWear = false;
                wnt.m_noSupportWear = false;
                wnt.m_autoCreateFragments = false;
            }

            prefab.AddComponent<BridgeFrame>();
            AddPiece(prefab, TestCost("Bridge Frame",
                "The blueprint deck and anchor for a moving bridge: drawbridge, double drawbridge, vertical lift, " +
                "retractable or folding. Build your bridge on it in build mode; it hides when you finish."));
        }

        /// <summary>
        /// Finds the axis-aligned extents of every rendered mesh in the root's local space and
        /// stores them in Core; meshes without a MeshRenderer are skipped.
        /// </summary>
        private static void MeasureFloor(Transform root)
        {
            bool found = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (MeshFilter meshFilter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!meshFilter.sharedMesh || !meshFilter.GetComponent<MeshRenderer>())
                    continue;
                // Combines the mesh transform with the inverse root transform, so corners land in
                // root-local coordinates.
                Matrix4x4 toRoot = root.worldToLocalMatrix * meshFilter.transform.localToWorldMatrix;
                Bounds b = meshFilter.sharedMesh.bounds;
                // The three low bits of i pick min or max per axis; i = 5 (binary 101) selects max
                // x, min y and max z, so the eight values cover every box corner.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = toRoot.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z));
                    // The first corner seeds both min and max.
                    if (!found)
                    {
                        min = max = c;
                        found = true;
                    }
                    else
                    {
                        min = Vector3.Min(min, c);
                        max = Vector3.Max(max, c);
                    }
                }
            }

            // Under 0.1 m in x or z counts as a failed measurement, and Core keeps its 2 x 2 m
            // defaults.
            if (!found || max.x - min.x < 0.1f || max.z - min.z < 0.1f)
            {
                Jotunn.Logger.LogWarning("Bridge Frame: could not measure wood_floor; assuming 2 x 2 m.");
                return;
            }

            // For example, corners spanning x -1 to 1 and z -1 to 1 give a size of (2, 2) and a
            // centre of (0, 0).
            Core.VanillaSize = new Vector2(max.x - min.x, max.z - min.z);
            Core.VanillaCentre = new Vector2((min.x + max.x) * 0.5f, (min.z + max.z) * 0.5f);
            Core.VanillaTop = max.y;
            Core.VanillaBottom = min.y;
            Jotunn.Logger.LogInfo("Bridge Frame floor measured: " + Core.VanillaSize + " top " +
                                  max.y.ToString("0.00") + " bottom " + min.y.ToString("0.00"));
        }

        // Clone the vanilla sign, remove its text script, and add the given component.
        private static void RegisterSignPiece<T>(string prefabName, string name, string description) where T : Component
        {
            GameObject sign = PrefabManager.Instance.GetPrefab("sign");
            if (!sign)
            {
                Jotunn.Logger.LogError(name + ": vanilla sign missing.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, sign);
            if (!prefab)
                return;
            Sign signScript = prefab.GetComponent<Sign>();
            if (signScript)
                UnityEngine.Object.DestroyImmediate(signScript);
            // T is added only after the Sign component is gone.
            prefab.AddComponent<T>();
            AddPiece(prefab, TestCost(name, description));
        }

        private static void AddPiece(GameObject prefab, PieceConfig config)
        {
            // A piece rejected by Jotunn is logged and not retried.
            CustomPiece piece = new CustomPiece(prefab, false, config);
            if (!PieceManager.Instance.AddPiece(piece))
            {
                Jotunn.Logger.LogError("Jotunn rejected " + prefab.name + ".");
                return;
            }

            Jotunn.Logger.LogInfo("Registered " + prefab.name + ".");
        }
    }
}
