/*
 * Draws one TextMeshPro label as a child of a control and fits it to a requested glyph height and
 * wrap width. Initialize must run before Set, which does nothing while the label is missing. Set
 * returns early when its arguments give the same signature string as the previous call. Fonts come
 * from static caches shared by all instances: a bundled static SDF asset for each choice, or a
 * dynamic asset generated per source font. Each instance owns a copy of its material and destroys
 * it, while Release destroys the generated font assets and empties both caches.
 */
using System.Collections.Generic;
using System.Linq;
using DynamicBridges;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace DynamicMotionShared
{
    /// <summary>
    /// Empty marker component that Initialize adds to the host object.
    /// </summary>
    internal sealed class ControlDecoration : MonoBehaviour
    {
    }

    /// One deferred SDF TextMesh Pro surface on an existing control face. The caller owns layout,
    /// character set, colour, mode, and height. No secondary text camera or quad is created.
    internal sealed class WorldControlText : MonoBehaviour
    {
        /// <summary>
        /// Keyed by font choice. A failed search stores null, so the scene is searched only once
        /// per choice until Release.
        /// </summary>
        private static readonly Dictionary<int, TMP_FontAsset> native = new Dictionary<int, TMP_FontAsset>();
        /// <summary>
        /// Keyed by the source Font's instance id; holds the dynamic assets created here, which
        /// Release must destroy.
        /// </summary>
        private static readonly Dictionary<int, TMP_FontAsset> owned = new Dictionary<int, TMP_FontAsset>();

        private TextMeshPro label;
        private Material material;
        private TMP_FontAsset fallback;
        private string signature;

        internal float ActualHeight { get; private set; }
        internal float ActualWidth { get; private set; }
        internal Bounds LocalBounds { get; private set; }

        /// <summary>
        /// The child shares the host's layer, and with rich text off, tag-like text is drawn
        /// literally.
        /// </summary>
        internal void Initialize(TMP_FontAsset reference)
        {
            fallback = reference;
            GameObject child = new GameObject("Text", typeof(RectTransform));
            child.layer = gameObject.layer;
            child.transform.SetParent(transform, false);
            label = child.AddComponent<TextMeshPro>();
            label.richText = false;
            label.enableAutoSizing = false;
            label.extraPadding = true;
            label.overflowMode = TextOverflowModes.Overflow;
            label.textWrappingMode = TextWrappingModes.Normal;
            MeshRenderer renderer = child.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = ControlFaceOrder.For("Text");
            gameObject.AddComponent<ControlDecoration>();
        }

        // Valheim bundles serif/sans/bold SDF assets. Plugin-created world/UI TMP uses readable
        // serif directly; arbitrary native assets fall back to the game's linked source Font.
        private static TMP_FontAsset Font(int choice, TMP_FontAsset fallback, string text)
        {
            // Choice 2 looks for a sans font, choice 1 for a norse font and any other value for a
            // serif font. Only static assets with an atlas and a material qualify, and non-bold
            // names sort first.
            if (!native.TryGetValue(choice, out TMP_FontAsset candidate))
            {
                string token = choice == 2 ? "averiasans" : choice == 1 ? "norse" : "averiaserif";
                candidate = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                    .Where(f => f && f.atlasPopulationMode == AtlasPopulationMode.Static && f.atlasTexture &&
                                f.material && f.name.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(f => f.name.IndexOf("bold", System.StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
                    .FirstOrDefault();
                native[choice] = candidate;
            }
            // The bundled asset is used only when it already holds every character in the text.
            if (candidate && candidate.HasCharacters(text)) return candidate;

            string requested = choice == 2 ? "averiasans" : choice == 1 ? "norse" : "averiaserif";
            Font source = candidate ? candidate.sourceFontFile : Resources.FindObjectsOfTypeAll<Font>()
                .FirstOrDefault(f => f && f.name.IndexOf(requested, System.StringComparison.OrdinalIgnoreCase) >= 0);
            // A source font is tried in this order: the candidate's own file, any Font with a
            // matching name, the reference asset's file for choice 1, and finally the GUI
            // manager's serif font.
            if (!source && choice == 1 && fallback) source = fallback.sourceFontFile;
            if (!source && GUIManager.Instance != null) source = GUIManager.Instance.AveriaSerif;
            if (!source) return candidate ? candidate : fallback;

            int key = source.GetInstanceID();
            // A cached asset that has since been destroyed is generated again.
            if (!owned.TryGetValue(key, out TMP_FontAsset generated) || !generated)
            {
                // TMP_Text.font is instance state, but every label using the same source font
                // adopts one dynamic asset and adds only missing glyphs to its atlas.
                if (owned.Count >= 8) return candidate ? candidate : fallback;
                // Sampling size 64, padding 12 and a single 2048 by 2048 atlas that fills in on
                // demand, since multi-atlas support is off.
                generated = TMP_FontAsset.CreateFontAsset(source, 64, 12,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 2048, 2048,
                    AtlasPopulationMode.Dynamic, false);
                if (!generated) return candidate ? candidate : fallback;
                generated.name = "DP_ControlSDF_" + source.name;
                // Kept out of scene saving, so it lives until Release destroys it.
                generated.hideFlags = HideFlags.DontSave;
                owned[key] = generated;
            }
            // Adds any glyphs this text needs to the shared atlas.
            generated.TryAddCharacters(text, out _, false);
            return generated;
        }

        internal void Set(string text, float glyphHeight, float width, int font, int alignment,
            Color colour, bool readable, bool halo, bool outline, float strength)
        {
            if (!label) return;
            // Every argument is part of the key, so any change at all forces a full rebuild and
            // re-measurement.
            string next = text + "|" + glyphHeight + "|" + width + "|" + font + "|" + alignment + "|" +
                colour + "|" + readable + halo + outline + strength;
            if (next == signature) return; signature = next;
            TMP_FontAsset asset = Font(font, fallback, text); if (!asset) return;
            // A new per-label material copy is made whenever the font changes, so keyword and
            // property edits never touch the font asset's own material.
            if (label.font != asset || !material)
            {
                if (material) Object.Destroy(material);
                label.font = asset; material = new Material(asset.material)
                { name = "DP_ControlOwnedSDF", hideFlags = HideFlags.DontSave };
                label.fontSharedMaterial = material;
            }
            // Readable or halo text uses the unlit shader and other text the surface shader. If
            // the shader is not found, the copied material keeps its original shader.
            Shader shader = Shader.Find(readable || halo ? "TextMeshPro/Distance Field"
                : "TextMeshPro/Distance Field (Surface)");
            if (shader) material.shader = shader; label.color = colour;
            label.alignment = alignment == 2 ? TextAlignmentOptions.MidlineRight :
                alignment == 0 ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Midline;
            // The face stays white and label.color supplies the tint.
            SetColour("_FaceColor", Color.white); SetColour("_OutlineColor", Color.black);
            SetFloat("_OutlineWidth", outline ? 0.025f : 0f); SetFloat("_FaceDilate", 0f);
            SetFloat("_ZTestMode", (float)CompareFunction.LessEqual);
            if (halo) material.EnableKeyword("GLOW_ON"); else material.DisableKeyword("GLOW_ON");
            // One cached contrast underlay is cheaper and more legible than surrounding every
            // viewing face with independent remote TextMeshPro objects. The old differently
            // coloured glow halo may ride through between characters; the paper underlay stays
            // local to each glyph and preserves a crisp black/parchment hierarchy in the sun.
            if (halo) material.EnableKeyword("UNDERLAY_ON"); else material.DisableKeyword("UNDERLAY_ON");
            material.DisableKeyword("UNDERLAY_INNER");
            // Glow and underlay take the text colour and become transparent when halo is off.
            // Strength 0 gives a glow outer of 0.1, 0.5 gives 0.175 and 1 gives 0.25.
            SetColour("_GlowColor", new Color(colour.r, colour.g, colour.b, halo ? 0.7f : 0f));
            SetFloat("_GlowOffset", 0f);
            SetFloat("_GlowInner", 0.02f);
            SetFloat("_GlowOuter", Mathf.Lerp(0.1f, 0.25f, strength));
            SetFloat("_GlowPower", 0.35f);
            SetColour("_UnderlayColor", new Color(colour.r, colour.g, colour.b, halo ? 0.65f : 0f));
            SetFloat("_UnderlayOffsetX", 0f);
            SetFloat("_UnderlayOffsetY", 0f);
            SetFloat("_UnderlayDilate", 0.04f);
            SetFloat("_UnderlaySoftness", 0.25f);
            label.UpdateMeshPadding();
            // Measures at unit scale and 24 points inside a huge rectangle, so nothing wraps or
            // clips.
            label.transform.localScale = Vector3.one;
            label.fontSize = 24f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.rectTransform.sizeDelta = new Vector2(10000f, 10000f);
            // Measure a reference capital at 24 points and scale it to the declared glyph height.
            label.text = "H"; label.ForceMeshUpdate(true, true);
            // A glyph height of 0.1 with a measured H height of 16 gives a scale of 0.00625. The
            // floor of 0.001 protects against an empty measurement.
            float scale = glyphHeight / Mathf.Max(0.001f, label.textBounds.size.y);
            label.text = text; label.textWrappingMode = TextWrappingModes.Normal;
            // The width is divided by the scale so the wrap width comes out right after scaling:
            // 0.5 / 0.00625 gives 80 units.
            label.rectTransform.sizeDelta = new Vector2(Mathf.Max(0.02f, width) / scale, 10000f);
            label.ForceMeshUpdate(true, true); Bounds bounds = label.textBounds;
            ActualHeight = bounds.size.y * scale; ActualWidth = bounds.size.x * scale;
            label.transform.localScale = Vector3.one * scale;
            // Moves the text so its vertical centre sits on the host's origin; LocalBounds is
            // expressed in the same centred space.
            label.transform.localPosition = new Vector3(0f, -bounds.center.y * scale, 0f);
            LocalBounds = new Bounds(new Vector3(bounds.center.x * scale, 0f, 0f), bounds.size * scale);
        }

        /// <summary>
        /// Properties the current shader lacks are skipped without error.
        /// </summary>
        private void SetFloat(string key, float value) { if (material.HasProperty(key)) material.SetFloat(key, value); }
        private void SetColour(string key, Color value) { if (material.HasProperty(key)) material.SetColor(key, value); }
        /// <summary>
        /// Only the material belongs to this instance; the font assets are shared and are left for
        /// Release.
        /// </summary>
        private void OnDestroy() { if (material) Object.Destroy(material); }
        internal static void Release()
        {
            // Destroys each generated asset's atlas textures, its material and the asset itself.
            // Clearing the bundled-font cache as well makes the next Font call search again.
            foreach (TMP_FontAsset asset in owned.Values)
                if (asset)
                {
                    foreach (Texture2D texture in asset.atlasTextures) if (texture) Object.Destroy(texture);
                    if (asset.material) Object.Destroy(asset.material);
                    Object.Destroy(asset);
                }
            owned.Clear(); native.Clear();
        }
    }
}
