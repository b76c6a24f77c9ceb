// Stand-in for Unity's rendering types (Renderer, Mesh, Material, Shader, textures, fonts) (the host engine); not part of the plugin.
// Nothing is drawn: renderers keep the state the plugin sets and report bounds from their mesh.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderers hold the settings the plugin assigns, and the only thing computed is bounds, taken
    /// from a MeshFilter's mesh. Materials keep their values in a dictionary keyed by property id.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public MotionVectorGenerationMode motionVectorGenerationMode;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        protected virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        // World bounds: the eight corners of the local bounds taken through the transform.
        public Bounds bounds => WorldBounds(transform, LocalBounds);

        internal static Bounds WorldBounds(Transform transform, Bounds local)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Bounds result = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(m.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z)));
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter && filter.sharedMesh ? filter.sharedMesh.bounds : base.LocalBounds;
            }
        }
    }

    /// <summary>
    /// Line and particle renderers give zero-size bounds at the transform's origin here, while
    /// Unity's enclose the line points or the particles.
    /// </summary>
    public sealed class LineRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;

        /// <summary>
        /// Every primitive other than Plane and Quad gets unit bounds here, while Unity's capsule
        /// and cylinder meshes are two units tall.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type) => new Mesh
        {
            name = type.ToString(),
            bounds = new Bounds(Vector3.zero, type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) :
                type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one)
        };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new();
        private static readonly Dictionary<string, Shader> byName = new();
        internal readonly HashSet<int> properties = new();

        // A shader declares the properties its materials have; the host declares the game's own shaders.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            foreach (string property in properties) this.properties.Add(PropertyToID(property));
            byName[name] = this;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public static Shader Find(string name) => byName.TryGetValue(name, out Shader shader) && shader ? shader : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new();
        private readonly HashSet<string> keywords = new();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<int, object> value in source.values) values[value.Key] = value.Value;
            keywords.UnionWith(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(int id) => shader && shader.properties.Contains(id);
        public bool HasProperty(string property) => HasProperty(Shader.PropertyToID(property));
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string property, float value) => SetFloat(Shader.PropertyToID(property), value);
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetColor(string property, Color value) => SetColor(Shader.PropertyToID(property), value);
        public Color GetColor(string property) => values.TryGetValue(Shader.PropertyToID(property), out object v) && v is Color c ? c : Color.white;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        internal void Resize(int newWidth, int newHeight) { width = newWidth; height = newHeight; }
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
    }
}
