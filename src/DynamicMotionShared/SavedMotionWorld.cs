using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DynamicMotionShared
{
    /// <summary>
    /// Questions about the saved world, answered from every saved object whether or not it is loaded
    /// here, so the world owner can check objects far from its own player.
    /// </summary>
    internal static class SavedMotionWorld
    {
        private static readonly FieldInfo objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        internal static Dictionary<ZDOID, ZDO> ObjectsById =>
            ZDOMan.instance == null ? null : objects?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;

        /// <summary>
        /// The saved root of the given prefab whose key field holds the key; null for an empty key.
        /// </summary>
        internal static ZDO FindRoot(string prefab, string keyField, string key)
        {
            if (string.IsNullOrEmpty(key) || ObjectsById == null) return null;
            int hash = prefab.GetStableHashCode();
            return ObjectsById.Values.FirstOrDefault(z => z != null && z.IsValid() && z.GetPrefab() == hash &&
                                                          z.GetString(keyField) == key);
        }

        /// <summary>
        /// A locked root can only be edited by its creator.
        /// </summary>
        internal static bool Editable(ZDO root, string lockedKey, long player) =>
            root != null && root.IsValid() && player != 0L &&
            (!root.GetBool(lockedKey) || root.GetLong(ZDOVars.s_creator) == player);

        /// <summary>
        /// Checks the root an object is linked to now before the link changes. A missing root leaves
        /// nothing to protect, so the change is a recovery of a lost link.
        /// </summary>
        internal static bool TryPreviousLink(string prefab, string keyField, string key, string lockedKey,
            string removingKey, long player, out bool recovery)
        {
            recovery = false;
            if (string.IsNullOrEmpty(key)) return true;
            ZDO root = FindRoot(prefab, keyField, key);
            if (root == null)
            {
                recovery = ObjectsById != null;
                return recovery;
            }
            return Editable(root, lockedKey, player) && !root.GetBool(removingKey);
        }

        /// <summary>
        /// Every enabled ward covering the position must permit the player (its builder always is).
        /// </summary>
        internal static bool WardAllows(Vector3 position, long player)
        {
            foreach (PrivateArea ward in PrivateArea.m_allAreas)
            {
                if (!ward || !ward.IsEnabled() || !ward.IsInside(position, 0f)) continue;
                Piece piece = ward.GetComponent<Piece>();
                if ((!piece || piece.GetCreator() != player) && !ward.IsPermitted(player)) return false;
            }
            return true;
        }
    }
}
