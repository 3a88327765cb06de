/*
 * Renders the shadow cubemaps for one point light in two passes, one for the board and one for
 * miniatures. Each face is chosen by a six-bit mask whose bit i is CubemapFace i. Render records a
 * floor draw, renders the requested board faces and then calls RefreshMiniatures.
 * RefreshMiniatures has MiniatureCasters.Record fill per-face buffers and renders only the faces
 * that received casters. On Direct3D 11 the faces are drawn immediately with hand-built view and
 * projection matrices, optionally through a scratch texture. Elsewhere the shared camera is posed
 * per face and RenderToCubemap runs with that face's buffers attached.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TSDynamicLights.Rendering
{
    /// <summary>
    /// Records and renders the six faces of a shadow cubemap. Direct3D 11 draws each
    /// face directly; other backends render through the camera with command buffers.
    /// </summary>
    internal sealed class CubemapFaceCommands : IDisposable
    {
        /// <summary>Faces of a cubemap, and the bytes of one indirect draw: five 32-bit arguments.</summary>
        public const int CubeFaceCount = 6;
        public const int IndirectArgsStride = 20;

        /// <summary>
        /// Shader property IDs: the transform buffer and per-face offset read by AddMesh draws, and
        /// the camera position that the direct path overrides while drawing.
        /// </summary>
        private static readonly int MasterTransforms = Shader.PropertyToID("TS_Zone_MasterTransformBuffer");
        private static readonly int CameraPosition = Shader.PropertyToID("_WorldSpaceCameraPos");
        private static readonly int MeshOffset = Shader.PropertyToID("TS_Zone_AssetMeshRendererOffset");

        /// <summary>
        /// Per-face view basis for the direct path, in CubemapFace order (+X, -X, +Y, -Y, +Z, -Z).
        /// Back is opposite the viewing direction because view space looks down -Z, so face 0 has
        /// Back = left and looks along +X.
        /// </summary>
        private static readonly Vector3[] Right = { Vector3.back, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, Vector3.left };
        private static readonly Vector3[] Up = { Vector3.down, Vector3.down, Vector3.forward, Vector3.back, Vector3.down, Vector3.down };
        private static readonly Vector3[] Back = { Vector3.left, Vector3.right, Vector3.down, Vector3.up, Vector3.back, Vector3.forward };
        /// <summary>
        /// Camera rotations for the camera path, in the same face order; Euler(0, 90, 0) turns the
        /// camera's forward from +Z to +X for face 0.
        /// </summary>
        private static readonly Quaternion[] Rotations =
        {
            Quaternion.Euler(0f, 90f, 0f),
            Quaternion.Euler(0f, -90f, 0f),
            Quaternion.Euler(-90f, 0f, 0f),
            Quaternion.Euler(90f, 0f, 0f),
            Quaternion.identity,
            Quaternion.Euler(0f, -180f, 0f)
        };

        /// <summary>
        /// Holds the single floor draw, re-recorded on every Render call and shared by all faces
        /// that keep the floor.
        /// </summary>
        private readonly CommandBuffer _floor = new CommandBuffer { name = "Dynamic lights floor" };
        /// <summary>
        /// One buffer per face, cleared only for the requested faces before miniatures are
        /// recorded.
        /// </summary>
        private readonly CommandBuffer[] _miniatures = new CommandBuffer[CubeFaceCount];

        /// <summary>
        /// True when faces are rendered through the camera. False on Direct3D 11,
        /// where the faces are drawn directly.
        /// </summary>
        public bool UsesCamera { get; } = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11;

        /// <summary>
        /// All six miniature buffers exist from construction, so RefreshMiniatures, the direct path
        /// and Dispose can index any face without null checks.
        /// </summary>
        public CubemapFaceCommands()
        {
            for (int face = 0; face < _miniatures.Length; face++)
                _miniatures[face] = new CommandBuffer { name = "Dynamic lights miniature face " + face };
        }

        /// <summary>
        /// Records one indirect draw of the mesh into each of the six face buffers.
        /// </summary>
        public static void AddMesh(CommandBuffer[] faces, MaterialPropertyBlock properties, Mesh mesh, int submesh, Material material, int shaderPass, int rendererIndex, int offset, int faceStride, ComputeBuffer transforms, GraphicsBuffer args)
        {
            // Clearing first drops values left by an earlier mesh before the transform buffer is
            // bound for all six draws.
            properties.Clear();
            properties.SetBuffer(MasterTransforms, transforms);
            for (int face = 0; face < CubeFaceCount; face++)
            {
                // Each face reads its own slice of the transform buffer; offset 10 with faceStride
                // 4 gives face 3 the offset 22.
                properties.SetInt(MeshOffset, offset + face * faceStride);
                // The argument offset is in bytes: 20 bytes hold five 32-bit indirect arguments, six
                // draws per renderer, so rendererIndex 2 and face 3 read at (2 * 6 + 3) * 20 = 300.
                faces[face].DrawMeshInstancedIndirect(mesh, submesh, material, shaderPass, args, (rendererIndex * CubeFaceCount + face) * IndirectArgsStride, properties);
            }
        }

        /// <summary>
        /// Render the requested cubemap faces. The caller provides the prepared command buffers;
        /// this method owns the camera/box transform lifetime.
        /// </summary>
        public int Render(Camera camera, Vector3 eye, float range, RenderTexture boardTarget, RenderTexture boardDepth,
            Mesh floor, Material floorMaterial, int floorPass, int faceMask, CommandBuffer[] boardFaces,
            MiniatureCasters minis, LightEntry light, Material miniatureMaterial,
            Func<RenderTexture> ensureMiniatureTarget, Func<int, RenderTexture> getDepthForSize)
        {
            // An empty mask renders nothing, miniatures included, and reports no miniature faces.
            if (faceMask == 0)
                return 0;
            _floor.Clear();
            bool hasFloor = floor != null;
            // Starts with all six faces receiving the floor, then drops one. With the eye above
            // 0.05 the +Y face (bit 2) is dropped, and below -1.05 the -Y face (bit 3) is dropped.
            // Between those heights every face keeps the floor.
            int floorFaceMask = 0x3F;
            if (hasFloor)
            {
                if (eye.y > 0.05f)
                    floorFaceMask &= ~(1 << 2);
                else if (eye.y < -1.05f)
                    floorFaceMask &= ~(1 << 3);
                // The floor is centred under the eye at y = -0.5 and scaled with the range on x
                // and z; range 10 gives a 40 by 40 scale.
                _floor.DrawMesh(floor, Matrix4x4.TRS(new Vector3(eye.x, -0.5f, eye.z), Quaternion.identity, new Vector3(range * 4f, 1f, range * 4f)), floorMaterial, 0, floorPass);
            }
            if (!UsesCamera)
            {
                // The direct path uses boardDepth as its scratch and draws the floor only on faces
                // left in floorFaceMask.
                RenderBoardFacesDirectly(camera, eye, boardTarget, boardDepth, faceMask, floorFaceMask, hasFloor, boardFaces);
            }
            else
            {
                for (int face = 0; face < CubeFaceCount; face++)
                {
                    int bit = 1 << face;
                    if ((faceMask & bit) == 0)
                        continue;

                    // The shared camera is moved for every rendered face, so afterwards it stays posed
                    // at the last one.
                    camera.transform.SetPositionAndRotation(eye, Rotations[face]);
                    var boardFace = boardFaces != null ? boardFaces[face] : null;
                    bool shadeFloor = hasFloor && (floorFaceMask & bit) != 0;
                    // Buffers stay attached only around one RenderToCubemap call and are removed in
                    // finally blocks, so a failing face leaves nothing attached to the camera.
                    if (boardFace != null)
                        camera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, boardFace);
                    try
                    {
                        if (shadeFloor)
                            camera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, _floor);
                        try
                        {
                            // The mask passed renders just this face. A false result becomes an
                            // exception, which skips the remaining faces and the miniature pass.
                            if (!camera.RenderToCubemap(boardTarget, bit))
                                throw new InvalidOperationException("Rendering the shadow cubemap face failed.");
                        }
                        finally
                        {
                            if (shadeFloor)
                                camera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, _floor);
                        }
                    }
                    finally
                    {
                        if (boardFace != null)
                            camera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, boardFace);
                    }
                }
            }
            // The value returned is the miniature face mask, not the set of board faces rendered.
            return RefreshMiniatures(camera, light, eye, faceMask, minis, miniatureMaterial, ensureMiniatureTarget, getDepthForSize);
        }

        /// <summary>
        /// Records the miniature casters for the requested faces and renders them into the miniature cubemap.
        /// </summary>
        public int RefreshMiniatures(Camera camera, LightEntry light, Vector3 eye, int faceMask,
            MiniatureCasters minis, Material material, Func<RenderTexture> ensureMiniatureTarget,
            Func<int, RenderTexture> getDepthForSize)
        {
            // Without casters or a material nothing is recorded, and 0 tells the caller no
            // miniature face was rendered.
            if (faceMask == 0 || minis == null || material == null)
                return 0;
            // Only the requested faces are cleared, so the other faces keep their earlier
            // recordings.
            for (int face = 0; face < CubeFaceCount; face++)
                if ((faceMask & 1 << face) != 0)
                    _miniatures[face].Clear();
            // Record reports which faces received casters; faces outside that mask are never
            // rendered.
            int miniatureFaceMask = minis.Record(_miniatures, light, eye, faceMask, material);
            if (miniatureFaceMask == 0)
                return 0;
            // The target is requested only after something was recorded, so a light with no
            // casters never asks for a miniature cubemap.
            RenderTexture miniatureTarget = ensureMiniatureTarget != null ? ensureMiniatureTarget() : null;
            if (miniatureTarget == null)
                return 0;
            if (!UsesCamera)
            {
                // The scratch is chosen by the target's width; without one, faces are drawn
                // straight into the target.
                RenderTexture scratch = getDepthForSize != null ? getDepthForSize(miniatureTarget.width) : null;
                RenderMiniatureFacesDirectly(camera, eye, miniatureTarget, scratch, miniatureFaceMask);
            }
            else
            {
                for (int face = 0; face < CubeFaceCount; face++)
                {
                    int bit = 1 << face;
                    if ((miniatureFaceMask & bit) == 0)
                        continue;

                    camera.transform.SetPositionAndRotation(eye, Rotations[face]);
                    camera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, _miniatures[face]);
                    try
                    {
                        if (!camera.RenderToCubemap(miniatureTarget, bit))
                            throw new InvalidOperationException("Rendering the miniature shadow face failed.");
                    }
                    finally
                    {
                        camera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, _miniatures[face]);
                    }
                }
            }
            // Returns exactly the faces that were rendered.
            return miniatureFaceMask;
        }

        /// <summary>
        /// Returns the part of faceMask whose 90-degree face pyramids, with apex at the eye, the
        /// bounds may reach. A box can touch +X only if its largest x is at least the smallest
        /// max(|y|, |z|) it can have, which outside supplies per axis. Tolerance widens the test by
        /// 0.015 or 1/256 of the farthest coordinate, whichever is larger. Example: eye at origin,
        /// centre (5,0,0), extents (1,1,1) gives tolerance 0.0234, xLimit -1.02 and y and z limits
        /// 2.98, so only bit 0 is set.
        /// </summary>
        internal static int IntersectingFaces(Bounds bounds, Vector3 eye, int faceMask)
        {
            Vector3 center = bounds.center - eye;
            Vector3 extents = bounds.extents;
            float farthest = Mathf.Max(Mathf.Abs(center.x) + extents.x, Mathf.Max(Mathf.Abs(center.y) + extents.y, Mathf.Abs(center.z) + extents.z));
            float tolerance = Mathf.Max(0.015f, farthest / 256f);
            Vector3 outside = new Vector3(Mathf.Max(0f, Mathf.Abs(center.x) - extents.x), Mathf.Max(0f, Mathf.Abs(center.y) - extents.y), Mathf.Max(0f, Mathf.Abs(center.z) - extents.z));
            float xLimit = Mathf.Max(outside.y, outside.z) - extents.x - tolerance;
            float yLimit = Mathf.Max(outside.x, outside.z) - extents.y - tolerance;
            float zLimit = Mathf.Max(outside.x, outside.y) - extents.z - tolerance;
            int faces = 0;
            if (center.x >= xLimit) faces |= 1 << 0;
            if (-center.x >= xLimit) faces |= 1 << 1;
            if (center.y >= yLimit) faces |= 1 << 2;
            if (-center.y >= yLimit) faces |= 1 << 3;
            if (center.z >= zLimit) faces |= 1 << 4;
            if (-center.z >= zLimit) faces |= 1 << 5;
            return faces & faceMask;
        }

        /// <summary>
        /// Executes the recorded board buffers immediately, drawing each requested cubemap face with its own view matrix.
        /// </summary>
        private void RenderBoardFacesDirectly(Camera camera, Vector3 eye, RenderTexture target, RenderTexture scratch, int faceMask, int floorFaceMask, bool hasFloor, CommandBuffer[] boardFaces)
        {
            // With a scratch the faces are drawn into it and then copied into target; otherwise
            // target is drawn into directly.
            RenderTexture draw = scratch != null ? scratch : target;
            // A square 90-degree perspective covers exactly one cube face, and it uses the
            // camera's clip planes so both paths share one depth range.
            Matrix4x4 proj = Matrix4x4.Perspective(90f, 1f, camera.nearClipPlane, camera.farClipPlane);
            // The active target, the global camera position, the culling flag and the GL matrices
            // are saved here and restored in finally, even if a face throws.
            RenderTexture savedTarget = RenderTexture.active;
            Vector4 savedCamera = Shader.GetGlobalVector(CameraPosition);
            bool savedInvert = GL.invertCulling;
            GL.PushMatrix();
            try
            {
                // Inverted culling and the eye as camera position apply to every face drawn below
                // and are undone in finally.
                GL.invertCulling = true;
                Shader.SetGlobalVector(CameraPosition, eye);
                for (int face = 0; face < CubeFaceCount; face++)
                {
                    int bit = 1 << face;
                    if ((faceMask & bit) == 0)
                        continue;
                    // A 2D scratch is reused for every face, while a cube texture is bound at the
                    // face's own slice.
                    if (draw.dimension == TextureDimension.Tex2D)
                        Graphics.SetRenderTarget(draw);
                    else
                        Graphics.SetRenderTarget(draw, 0, (CubemapFace)face);
                    // Colour and depth are both cleared to the camera background before each face
                    // is drawn.
                    GL.Clear(true, true, camera.backgroundColor);
                    // The rows are the face basis, each translated by -dot(axis, eye) through
                    // ViewRow.
                    var renderViewMatrix = Matrix4x4.identity;
                    renderViewMatrix.SetRow(0, ViewRow(Right[face], eye));
                    renderViewMatrix.SetRow(1, ViewRow(Up[face], eye));
                    renderViewMatrix.SetRow(2, ViewRow(Back[face], eye));
                    GL.modelview = renderViewMatrix;
                    GL.LoadProjectionMatrix(proj);
                    if (boardFaces != null && boardFaces[face] != null)
                        Graphics.ExecuteCommandBuffer(boardFaces[face]);
                    // The floor is drawn only on faces that are also in floorFaceMask.
                    if (hasFloor && (floorFaceMask & bit) != 0)
                        Graphics.ExecuteCommandBuffer(_floor);
                    // Copy the scratch slice into the target's cubemap face.
                    int src = draw.dimension == TextureDimension.Tex2D ? 0 : face;
                    // When drawing went straight into target there is nothing to copy. src is
                    // slice 0 for a 2D scratch, or the matching face for a cube scratch.
                    if (scratch != null && scratch != target)
                        Graphics.CopyTexture(scratch, src, 0, target, face, 0);
                }
            }
            finally
            {
                GL.invertCulling = savedInvert;
                GL.PopMatrix();
                RenderTexture.active = savedTarget;
                Shader.SetGlobalVector(CameraPosition, savedCamera);
            }
        }

        /// <summary>
        /// Immediate-mode counterpart for the miniature faces.
        /// </summary>
        private void RenderMiniatureFacesDirectly(Camera camera, Vector3 eye, RenderTexture target, RenderTexture scratch, int faceMask)
        {
            // Follows the same steps as RenderBoardFacesDirectly with one recorded buffer per face
            // and no floor. The mask here is the one Record returned.
            RenderTexture draw = scratch != null ? scratch : target;
            Matrix4x4 proj = Matrix4x4.Perspective(90f, 1f, camera.nearClipPlane, camera.farClipPlane);
            RenderTexture savedTarget = RenderTexture.active;
            Vector4 savedCamera = Shader.GetGlobalVector(CameraPosition);
            bool savedInvert = GL.invertCulling;
            GL.PushMatrix();
            try
            {
                GL.invertCulling = true;
                Shader.SetGlobalVector(CameraPosition, eye);
                for (int face = 0; face < CubeFaceCount; face++)
                {
                    int bit = 1 << face;
                    if ((faceMask & bit) == 0)
                        continue;
                    // Match the direct board path's target/slice ownership.
                    if (draw.dimension == TextureDimension.Tex2D)
                        Graphics.SetRenderTarget(draw);
                    else
                        Graphics.SetRenderTarget(draw, 0, (CubemapFace)face);
                    GL.Clear(true, true, camera.backgroundColor);
                    var renderViewMatrix = Matrix4x4.identity;
                    renderViewMatrix.SetRow(0, ViewRow(Right[face], eye));
                    renderViewMatrix.SetRow(1, ViewRow(Up[face], eye));
                    renderViewMatrix.SetRow(2, ViewRow(Back[face], eye));
                    GL.modelview = renderViewMatrix;
                    GL.LoadProjectionMatrix(proj);
                    // Only faces that received casters reach this point, because the mask came
                    // from Record.
                    Graphics.ExecuteCommandBuffer(_miniatures[face]);
                    // Copy the scratch slice into the target's cubemap face.
                    int src = draw.dimension == TextureDimension.Tex2D ? 0 : face;
                    if (scratch != null && scratch != target)
                        Graphics.CopyTexture(scratch, src, 0, target, face, 0);
                }
            }
            finally
            {
                GL.invertCulling = savedInvert;
                GL.PopMatrix();
                RenderTexture.active = savedTarget;
                Shader.SetGlobalVector(CameraPosition, savedCamera);
            }
        }

        /// <summary>
        /// Builds one view-matrix row that maps the eye to the origin: axis (1,0,0) with eye
        /// (2,3,4) gives (1,0,0,-2).
        /// </summary>
        private static Vector4 ViewRow(Vector3 axis, Vector3 eye) => new Vector4(axis.x, axis.y, axis.z, -Vector3.Dot(axis, eye));

        /// <summary>
        /// Releases only the buffers this class created; the board face buffers passed to Render
        /// belong to the caller.
        /// </summary>
        public void Dispose()
        {
            _floor.Release();
            foreach (CommandBuffer buffer in _miniatures)
                buffer.Release();
        }
    }
}
