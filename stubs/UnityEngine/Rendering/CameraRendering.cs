// Stand-in for the Unity engine: the Camera's rendering members. Command buffers are kept per event; RenderToCubemap records what it would render.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { SolidColor = 2 }
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }

    public partial class Camera
    {
        // Attached buffers in the order they were added, each with its event.
        readonly List<(CameraEvent evt, CommandBuffer buffer)> _buffers = new List<(CameraEvent, CommandBuffer)>();

        public DepthTextureMode depthTextureMode { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        // The player settings' path is Forward.
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            _buffers.Add((evt, buffer));
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.RemoveAll(b => b.evt == evt && b.buffer == buffer);

        // Host: every attached buffer with its event, in the order they were added.
        public IReadOnlyList<(CameraEvent evt, CommandBuffer buffer)> AttachedCommandBuffers => _buffers;

        // Renders the faces in faceMask (bit i = CubemapFace i) into a created, square cube texture: each face is recorded
        // with the camera's pose and the buffers attached at that time.
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask = 63)
        {
            if (cubemap == null || !cubemap.IsCreated() || cubemap.width != cubemap.height
                || cubemap.dimension != TextureDimension.Cube) return false;
            for (int face = 0; face < 6; face++)
                if ((faceMask & 1 << face) != 0)
                    RenderRecord.Add(new RenderPass("RenderToCubemap", this, cubemap, (CubemapFace)face,
                        _buffers.Select(b => ((CameraEvent?)b.evt, b.buffer)).ToArray()));
            return true;
        }
    }
}
