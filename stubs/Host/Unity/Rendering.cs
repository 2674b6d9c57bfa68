/*
 * Stand-in for Unity's rendering types as plain data: Shader (a name and its property names, found
 * by Shader.Find once a host part registers it), Material and MaterialPropertyBlock (values kept in
 * dictionaries), Texture2D (a pixel array), Sprite, Mesh, MeshFilter, the renderers, Light, Camera,
 * AudioSource and Animator, and the UnityEngine.Rendering enums. Nothing is drawn.
 */
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CullMode { Off }
    public enum BlendMode { One = 1 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }
    [System.Flags]
    public enum MaterialGlobalIlluminationFlags { RealtimeEmissive = 1, EmissiveIsBlack = 4 }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        // Property name -> is a texture.
        private readonly Dictionary<string, bool> m_properties = new Dictionary<string, bool>();
        private Shader(string name) { u_name = name; }

        /// <summary>
        /// Every shader reports 2000 here, whatever it declares. In Unity the queue comes from the
        /// shader itself.
        /// </summary>
        public int renderQueue { get; } = 2000;
        public static Shader Find(string name) => name != null && s_shaders.TryGetValue(name, out var s) ? s : null;

        // Host only: declares a shader and its properties. "_Name:2D" marks a texture property, and a
        // bare name ending in Tex, Map or Texture is taken as one too.
        public static Shader Register(string name, params string[] properties)
        {
            if (!s_shaders.TryGetValue(name, out var s)) s_shaders[name] = s = new Shader(name);
            foreach (var p in properties)
            {
                int i = p.IndexOf(':');
                string n = i < 0 ? p : p.Substring(0, i);
                s.m_properties[n] = i >= 0 ? p.Substring(i + 1) is "2D" or "Texture" : n.EndsWith("Tex") || n.EndsWith("Map") || n.EndsWith("Texture");
            }
            return s;
        }

        internal bool Has(string property) => m_properties.ContainsKey(property);
        internal string[] TextureProperties()
        {
            var list = new List<string>();
            foreach (var kv in m_properties) if (kv.Value) list.Add(kv.Key);
            return list.ToArray();
        }
    }

    public class Material : Object
    {
        private Shader m_shader;
        private int m_queue = -1;
        private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private List<string> m_keywords = new List<string>();

        public Material(Shader shader) { m_shader = shader; }
        public Material(Material source)
        {
            m_shader = source.m_shader;
            u_name = source.u_name;
            m_queue = source.m_queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_vectors = new Dictionary<string, Vector4>(source.m_vectors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_keywords = new List<string>(source.m_keywords);
        }

        public Shader shader => m_shader;
        public int renderQueue { get => m_queue >= 0 ? m_queue : m_shader != null ? m_shader.renderQueue : 2000; set => m_queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public string[] shaderKeywords => m_keywords.ToArray();
        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        public bool HasProperty(string name) => m_shader != null && m_shader.Has(name);
        public Color GetColor(string name) => m_colors.TryGetValue(name, out var v) ? v : default;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var v) ? v : null;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public string[] GetTexturePropertyNames() => m_shader != null ? m_shader.TextureProperties() : new string[0];

        // Tiling and offset live in the "<name>_ST" vector (scale xy, offset zw), as in Unity.
        private Vector4 ST(string name) => m_vectors.TryGetValue(name + "_ST", out var v) ? v : new Vector4(1f, 1f, 0f, 0f);
        public void SetTextureScale(string name, Vector2 s) { var v = ST(name); m_vectors[name + "_ST"] = new Vector4(s.x, s.y, v.z, v.w); }
        public void SetTextureOffset(string name, Vector2 o) { var v = ST(name); m_vectors[name + "_ST"] = new Vector4(v.x, v.y, o.x, o.y); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public void Clear() => m_values.Clear();
        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetVector(string name, Vector4 value) => m_values[name] = value;
        public void SetTexture(string name, Texture value) => m_values[name] = value;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;
        private static Texture2D s_white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// Only the size is used. textureFormat and mipChain are ignored here, unlike Unity, where
        /// they choose the pixel format and whether mipmaps are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            m_pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white is null)
                {
                    s_white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < 16; i++) s_white.m_pixels[i] = Color.white;
                }
                return s_white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length) throw new System.ArgumentException("SetPixels: wrong number of pixels");
            colors.CopyTo(m_pixels, 0);
        }
        /// <summary>
        /// Does nothing in this stub, because SetPixel and SetPixels already write the stored
        /// pixels. In Unity, Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Ignores every argument and returns a blank sprite, unlike Unity, which builds the sprite
        /// from the texture area, pivot and pixels per unit given.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite();
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Color[] m_colors = new Color[0];
        private Vector2[] m_uv = new Vector2[0];
        private int[] m_triangles = new int[0];

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])m_triangles.Clone(); set => m_triangles = (int[])value.Clone(); }
        public void SetVertices(List<Vector3> v) => m_vertices = v.ToArray();
        public void SetColors(List<Color> c) => m_colors = c.ToArray();
        /// <summary>
        /// Only channel 0 is kept. Unity also stores the other UV channels, which are dropped here.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh index is ignored, and the list replaces the single triangle array, whereas
        /// Unity sets the triangles of that submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => m_triangles = t.ToArray();

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Nothing reads normals here.
        public void RecalculateNormals() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        [System.NonSerialized] private MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                m_materials = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1];
                m_materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal Bounds MeshBounds(Mesh mesh) => mesh != null ? transform.ToWorld(mesh.bounds) : new Bounds(transform.position, Vector3.zero);

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_block != null) foreach (var kv in m_block.m_values) properties.m_values[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block = properties == null ? null : new MaterialPropertyBlock();
            if (properties != null) foreach (var kv in properties.m_values) m_block.m_values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds => MeshBounds(GetComponent<MeshFilter>()?.sharedMesh);
    }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { public Gradient colorGradient { get; set; } = new Gradient(); }
    public class LineRenderer : Renderer { public Gradient colorGradient { get; set; } = new Gradient(); }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        // The first live, enabled camera on an active object.
        public static Camera main
        {
            get
            {
                // No tag is checked, so any camera can be returned, unlike Unity, which returns
                // the first enabled camera tagged MainCamera.
                foreach (var o in u_all)
                    if (o is Camera c && !c.u_destroyed && c.isActiveAndEnabled) return c;
                return null;
            }
        }
    }

    public class AudioSource : Behaviour
    {
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, float> m_params = new Dictionary<string, float>();
        /// <summary>
        /// Any name is stored here, even one no controller declares. Unity warns that such a
        /// parameter does not exist and keeps nothing.
        /// </summary>
        public void SetBool(string name, bool value) => m_params[name] = value ? 1f : 0f;
        public bool GetBool(string name) => m_params.TryGetValue(name, out var v) && v != 0f;
    }
}
