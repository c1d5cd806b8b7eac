// Stand-in for Unity's rendering types (UnityEngine): meshes, the game's HDRP shaders, materials, textures and PNG
// loading, renderers, cameras and animators, written from the project's calls. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        int[] _triangles = new int[0];
        IndexFormat _indexFormat;

        public Mesh() { name = ""; }
        internal Mesh Copy() => new Mesh { name = name, _indexFormat = _indexFormat, _vertices = _vertices, _normals = _normals, _uv = _uv, _triangles = _triangles, bounds = bounds };

        public IndexFormat indexFormat
        {
            get => _indexFormat;
            set
            {
                if (value == IndexFormat.UInt16 && _vertices.Length > 65535) { Debug.LogError("Mesh '" + name + "': 16-bit indices cannot address " + _vertices.Length + " vertices."); return; }
                _indexFormat = value;
            }
        }
        // Getters hand out copies, as Unity's do.
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                value ??= new Vector3[0];
                if (_indexFormat == IndexFormat.UInt16 && value.Length > 65535) { Debug.LogError("Mesh '" + name + "': " + value.Length + " vertices need indexFormat UInt32."); return; }
                _vertices = (Vector3[])value.Clone();
            }
        }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Channel(value, "normals") ?? _normals; }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Channel(value, "uv") ?? _uv; }
        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                value ??= new int[0];
                if (value.Length % 3 != 0) { Debug.LogError("Failed setting triangles: the index count " + value.Length + " is not a multiple of 3."); return; }
                int limit = _indexFormat == IndexFormat.UInt16 ? Math.Min(_vertices.Length, 65536) : _vertices.Length;
                if (value.Any(i => i < 0 || i >= limit)) { Debug.LogError("Failed setting triangles: some indices reference out of bounds vertices (vertex count " + _vertices.Length + ")."); return; }
                _triangles = (int[])value.Clone();
            }
        }
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }

        // Null (and an error) when the array does not match the vertex count.
        T[] Channel<T>(T[] value, string channel)
        {
            value ??= new T[0];
            if (value.Length == 0 || value.Length == _vertices.Length) return (T[])value.Clone();
            Debug.LogError("Mesh." + channel + " is out of bounds: it needs as many entries as Mesh.vertices.");
            return null;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex; shared positions on split vertices are not merged.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
    }

    public sealed class Shader : Object
    {
        // The game's HDRP shaders, all with the same properties here; anything else is not in the build.
        static readonly string[] Properties = { "_BaseColor", "_BaseColorMap", "_UnlitColor", "_UnlitColorMap", "_EmissiveColor", "_AlphaCutoffEnable", "_AlphaCutoff", "_CullMode", "_DoubleSidedEnable" };
        static readonly Dictionary<string, Shader> Known = new[] { "HDRP/Lit", "HDRP/Unlit" }.ToDictionary(n => n, n => new Shader { name = n });
        internal readonly HashSet<string> properties = new HashSet<string>(Properties);

        Shader() { }
        public static Shader Find(string name) => name != null && Known.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
            name = "";
            if (HasProperty("_BaseColor")) values["_BaseColor"] = Color.white;
            if (HasProperty("_UnlitColor")) values["_UnlitColor"] = Color.white;
        }
        internal Material(Material source) : this(source.shader)
        {
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);

        // Setting an unknown property is kept silently; reading one logs an error, as Unity does.
        T Get<T>(string property, string kind)
        {
            if (values.TryGetValue(property, out object v) && v is T t) return t;
            if (!HasProperty(property)) Debug.LogError("Material '" + name + "' with Shader '" + shader?.name + "' doesn't have a " + kind + " property '" + property + "'");
            return default;
        }
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, "texture");
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Get<Color>(name, "color");
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => Get<float>(name, "float");
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public enum TextureFormat { RGBA32, ARGB32, RGB24 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal byte[] pixels; // RGBA, rows from the top, after LoadImage
        public TextureFormat format { get; internal set; }
        public bool isReadable { get; internal set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive: " + width + "x" + height);
            this.width = width; this.height = height; format = textureFormat; name = "";
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG/JPG data into the texture, resizing it to the image; false if the data does not decode.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image?.Data == null) return false;
            tex.width = image.Width; tex.height = image.Height; tex.pixels = image.Data;
            tex.format = TextureFormat.RGBA32; tex.isReadable = !markNonReadable;
            return true;
        }
    }

    public class Renderer : Component
    {
        Material _shared;
        [NonSerialized] bool _instanced; // a clone makes its own copy again

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _shared; set { _shared = value; _instanced = false; } }
        // The first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (_shared != null && !_instanced) { _shared = new Material(_shared) { name = _shared.name + " (Instance)" }; _instanced = true; }
                return _shared;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        Mesh _shared;
        [NonSerialized] bool _instanced; // a clone makes its own copy again

        public Mesh sharedMesh { get => _shared; set { _shared = value; _instanced = false; } }
        // The first read gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (_shared != null && !_instanced) { _shared = _shared.Copy(); _shared.name += " Instance"; _instanced = true; }
                return _shared;
            }
            set => sharedMesh = value;
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
    }

    public class RuntimeAnimatorController : Object { }

    public sealed class Animator : Behaviour
    {
        internal string state; // last state asked for

        public bool applyRootMotion { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(stateName);
        public void Play(string stateName)
        {
            if (runtimeAnimatorController == null) { Debug.LogWarning("Animator is not playing an AnimatorController"); return; }
            state = stateName;
        }
    }
}
