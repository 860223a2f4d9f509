// Stand-in for UnityEngine (rendering): textures with real pixels, PNG through StbImageWriteSharp/StbImageSharp,
// materials and shaders, renderers, cameras (fill their target with the background colour), lights, render settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Texture : Object
    {
        internal Color[] px = new Color[0];
        internal int w, h;
        public int width => w;
        public int height => h;
        internal void Size(int width, int height) { w = width; h = height; px = new Color[Math.Max(0, width * height)]; }
        /// <summary>
        /// Scales by taking the nearest source pixel for each destination pixel, with no filtering;
        /// Unity's Blit draws through a shader that uses the texture's filter mode.
        /// </summary>
        internal static void Copy(Texture src, Texture dst)
        {
            for (int y = 0; y < dst.h; y++)
                for (int x = 0; x < dst.w; x++)
                    dst.px[y * dst.w + x] = src.px[(int)((long)y * src.h / dst.h) * src.w + (int)((long)x * src.w / dst.w)];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and format is only recorded. Pixels are always kept as float Colors,
        /// so an RGB24 texture still holds alpha and full precision, unlike Unity's 8-bit storage.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Size(width, height); }

        static Texture2D white;
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; Fill(white, Color.white); } return white; } }
        internal static void Fill(Texture t, Color c) { for (int i = 0; i < t.px.Length; i++) t.px[i] = c; }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, while Unity clamps or
        /// repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => px[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = c; }
        public Color[] GetPixels() => (Color[])px.Clone();
        public Color32[] GetPixels32() => px.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) => Array.Copy(colors, px, Math.Min(colors.Length, px.Length));
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        /// <summary>
        /// Pixel writes are visible at once because there is no GPU copy, so Apply has nothing to
        /// upload.
        /// </summary>
        public void Apply() { }
        public bool Resize(int width, int height) { Size(width, height); return true; }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = (Texture)RenderTexture.active ?? RenderTexture.ScreenBuffer;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx >= 0 && sy >= 0 && sx < src.w && sy < src.h && dx < w && dy < h) px[dy * w + dx] = src.px[sy * src.w + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        static readonly Texture screen = new Texture();
        internal static Texture ScreenBuffer
        {
            get { if (screen.w != Screen.width || screen.h != Screen.height) screen.Size(Screen.width, Screen.height); return screen; }
        }
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Size(width, height); this.depth = depth; this.format = format; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            lock (pool)
            {
                var rt = pool.FirstOrDefault(r => r.w == width && r.h == height && r.depth == depthBuffer && r.format == format && !r.destroyed);
                if (rt != null) { pool.Remove(rt); return rt; }
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
        }
        /// <summary>
        /// Released buffers stay in the pool until GetTemporary reuses them, with their old pixels
        /// intact. Unity frees temporaries that go unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) lock (pool) if (!pool.Contains(temp)) pool.Add(temp); }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source != null && source.w > 0 && source.h > 0) Texture.Copy(source, (Texture)dest ?? RenderTexture.ScreenBuffer);
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool rgb = tex.format == TextureFormat.RGB24;
            int n = rgb ? 3 : 4, w = tex.w, h = tex.h;
            var data = new byte[w * h * n];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.px[(h - 1 - y) * w + x];
                    int i = (y * w + x) * n;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b;
                    if (!rgb) data[i + 3] = c.a;
                }
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(data, w, h, rgb ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }

        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            // The texture's format is left as it was, although every image is decoded as RGBA.
            // Unity changes the format to match the loaded image.
            tex.Size(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = (y * img.Width + x) * 4;
                    tex.px[(img.Height - 1 - y) * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return true;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>
        {
            ["Unlit/Color"] = new Shader { name = "Unlit/Color" }.Declare("_Color"),
        };
        readonly HashSet<string> props = new HashSet<string>();
        public static Shader Find(string name)
        {
            lock (byName)
            {
                // Any unknown name creates and caches a new empty shader, where Unity's
                // Shader.Find returns null.
                if (!byName.TryGetValue(name, out var s)) byName[name] = s = new Shader { name = name };
                return s;
            }
        }
        /// <summary>Stand-in only: the properties this shader declares; a property set on any material using it is declared too.</summary>
        internal Shader Declare(params string[] names) { lock (props) props.UnionWith(names); return this; }
        internal bool Has(string name) { lock (props) return props.Contains(name); }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source) { shader = source.shader; name = source.name; lock (source.values) foreach (var kv in source.values) values[kv.Key] = kv.Value; }

        public bool HasProperty(string name) { if (shader != null) return shader.Has(name); lock (values) return values.ContainsKey(name); }
        T Get<T>(string name) { lock (values) return values.TryGetValue(name, out var v) && v is T t ? t : default; }
        void Set(string name, object v) { lock (values) values[name] = v; shader?.Declare(name); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color GetColor(string name) => Get<Color>(name);
        public void SetColor(string name, Color c) => Set(name, c);
        public float GetFloat(string name) => Get<float>(name);
        public void SetFloat(string name, float f) => Set(name, f);
        public void SetVector(string name, Vector4 v) => SetColor(name, v);
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetTexture(string name, Texture t) => Set(name, t);
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool[] instanced = new bool[0];
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); instanced = new bool[mats.Length]; } }
        public Material material { get => mats.Length > 0 ? Inst(0) : null; set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Inst(i); return (Material[])mats.Clone(); }
            set => sharedMaterials = value;
        }
        Material Inst(int i)
        {
            if (!instanced[i] && mats[i] != null) { mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" }; instanced[i] = true; }
            return mats[i];
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        float? aspectSet;
        public float aspect { get => aspectSet ?? (float)pixelWidth / pixelHeight; set => aspectSet = value; }

        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();

        /// <summary>
        /// Only clears the target to backgroundColor, whatever clearFlags is set to. No scene
        /// geometry is drawn, unlike Unity's Camera.Render.
        /// </summary>
        public void Render() => Texture2D.Fill((Texture)targetTexture ?? RenderTexture.ScreenBuffer, backgroundColor);
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        internal string state;
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Only the state name is stored, and no animation is ever evaluated.
        /// </summary>
        public void Play(string stateName) => state = stateName;
    }

    public class Font : Object { }

    public static class Screen
    {
        /// <summary>
        /// These sizes are settable here, whereas Unity's Screen.width and height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            lock (builtin)
            {
                // Any path yields an object, created by reflection and cached, and named after the
                // file. Unity only resolves its own built-in resources.
                if (!builtin.TryGetValue(path, out var o)) builtin[path] = o = (T)Activator.CreateInstance(typeof(T), true);
                o.name = Path.GetFileNameWithoutExtension(path);
                return (T)o;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
