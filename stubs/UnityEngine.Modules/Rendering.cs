// Stand-in for the Unity engine's rendering assets: Shader (Shader.Find gives a shader for any name), Material
// (properties, keywords and render queue kept in dictionaries), Texture/Texture2D (pixels kept in memory),
// SkinnedMeshRenderer (bones, root bone, bounds) and the UnityEngine.Rendering enums. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Shaders are cached by name in a static dictionary, and a Material asks its shader for
    /// declared properties and the default render queue. Textures only record their settings, and
    /// Texture2D keeps a pixel array whose length, width times height, SetPixels must match.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new();
        // Property names the shader declares (Material.HasProperty); a found shader declares a colour and a main texture.
        internal readonly HashSet<string> properties = new() { "_Color", "_MainTex" };
        private Shader(string name) { this.name = name; }
        /// <summary>
        /// Always Geometry (2000) here, whatever the shader; in Unity the value comes from the
        /// shader's Queue tag.
        /// </summary>
        public int renderQueue => (int)Rendering.RenderQueue.Geometry;

        /// <summary>
        /// Unity gives null for a name it cannot find; this stub never does for a non-empty name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Loaded.TryGetValue(name, out Shader shader) || !shader) Loaded[name] = shader = new Shader(name);
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new();
        private readonly Dictionary<string, float> floats = new();
        private readonly Dictionary<string, int> ints = new();
        private readonly Dictionary<string, Texture> textures = new();
        private readonly HashSet<string> keywords = new();
        private int queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get => queue >= 0 || !shader ? queue : shader.renderQueue; set => queue = value; }

        public bool HasProperty(string name) => shader && shader.properties.Contains(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Color.white;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetInt(string name, int value) => ints[name] = value;
        public int GetInt(string name) => ints.TryGetValue(name, out int i) ? i : 0;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat; mipmapCount = mipChain ? 1 + (int)Math.Log2(Math.Max(1, Math.Max(width, height))) : 1;
            pixels = new Color[width * height];
        }
        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isReadable { get; private set; } = true;

        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must be width * height.");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
