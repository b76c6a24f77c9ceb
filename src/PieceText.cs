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
                // Matched by type name and reflection so no TextMeshPro assembly reference is
                // needed.
                if (type.Name.IndexOf("TextMeshPro", StringComparison.Ordinal) < 0 && type.Name != "TMP_Text") continue;
                PropertyInfo text_property = type.GetProperty("text");
                if (text_property == null || !text_property.CanWrite) continue;
                if ((string)text_property.GetValue(component, null) != text)
                    text_property.SetValue(component, text, null);
                // Stops after the first writable text component, even when the value was already
                // correct.
                return;
            }
        }
    }
}
