// Stand-in for Unity's rendering assets (UnityEngine): Texture2D with readable pixels, Sprite, Shader with property
// ids, Material with named colour properties, and the enums the UI uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored, so there are never any mip levels. Unity allocates a full mip chain
        /// when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        /// <summary>Pixels row by row from the bottom row up, as in Unity.</summary>
        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])_pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException($"SetPixels32 needs {_pixels.Length} colours for a {width}x{height} texture.");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            // Unity's Apply uploads the pixel changes to the GPU and rebuilds the mips when
            // updateMipmaps is true. Here nothing is uploaded and updateMipmaps has no effect;
            // only makeNoLongerReadable changes state.
            if (makeNoLongerReadable) _readable = false;
        }

        private void CheckReadable()
        {
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
        }

        internal void Load(int w, int h, Color32[] pixels, TextureFormat textureFormat, bool markNonReadable)
        {
            width = w;
            height = h;
            _pixels = pixels;
            format = textureFormat;
            _readable = !markNonReadable;
        }

        private void Resize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color32[w * h];
        }

        internal override void OnCloned(Dictionary<Object, Object> map) => _pixels = (Color32[])_pixels.Clone();
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner, as in Unity.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException($"Sprite rect {rect} lies outside the {texture.width}x{texture.height} texture.");
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = Vector2.Scale(pivot, rect.size),
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        private Shader() { }

        /// <summary>The shader of that name; the stand-in has every shader, made on first use.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Shader found = Resources.Load<Shader>(name);
            // Unity returns null for a name it has no shader for. Here an unknown name always
            // gives a shader, and each call makes a new Shader object, so two lookups of the same
            // missing name are not the same object.
            return found != null ? found : new Shader { name = name };
        }

        /// <summary>Ids are stable for the whole process, as in Unity.</summary>
        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id))
                {
                    id = _ids.Count + 1;
                    _ids[name] = id;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        private Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy with the source's shader, name and properties.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<int, Color>(source._colors);
        }

        public Shader shader { get; set; }

        /// <summary>
        /// This is true only after SetColor stored that id, whatever the shader. Unity asks the
        /// material's shader, so in Unity a property the shader declares counts even before any
        /// value is set, and a property it does not declare does not count.
        /// </summary>
        public bool HasProperty(int nameID) => _colors.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        internal override void OnCloned(Dictionary<Object, Object> map) => _colors = new Dictionary<int, Color>(_colors);
    }
}
