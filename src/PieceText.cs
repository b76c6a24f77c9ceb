/*
 * Writes a string into the writable text property of the first TextMeshPro-type component under a
 * prefab, found by reflection on type names rather than through a typed reference.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace DynamicBridges
{
    internal static class PieceText
    {
        // Set the first TMP text on a prefab subtree to a string, writing only on change.
        internal static void Set(GameObject root, string text)
        {
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                if (!component) continue;
                Type type = component.GetType();
                if (type.Name.IndexOf("TextMeshPro", StringComparison.Ordinal) < 0 && type.Name != "TMP_Text") continue;
                PropertyInfo textProperty = type.GetProperty("text");
                if (textProperty == null || !textProperty.CanWrite) continue;
                // Skips the write when the text already matches. Either way, the method returns
                // after the first usable component and does nothing if there is none.
                if ((string)textProperty.GetValue(component, null) != text)
                    textProperty.SetValue(component, text, null);
                return;
            }
        }
    }
}
