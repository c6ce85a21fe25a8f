// Stand-in for the Unity engine (not the real engine): Texture, Texture2D, Sprite, Renderer, SpriteRenderer.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width { get { return m_width; } }
        public int height { get { return m_height; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Pixels are kept in a Color[] (row 0 at the bottom, as in Unity).</summary>
    public sealed class Texture2D : Texture
    {
        Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The mipChain argument is ignored, and the texture holds only one level; Unity allocates
        /// a full mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
            format = textureFormat;
            m_pixels = new Color[width * height];
        }

        public TextureFormat format { get; private set; }

        /// <summary>False after Apply(..., makeNoLongerReadable: true).</summary>
        public bool isReadable { get; private set; } = true;

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_pixels.Length)
                throw new ArgumentException("SetPixels: the array must hold width * height colours.");
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])m_pixels.Clone();
        }

        /// <summary>RGBA32: 4 bytes per pixel, rows from the bottom.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            if (data == null || data.Length < m_pixels.Length * 4)
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < m_pixels.Length; i++)
                m_pixels[i] = new Color(data[i * 4] / 255f, data[i * 4 + 1] / 255f, data[i * 4 + 2] / 255f, data[i * 4 + 3] / 255f);
        }

        /// <summary>
        /// Only the readable flag changes here. Unity uploads the pixels to the GPU and, when
        /// updateMipmaps is true, rebuilds the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) isReadable = false;
        }

        void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left, as in Unity.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>pivot is normalised (0..1) over the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if ((object)texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>World-space bounds; a plain Renderer has an empty box at its position.</summary>
        public Bounds bounds { get { return GetBounds(); } }

        internal virtual Bounds GetBounds() { return new Bounds(transform.position, Vector3.zero); }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        internal override Bounds GetBounds()
        {
            Sprite s = sprite;
            if (s == null) return base.GetBounds();
            Vector3 scale = transform.lossyScale;
            float ppu = s.pixelsPerUnit;
            // Only the scale and the sprite's own rect are used, so a rotated renderer keeps an
            // unrotated box; Unity's bounds are the world-space box around the rotated sprite.
            Vector3 size = new Vector3(s.rect.width / ppu * Math.Abs(scale.x), s.rect.height / ppu * Math.Abs(scale.y), 0f);
            Vector3 offset = new Vector3((s.rect.width * 0.5f - s.pivot.x) / ppu * scale.x, (s.rect.height * 0.5f - s.pivot.y) / ppu * scale.y, 0f);
            return new Bounds(transform.position + offset, size);
        }
    }
}

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }
}
