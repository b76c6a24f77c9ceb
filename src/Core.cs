/*
 * Shared static helpers and state for the bridge code. The floor measurements start at fallback
 * values and are overwritten once the vanilla floor is measured during piece registration;
 * SlabThickness derives from them. The material cache maps each source material either to itself
 * or to one copy with ripple and noise properties zeroed. This lets repeated MarkMoving calls
 * reuse existing copies.
 */
using System;
using System.Collections.Generic;
using DynamicMotionShared;
using UnityEngine;

namespace DynamicBridges
{
    internal static class Core
    {
        internal const string VisualName = "DB_Visual";

        // Fallback floor dimensions; MeasureFloor replaces them with the measured mesh extents of the vanilla floor.
        internal static Vector2 VanillaSize = new Vector2(2f, 2f);
        internal static Vector2 VanillaCentre = Vector2.zero;
        internal static float VanillaTop = 0f;
        internal static float VanillaBottom = -0.1f;

        /// <summary>
        /// Maps a source material to the one renderers should use; the value is the source itself
        /// when it has none of the three properties.
        /// </summary>
        private static readonly Dictionary<Material, Material> localMaterials = new Dictionary<Material, Material>();
        /// <summary>
        /// Holds every copy made, so a renderer that was already marked keeps its copies instead of
        /// getting a copy of a copy.
        /// </summary>
        private static readonly HashSet<Material> fixedMaterials = new HashSet<Material>();

        private static readonly int RippleDistance = Shader.PropertyToID("_RippleDistance");
        private static readonly int ValueNoise = Shader.PropertyToID("_ValueNoise");
        private static readonly int TriplanarLocalPos = Shader.PropertyToID("_TriplanarLocalPos");

        /// <summary>
        /// The defaults (top 0, bottom -0.1) give 0.1; the result never drops below 0.05.
        /// </summary>
        internal static float SlabThickness => Mathf.Max(0.05f, VanillaTop - VanillaBottom);

        /// <summary>
        /// Uses the network time when a ZNet instance exists, otherwise Unity's time since startup.
        /// </summary>
        internal static double Now => ZNet.instance != null
            ? ZNet.instance.GetTimeSeconds()
            : Time.timeAsDouble;
        /// <summary>
        /// 0 when there is no local player.
        /// </summary>
        internal static long LocalPlayerId => Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        internal static string Localize(string text) => Localization.instance == null ? text : Localization.instance.Localize(text);

        /// <summary>
        /// Encapsulates enabled renderers on active children, skipping particle and line renderers;
        /// with none, it returns a zero-size box at the object's position.
        /// </summary>
        internal static Bounds RenderBounds(GameObject go)
        {
            bool found = false;
            Bounds bounds = new Bounds(go.transform.position, Vector3.zero);
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>())
            {
                if (!renderer || !renderer.enabled || renderer is ParticleSystemRenderer ||
                    renderer is LineRenderer) continue;
                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else bounds.Encapsulate(renderer.bounds);
            }
            return bounds;
        }

        // Class-name test for internal components.
        internal static bool HasComponentNamed(GameObject go, string typeName)
        {
            // Compares only the short type name, so a class with that name in any namespace
            // matches.
            foreach (Component component in go.GetComponents<Component>())
                if (component && component.GetType().Name == typeName) return true;
            return false;
        }

        // Gives moving renderers per-object motion vectors and local material copies with ripples and noise turned off.
        internal static void MarkMoving(GameObject root)
        {
            // Unlike RenderBounds, this includes inactive children and disabled renderers.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer || renderer is ParticleSystemRenderer || renderer is LineRenderer)
                    continue;
                renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
                Material[] materials = renderer.sharedMaterials;
                bool replaced = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material fixedMaterial = LocalMaterial(materials[i]);
                    if (fixedMaterial != materials[i])
                    {
                        materials[i] = fixedMaterial;
                        replaced = true;
                    }
                }
                // The array is written back only when at least one slot changed.
                if (replaced)
                    renderer.sharedMaterials = materials;
            }
        }

        private static Material LocalMaterial(Material source)
        {
            // A null source, a material without a shader, or a copy made earlier passes through
            // unchanged.
            if (!source || !source.shader || fixedMaterials.Contains(source)) return source;
            // A cached copy that has since been destroyed fails this check and is rebuilt below.
            if (localMaterials.TryGetValue(source, out Material existing) && existing) return existing;
            if (!source.HasProperty(RippleDistance) && !source.HasProperty(ValueNoise) &&
                !source.HasProperty(TriplanarLocalPos))
            {
                localMaterials[source] = source;
                return source;
            }

            Material copy = new Material(source) { name = source.name + " (DB moving)" };
            if (copy.HasProperty(RippleDistance)) copy.SetFloat(RippleDistance, 0f);
            if (copy.HasProperty(ValueNoise)) copy.SetFloat(ValueNoise, 0f);
            // Triplanar local position is turned on only for materials whose name contains
            // blackmarble, ignoring case.
            if (copy.HasProperty(TriplanarLocalPos) && source.name.IndexOf("blackmarble", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                copy.SetFloat(TriplanarLocalPos, 1f);
            }
            localMaterials[source] = copy;
            fixedMaterials.Add(copy);
            return copy;
        }
    }
}
