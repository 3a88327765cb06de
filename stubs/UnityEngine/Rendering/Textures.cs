// Stand-in for the Unity engine: textures (Texture, RenderTexture, Cubemap) and their formats. Nothing holds pixels on a GPU.
using System;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, RFloat = 18 }
    public enum RenderTextureFormat { ARGB32 = 0, R8 = 16 }
    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class RenderTexture : Texture
    {
        bool _created;
        /// <summary>
        /// depth and mipCount are ignored: unlike Unity, this texture keeps no depth buffer or mip
        /// count, and useMipMap stays false.
        /// </summary>
        public RenderTexture(int width, int height, int depth, GraphicsFormat format, int mipCount)
        {
            this.width = width; this.height = height; graphicsFormat = format;
        }

        public GraphicsFormat graphicsFormat { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public static RenderTexture active { get; set; }

        public bool Create() { _created = width > 0 && height > 0 && this != null; return _created; }
        // A destroyed texture compares equal to null, so it is no longer created either.
        public bool IsCreated() => _created && this != null;
        public void Release() => _created = false;
        public override string ToString() => $"'{name}' {width}x{height} {dimension} {graphicsFormat}";
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] _faces = new Color[6][];
        /// <summary>
        /// format and mipChain are ignored: unlike Unity, this cubemap records no texture format
        /// and no mip levels.
        /// </summary>
        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = height = width; dimension = TextureDimension.Cube;
        }

        bool isReadable = true;

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            _faces[(int)face] = (Color[])colors.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Tex2D = 2, Cube = 4 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R32_SFloat = 49, R32G32_SFloat = 50 }
    public enum FormatUsage { Sample = 0, Render = 3 }
}
