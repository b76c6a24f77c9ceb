using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DynamicMotionShared
{
    /// <summary>
    /// Keeps a moving assembly whole: whenever its root or any of its members is near enough to be
    /// loaded, the game loads and keeps the root and every member with it.
    /// </summary>
    internal static class MotionStreaming
    {
        private static int rootPrefab;
        private static string memberKeyField = "", rootKeyField = "";
        private static readonly Dictionary<string, List<ZDO>> assemblies = new Dictionary<string, List<ZDO>>();
        private static float nextIndex;
        private static int indexedCount = -1;

        internal static void Install(Harmony harmony, string rootPrefabName, string memberKey, string rootKey)
        {
            rootPrefab = rootPrefabName.GetStableHashCode();
            memberKeyField = memberKey;
            rootKeyField = rootKey;
            HarmonyMethod prefix = new HarmonyMethod(typeof(MotionStreaming), nameof(AddAssemblies));
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "CreateObjects"), prefix: prefix);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "RemoveObjects"), prefix: prefix);
        }

        private static string KeyOf(ZDO zdo) =>
            zdo.GetPrefab() == rootPrefab ? zdo.GetString(rootKeyField) : zdo.GetString(memberKeyField);

        // The saved objects of every assembly, by key. The scan is large, so it is redone only when
        // objects were added or removed, and otherwise once a second.
        private static void Index()
        {
            Dictionary<ZDOID, ZDO> saved = SavedMotionWorld.ObjectsById;
            if (saved == null || saved.Count == indexedCount && Time.unscaledTime < nextIndex) return;
            nextIndex = Time.unscaledTime + 1f;
            indexedCount = saved.Count;
            assemblies.Clear();
            foreach (ZDO zdo in saved.Values)
            {
                string key = zdo != null && zdo.IsValid() ? KeyOf(zdo) : "";
                if (key.Length == 0) continue;
                if (!assemblies.TryGetValue(key, out List<ZDO> parts)) assemblies[key] = parts = new List<ZDO>();
                parts.Add(zdo);
            }
        }

        private static void AddAssemblies(List<ZDO> currentNearObjects)
        {
            HashSet<string> keys = new HashSet<string>();
            foreach (ZDO zdo in currentNearObjects)
            {
                string key = zdo != null && zdo.IsValid() ? KeyOf(zdo) : "";
                if (key.Length > 0) keys.Add(key);
            }
            if (keys.Count == 0) return;
            HashSet<ZDO> near = new HashSet<ZDO>(currentNearObjects);
            Index();
            foreach (string key in keys)
                if (assemblies.TryGetValue(key, out List<ZDO> parts))
                    foreach (ZDO part in parts)
                        if (part.IsValid() && near.Add(part)) currentNearObjects.Add(part);
        }
    }
}
