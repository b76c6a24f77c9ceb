using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace DynamicMotionShared
{
    /// <summary>
    /// Input rules shared by the editor windows of the DynamicPlatforms plugins.
    /// </summary>
    internal static class MotionEditorInput
    {
        // Containers belong to the storage editor, wherever they stand.
        internal static bool StorageTarget(GameObject go) => go && go.GetComponentInParent<Container>();

        // A window of this plugin family is showing: each is a "Dynamic..." panel under Jotunn's
        // front canvas.
        internal static bool PlatformWindowBusy
        {
            get
            {
                GameObject front = GUIManager.CustomGUIFront;
                if (!front) return false;
                foreach (Transform child in front.transform)
                    if (child && child.gameObject.activeSelf && child.name.StartsWith("Dynamic")) return true;
                return false;
            }
        }

        // Closes the BepInEx configuration manager's window, which the player may have used to
        // trigger a menu action.
        internal static void CloseConfigurationManager()
        {
            foreach (BaseUnityPlugin plugin in Object.FindObjectsOfType<BaseUnityPlugin>())
            {
                if (plugin.GetType().FullName != "ConfigurationManager.ConfigurationManager") continue;
                PropertyInfo showing = AccessTools.Property(plugin.GetType(), "DisplayingWindow");
                if (showing != null && showing.CanWrite && showing.GetValue(plugin, null) is true)
                    showing.SetValue(plugin, false, null);
            }
        }
    }
}
