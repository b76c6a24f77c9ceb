/*
 * Builds a texture and a sprite from a PNG embedded in the plugin assembly on the first Apply,
 * reuses that one sprite for every later image, and frees both in Release, after which the next
 * Apply rebuilds them.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicMotionShared
{
    /// <summary>
    /// Puts the editor icon, a PNG embedded in the plugin, on an editor's image. The texture and
    /// sprite are made on first use and kept until Release.
    /// </summary>
    internal static class EditorBranding
    {
        private static Texture2D texture;
        private static Sprite sprite;

        internal static bool Apply(Image image)
        {
            if (!image) return false;
            if (!sprite)
            {
                Assembly assembly = typeof(EditorBranding).Assembly;
                // Matches by suffix so the assembly's name prefix doesn't matter; without a match
                // the image is left unchanged.
                string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("EditorIcon.png"));
                if (resource == null) return false;
                byte[] bytes;
                using (Stream stream = assembly.GetManifestResourceStream(resource))
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    bytes = copy.ToArray();
                }
                // Frees a texture left behind when only the sprite was destroyed.
                Release();
                texture = new Texture2D(2, 2) { name = "EditorIcon" };
                // LoadImage resizes the 2x2 placeholder to the PNG's size; on failure both are
                // cleared so the next call tries again.
                if (!texture.LoadImage(bytes)) { Release(); return false; }
                sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            image.sprite = sprite;
            return true;
        }

        internal static void Release()
        {
            if (sprite) Object.Destroy(sprite);
            if (texture) Object.Destroy(texture);
            sprite = null;
            texture = null;
        }
    }
}
