// Stand-in for UnityEngine Material, MaterialPropertyBlock, Shader, textures, Sprite, Font, Mesh (plain: hold values).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { ARGB32 = 5 }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly HashSet<string> s_Keywords = new HashSet<string>();

        // A stable id per property name, handed out in the order names are first seen.
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        public static void EnableKeyword(string keyword) => s_Keywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_Keywords.Remove(keyword);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetTexture(int id, Texture value) => values[id] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public Texture GetTexture(int id) => values.TryGetValue(id, out var v) ? v as Texture : null;
        public Vector4 GetVector(int id) => values.TryGetValue(id, out var v) && v is Vector4 c ? c : default;

        internal static void Copy(Dictionary<int, object> from, Dictionary<int, object> to)
        {
            to.Clear();
            foreach (var kv in from) to[kv.Key] = kv.Value;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
            foreach (var kv in source.m_Values) m_Values[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public void SetFloat(int id, float value) => m_Values[id] = value;
        public void SetColor(int id, Color value) => m_Values[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => m_Values[id] = value;

        public float GetFloat(int id) => m_Values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public Color GetColor(int id) => m_Values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        static Texture2D s_Black, s_Normal;
        Color[] m_Pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[width * height];
        }
        /// <summary>
        /// The format and mip chain are ignored in this stub, unlike Unity, which allocates by
        /// them; pixels are always held as Color values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        public static Texture2D blackTexture => s_Black ?? (s_Black = Filled(new Color(0f, 0f, 0f, 0f)));
        public static Texture2D normalTexture => s_Normal ?? (s_Normal = Filled(new Color(0.5f, 0.5f, 1f, 0.5f)));

        static Texture2D Filled(Color c)
        {
            var t = new Texture2D(4, 4);
            for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c;
            return t;
        }

        /// <summary>
        /// This stub always clamps out-of-range coordinates to the edge, while Unity clamps or
        /// repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) =>
            m_Pixels.Length == 0 ? default : m_Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color;
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        /// <summary>
        /// Empty in this stub: Unity's Apply uploads pixel changes to the GPU, while here SetPixel
        /// writes straight into the array that GetPixel reads.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
    }

    public class Sprite : Object
    {
        public Rect rect { get; set; }
        public Texture2D texture { get; set; }
        public float pixelsPerUnit { get; set; } = 100f;
        public Vector2 pivot { get; set; }

        // The sprite's box in its own space (units), as a SpriteRenderer draws it.
        internal Bounds LocalBounds => new Bounds(
            new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
    }

    public class Font : Object
    {
    }

    public class Mesh : Object
    {
    }
}
