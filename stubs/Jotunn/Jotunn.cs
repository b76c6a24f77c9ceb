// Stand-in for the Jotunn modding library (logger, piece and prefab managers, configs, config binding,
// network compatibility); GUIManager is in GUIManager.cs. Not part of the plugin.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static void Reset()
        {
            Logger.Lines.Clear();
            Managers.PrefabManager.Reset();
            Managers.SynchronizationManager.Instance.PlayerIsAdmin = false;
        }
    }

    public static class Logger
    {
        public static readonly List<string> Lines = new();

        private static void Log(string level, object data)
        {
            string line = "[" + level + "] " + data;
            Lines.Add(line);
            System.Console.WriteLine(line);
        }

        public static void LogInfo(object data) => Log("Info", data);
        public static void LogWarning(object data) => Log("Warning", data);
        public static void LogError(object data) => Log("Error", data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped, so nothing is checked on connection as Jotunn does.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public class RequirementConfig
    {
        /// <summary>
        /// The item and amount are dropped.
        /// </summary>
        public RequirementConfig(string item, int amount) { }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; } = PieceTables.Hammer;
        public string Category { get; set; }
        // The stand-in host has no crafting costs.
        public void AddRequirement(RequirementConfig requirement) { }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        /// <summary>
        /// Only Name is applied to the Piece; fixReference, Description and Category are ignored,
        /// whereas Jotunn also sets the description and category.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            PieceTable = config.PieceTable;
            Piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!Piece) return;
            if (config.Name != null) Piece.m_name = config.Name;
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        // Synchronisation is a no-op on the one host.
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null) =>
            config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        private static GameObject holder;
        private static readonly Dictionary<string, GameObject> clones = new();

        internal static void Reset()
        {
            OnVanillaPrefabsAvailable = null;
            clones.Clear();
            holder = null;
        }

        // Each subscriber runs on its own; a failure is logged and the others still run.
        internal static void FireVanillaPrefabsAvailable()
        {
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList().Cast<Action>() ?? Enumerable.Empty<Action>())
            {
                try { handler(); }
                catch (Exception e) { Engine.Errors.Add(e); Logger.LogError(e); }
            }
        }

        public GameObject GetPrefab(string name) =>
            clones.TryGetValue(name, out GameObject clone) && clone ? clone : ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;

        // The copy is held under an inactive object, so it does not wake.
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!baseObject) return null;
            if (!holder)
            {
                holder = new GameObject("JotunnPrefabs");
                holder.SetActive(false);
            }
            GameObject copy = Object.Instantiate(baseObject, holder.transform);
            copy.name = name;
            clones[name] = copy;
            return copy;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();

        public PieceTable GetPieceTable(string name) =>
            Resources.FindObjectsOfTypeAll<PieceTable>().FirstOrDefault(t => t.name == name);

        public bool AddPiece(CustomPiece customPiece)
        {
            PieceTable table = customPiece == null ? null : GetPieceTable(customPiece.PieceTable);
            // The piece goes into the scene's prefabs and the table at once, whereas Jotunn queues
            // it and registers it when the piece tables load.
            if (!table || !customPiece.Piece || !table || !ZNetScene.instance || ZNetScene.instance.GetPrefab(customPiece.PiecePrefab.name)) return false;
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            table.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new();
        public bool PlayerIsAdmin { get; set; }
    }
}
