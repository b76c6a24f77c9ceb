// Stand-in for TextMesh Pro (TMPro, with GlyphRenderMode of UnityEngine.TextCore.LowLevel) (the host engine's
// text package); not part of the plugin. Nothing is drawn: text bounds come plainly from the font size and the
// characters.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDF, SDFAA }
}

namespace TMPro
{
    public enum AtlasPopulationMode { Static, Dynamic }
    public enum TextAlignmentOptions { MidlineLeft, Midline, MidlineRight }
    public enum TextOverflowModes { Overflow }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object
    {
        private readonly HashSet<char> characters = new();
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Font sourceFontFile { get; private set; }
        public Material material { get; set; }
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public Texture2D atlasTexture => atlasTextures.FirstOrDefault();

        /// <summary>
        /// The sampling point size, atlas padding, render mode and multi-atlas flag are ignored in
        /// this stub, whereas TextMesh Pro uses them to build the atlas and render glyphs.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
            => new()
            {
                sourceFontFile = font, atlasPopulationMode = atlasPopulationMode,
                material = new Material(Shader.Find("TextMeshPro/Distance Field")),
                atlasTextures = new[] { new Texture2D(atlasWidth, atlasHeight) }
            };

        public bool HasCharacters(string text) => text.All(characters.Contains);

        // A dynamic asset takes every character it is asked for; a static one keeps what it has.
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            if (atlasPopulationMode == AtlasPopulationMode.Dynamic) this.characters.UnionWith(characters);
            missingCharacters = new string(characters.Where(c => !this.characters.Contains(c)).Distinct().ToArray());
            return missingCharacters.Length == 0;
        }
    }

    public abstract class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public bool extraPadding { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextAlignmentOptions alignment { get; set; }
        /// <summary>
        /// This does nothing in this stub, whereas TextMesh Pro regenerates the text geometry here.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        /// <summary>
        /// This is empty in this stub, whereas TextMesh Pro recomputes the text mesh's padding.
        /// </summary>
        public void UpdateMeshPadding() { }

        // Every character is half the font size wide and every line the font size high; wrapping breaks
        // lines at the rect's width.
        public Bounds textBounds
        {
            get
            {
                if (string.IsNullOrEmpty(text)) return new Bounds();
                float advance = fontSize * 0.5f, width = rectTransform.rect.width;
                int perLine = textWrappingMode == TextWrappingModes.Normal && width >= advance ? Mathf.FloorToInt(width / advance) : int.MaxValue;
                string[] lines = text.Split('\n');
                int rows = lines.Sum(l => Mathf.Max(1, Mathf.CeilToInt(l.Length / (float)perLine)));
                int columns = lines.Max(l => Mathf.Min(l.Length, perLine));
                return new Bounds(Vector3.zero, new Vector3(columns * advance, rows * fontSize, 0f));
            }
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }
}
