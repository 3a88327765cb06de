// Stand-in for the Unity engine: Graphics, GL, the device (SystemInfo) and settings, and the record of what would be rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ShadowQuality { Disable, All = 2 }
    public enum ColorSpace { Linear = 1 }

    // Host: what the graphics device offers. By default a capable device that is not Direct3D 11.
    public static class DeviceHost
    {
        public static bool ComputeShaders = true, Shaders = true, D3D11 = false, Instancing = true;
        internal static void Reset() { ComputeShaders = true; Shaders = true; D3D11 = false; Instancing = true; }
    }

    public static class SystemInfo
    {
        public static bool supportsComputeShaders => DeviceHost.ComputeShaders;
        public static bool supportsInstancing => DeviceHost.Instancing;
        public static GraphicsDeviceType graphicsDeviceType => DeviceHost.D3D11 ? GraphicsDeviceType.Direct3D11 : GraphicsDeviceType.Vulkan;
        /// <summary>
        /// These answers are fixed here, while Unity asks the actual device: copy support is always
        /// DifferentTypes, and every render texture format is reported as supported.
        /// </summary>
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.DifferentTypes;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        /// <summary>
        /// The usage argument is ignored, and any format other than None counts as supported on any
        /// device.
        /// </summary>
        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) => format != GraphicsFormat.None;
    }

    // The game's defaults: shadows on, a positive shadow distance, linear colour space. The host may change them.
    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        internal static void Reset() { shadows = ShadowQuality.All; shadowDistance = 150f; activeColorSpace = ColorSpace.Linear; }
    }

    public static class Graphics
    {
        static RenderTexture s_faceTarget;
        static CubemapFace s_face = CubemapFace.Unknown;
        internal static CubemapFace ActiveFace => ReferenceEquals(RenderTexture.active, s_faceTarget) ? s_face : CubemapFace.Unknown;
        internal static void Reset() { s_faceTarget = null; s_face = CubemapFace.Unknown; }

        public static void SetRenderTarget(RenderTexture rt) => SetRenderTarget(rt, 0, CubemapFace.Unknown);
        /// <summary>
        /// The mip level is ignored in this stub, so recorded passes cannot tell mips apart, while
        /// Unity binds the mip level it is given.
        /// </summary>
        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face)
        {
            RenderTexture.active = rt; s_faceTarget = rt; s_face = face;
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer) =>
            RenderRecord.Add(new RenderPass("ExecuteCommandBuffer", null, RenderTexture.active, ActiveFace, new (CameraEvent?, CommandBuffer)[] { (null, buffer) }));

        /// <summary>
        /// Nothing is copied here, and srcMip and dstMip are ignored: only a pass naming the source
        /// is recorded, with dstElement cast to a cube face (0 to 5 become the six CubemapFace
        /// values). Unity copies the given element and mip.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) =>
            RenderRecord.Add(new RenderPass("CopyTexture", null, dst, (CubemapFace)dstElement, null, "from " + Fmt.Value(src) + " element " + srcElement));

        public static void CopyBuffer(GraphicsBuffer source, GraphicsBuffer dest)
        {
            if (source.count * source.stride > dest.count * dest.stride) throw new ArgumentException("CopyBuffer: the destination is smaller than the source.");
            dest.data = (Array)source.data?.Clone();
        }
    }

    public static class GL
    {
        static readonly Stack<(Matrix4x4, Matrix4x4)> s_stack = new Stack<(Matrix4x4, Matrix4x4)>();
        static Matrix4x4 s_projection = Matrix4x4.identity;
        public static bool invertCulling { get; set; }
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        public static void LoadProjectionMatrix(Matrix4x4 projection) => s_projection = projection;
        public static void PushMatrix() => s_stack.Push((modelview, s_projection));
        public static void PopMatrix() { if (s_stack.Count > 0) (modelview, s_projection) = s_stack.Pop(); }
        // The matrix as given (OpenGL clip convention).
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) =>
            RenderRecord.Add(new RenderPass("Clear", null, RenderTexture.active, Graphics.ActiveFace, null,
                (clearDepth ? "depth " : "") + (clearColor ? "color " + Fmt.Value(backgroundColor) : "")));

        internal static void Reset() { s_stack.Clear(); s_projection = Matrix4x4.identity; modelview = Matrix4x4.identity; invertCulling = false; }
    }

    // One thing rendered: by a camera (RenderToCubemap), by Graphics/GL directly, or a texture copy.
    public sealed class RenderPass
    {
        public readonly string Kind;        // RenderToCubemap, ExecuteCommandBuffer, Clear, CopyTexture, Dispatch
        public readonly string Camera;      // the rendering camera's name, or null
        public readonly Texture Target;
        public readonly CubemapFace Face;
        public readonly Vector3 Position;   // the eye: the camera's position, or the one GL.modelview puts at the origin
        public readonly IReadOnlyList<(CameraEvent? evt, string buffer, Command[] commands)> Buffers;
        public readonly string Detail;

        internal RenderPass(string kind, Camera camera, Texture target, CubemapFace face, (CameraEvent?, CommandBuffer)[] buffers, string detail = null)
        {
            Kind = kind; Camera = camera?.name; Target = target; Face = face; Detail = detail;
            Position = camera != null ? camera.transform.position : GL.modelview.inverse.MultiplyPoint3x4(Vector3.zero);
            Buffers = (buffers ?? new (CameraEvent?, CommandBuffer)[0]).Select(b => (b.Item1, b.Item2.name, b.Item2.Commands.ToArray())).ToArray();
        }

        public override string ToString()
        {
            var text = new StringBuilder(Kind + (Target == null ? "" : " " + Fmt.Value(Target) + " " + Target.width + "x" + Target.height));
            if (Face != CubemapFace.Unknown) text.Append(" face " + Face);
            if (Camera != null) text.Append(" by '" + Camera + "'");
            if (Kind == "RenderToCubemap" || Kind == "ExecuteCommandBuffer") text.Append(" from " + Fmt.Value(Position));
            if (Detail != null) text.Append(" " + Detail);
            foreach (var b in Buffers) text.Append("\n    " + (b.evt?.ToString() + " ").TrimStart() + "'" + b.buffer + "' (" + b.commands.Length + " commands)");
            return text.ToString();
        }
    }

    // Host: what was rendered this frame (cleared when a frame begins), and printable views of a camera's buffers.
    public static class RenderRecord
    {
        static readonly List<RenderPass> s_passes = new List<RenderPass>();
        public static IReadOnlyList<RenderPass> Passes => s_passes;

        public static string DescribeCamera(Camera camera)
        {
            var text = new StringBuilder("Camera '" + camera.name + "' (" + camera.actualRenderingPath + ", depth texture " + camera.depthTextureMode + ")");
            foreach (var (evt, buffer) in camera.AttachedCommandBuffers)
                text.Append("\n" + evt + ": " + buffer.ToString().Replace("\n", "\n  "));
            return text.ToString();
        }

        public static string DescribeFrame() =>
            s_passes.Count == 0 ? "nothing rendered this frame" : string.Join("\n", s_passes.Select(p => p.ToString()));

        internal static void Add(RenderPass pass) => s_passes.Add(pass);
        internal static void Clear() => s_passes.Clear();
    }

    internal static class RenderingHost
    {
        internal static void BeginFrame() => RenderRecord.Clear();

        internal static void Reset()
        {
            RenderRecord.Clear();
            Shader.s_globalVectors.Clear();
            DeviceHost.Reset();
            QualitySettings.Reset();
            GraphicsSettings.lightsUseLinearIntensity = false;
            RenderTexture.active = null;
            Graphics.Reset();
            GL.Reset();
        }
    }
}

namespace UnityEngine.Rendering
{
    [Flags] public enum CopyTextureSupport { DifferentTypes = 4 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Vulkan = 21 }

    public static class GraphicsSettings
    {
        public static bool lightsUseLinearIntensity { get; set; }
    }
}
