// Stand-in for the Unity engine: renderers, mesh filters, materials (properties stored and read
// back), shaders, textures (PNG decoded by StbImageSharp) and lights. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Shader standard = new Shader { name = "Standard" };
        internal static readonly HashSet<string> properties = new HashSet<string> { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_BumpMap", "_BumpScale", "_EmissionColor", "_EmissionMap" };
        /// <summary>
        /// Here only the name Standard is found and any other name gives null, whereas Unity also
        /// finds the other shaders in the build.
        /// </summary>
        public static Shader Find(string name) => name == "Standard" ? standard : null;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            values = new Dictionary<string, object>(source.values);
            offsets = new Dictionary<string, Vector2>(source.offsets);
            keywords = new HashSet<string>(source.keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        /// <summary>
        /// Here this is true for the fixed Standard names or any value already set, whatever the
        /// shader. In Unity only the shader's own properties count.
        /// </summary>
        public bool HasProperty(string property) => Shader.properties.Contains(property) || values.ContainsKey(property);
        public void SetFloat(string property, float value) => values[property] = value;
        public float GetFloat(string property) => values.TryGetValue(property, out object v) ? (float)v : 0f;
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out object v) ? (Color)v : Color.white;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out object v) ? (Texture)v : null;
        public void SetTextureOffset(string property, Vector2 value) => offsets[property] = value;
        public Vector2 GetTextureOffset(string property) => offsets.TryGetValue(property, out Vector2 v) ? v : Vector2.zero;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        byte[] pixels;
        public bool linear { get; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        { this.width = width; this.height = height; this.linear = linear; pixels = new byte[width * height * 4]; }
        /// <summary>Decodes a PNG or JPEG, resizing the texture to the image; false on bad data.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = image.Width; height = image.Height; pixels = image.Data;
                return true;
            }
            catch (System.Exception) { return false; }
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public LightShadows shadows { get; set; }
    }
}
