// Stand-in for the Unity engine: textures (Texture, RenderTexture, Cubemap) and their formats. Nothing holds pixels on a GPU.
using System;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, RFloat = 14, RGFloat = 12, R8 = 16 }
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
        public RenderTexture(int width, int height, int depth, GraphicsFormat format, int mipCount)
        {
            this.width = width; this.height = height; this.depth = depth; graphicsFormat = format; this.mipCount = mipCount;
        }

        public int depth { get; set; }
        public int mipCount { get; }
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
        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = height = width; this.format = format; dimension = TextureDimension.Cube;
        }

        public TextureFormat format { get; }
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
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 8, R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32A32_SFloat = 52 }
    public enum FormatUsage { Sample = 0, Linear = 1, Sparse = 2, Render = 3, Blend = 4, GetPixels = 5, SetPixels = 6 }
}
