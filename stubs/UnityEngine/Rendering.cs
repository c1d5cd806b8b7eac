// Stand-in for Unity's rendering types (UnityEngine): meshes, the game's HDRP shaders, materials, textures and PNG
// loading, renderers, cameras and animators, written from the project's calls. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Meshes, materials, textures and animators only hold what is assigned; nothing is uploaded,
    /// drawn or played.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Unity's mesh array getters return copies, and its triangles setter rejects out-of-range
        /// indices and recalculates bounds. Here the stored arrays are shared, nothing is checked,
        /// and bounds change only through RecalculateBounds.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex; shared positions on split vertices are not merged.
        public void RecalculateNormals()
        {
            Vector3[] v = vertices, n = new Vector3[v.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2];
                Vector3 face = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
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
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Shader shader { get; set; }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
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

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; name = "";
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG data into the texture, resizing it to the image; false if the data does not decode.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.width = image.Width; tex.height = image.Height; tex.pixels = image.Data;
            return true;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Camera : Behaviour { }

    public class RuntimeAnimatorController : Object { }

    public sealed class Animator : Behaviour
    {
        internal string state; // last state cross-faded to

        public bool applyRootMotion { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Only records the name, without checking that the controller has such a state, whereas
        /// Unity warns about an unknown state.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => state = stateName;
    }
}
