// Stand-in for the engine's textures, materials and immediate-mode GUI (UnityEngine): nothing is
// drawn; each OnGUI pass records the labels' texts and the drawn textures' sizes in GUI.labels and
// GUI.textures, for the host and the tests to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        internal Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); }

        public static Texture2D whiteTexture { get { return white ?? (white = new Texture2D(4, 4)); } }

        internal void Reinitialize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }

        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }

        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool Create() { return true; }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG header; false for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data.Length < 24) return false;
            // Only PNG is read here; Unity's LoadImage also accepts JPG.
            for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) return false;
            tex.Reinitialize(BigEndian(data, 16), BigEndian(data, 20));
            if (markNonReadable) tex.pixels = null;
            return true;
        }

        private static int BigEndian(byte[] b, int at) { return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a shader here; Unity's Shader.Find returns null for a name it can't find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    /// <summary>Knows the properties that have been set on it, and no others.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader) { }

        public int renderQueue { get; set; }

        /// <summary>
        /// Unity answers from the properties the shader declares, so there a property exists before
        /// it is set.
        /// </summary>
        public bool HasProperty(string name) { return properties.ContainsKey(name); }

        public void SetInt(string name, int value) { properties[name] = value; }

        public void SetFloat(string name, float value) { properties[name] = value; }

        public void SetColor(string name, Color value) { properties[name] = value; }

        public void SetOverrideTag(string tag, string value) { }
    }

    public static class Graphics
    {
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { GUI.Record(texture, mat); }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle() { normal = new GUIStyleState(); }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
        }

        public GUIStyleState normal { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>The texts of the labels of the last OnGUI pass, in order.</summary>
        public static readonly List<string> labels = new List<string>();

        /// <summary>Each texture drawn in the last OnGUI pass as "WxH", with " material" when drawn through one.</summary>
        public static readonly List<string> textures = new List<string>();

        public static Color color = Color.white;

        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { labels.Add(text); }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true)
        {
            Record(image, null);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { Record(image, null); }

        internal static void Record(Texture texture, Material mat)
        {
            textures.Add(texture.width + "x" + texture.height + (mat == null ? "" : " " + mat.name));
        }

        internal static void BeginPass()
        {
            labels.Clear();
            textures.Clear();
        }
    }
}
