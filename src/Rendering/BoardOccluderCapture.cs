/*
 * Builds reusable cube-face command buffers for each light that draw board geometry as shadow
 * occluders, with instance transforms written by a GPU cull kernel. Capture counts instances in
 * the board zones within the light's reach and gets or creates a LightPlan for the light. It
 * re-records that plan's draw layout only when counts or dirty flags change, resets its indirect
 * arguments, runs the cull on each contributing zone and passes the plan's face commands to
 * CubemapFaceCommands for rendering. All plans share one transform buffer, so growing it forces
 * every plan to re-record. Plans are dropped when they sit idle too long or when the cache is
 * full.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bounce.ManagedCollections;
using Bouncyrock.Rendering;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace TSDynamicLights.Rendering
{
    internal sealed class BoardOccluderCapture : IDisposable
    {
        public const int   PassBoardDepth = 3;
        /// <summary>
        /// At most this many plans are cached; adding one more evicts the plan used longest ago.
        /// </summary>
        private const int  MaxCachedPlans = 12;
        /// <summary>
        /// A plan unused for more than this many frames is dropped by PrunePlans at the start of
        /// the next Capture.
        /// </summary>
        private const int  PlanIdleFrames = 360;
        private readonly BList<ZonePresentation> _zones;
        private readonly ComputeShader _cull;
        private readonly int _kernel;
        private readonly bool _customCull;
        private readonly CubemapFaceCommands _draw;
        /// <summary>
        /// Shared by every plan and sized for the current declared instance count; it is replaced
        /// only when too small, which marks every plan dirty.
        /// </summary>
        private ComputeBuffer _transforms;
        private readonly Dictionary<LightEntry, LightPlan> _plans = new Dictionary<LightEntry, LightPlan>();
        private readonly List<LightEntry> _evict = new List<LightEntry>();
        /// <summary>
        /// Zone GPU states that passed the reach test and had instances, collected on each Capture
        /// for the cull dispatch.
        /// </summary>
        private readonly List<ZoneGpuState> _visible = new List<ZoneGpuState>();
        /// <summary>
        /// Per-mesh instance counts for the current Capture, indexed by global mesh renderer index
        /// and padded to a multiple of 64.
        /// </summary>
        private int[] _counts = Array.Empty<int>();

        public BoardOccluderCapture(BoardPresentation board, ComputeShader customCull, ComputeShader fallbackPrototype)
        {
            // Reads the board's non-public zone collection through reflection; if either field is
            // missing or has another type, the null chain ends in NotSupportedException.
            var zones = typeof(BoardPresentation).GetField("_zonePresentations", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(board);
            _zones = zones?.GetType().GetField("List")?.GetValue(zones) as BList<ZonePresentation>
                ?? throw new NotSupportedException("Board zone list unavailable.");
            // The custom shader is used only if it has the CullToCubeFaces kernel. That choice
            // also sets the transform block size, the eye w value, whether the face mask is passed
            // and whether non-shadow-casting meshes are filtered.
            if (customCull != null && customCull.HasKernel("CullToCubeFaces"))
            {
                _customCull = true;
                _kernel = customCull.FindKernel("CullToCubeFaces");
                // A copy is instantiated so the buffers and values set on each Capture stay off
                // the shared shader asset; Dispose destroys the copy.
                _cull = UnityEngine.Object.Instantiate(customCull);
            }
            else if (fallbackPrototype != null)
            {
                _customCull = false;
                _kernel = fallbackPrototype.FindKernel("TS_Zone_CullToFace");
                _cull = UnityEngine.Object.Instantiate(fallbackPrototype);
            }
            else throw new NotSupportedException("Board culling compute shader unavailable.");
            _draw = new CubemapFaceCommands();
        }

        public bool UsesCamera
        {
            get { return _draw.UsesCamera; }
        }

        public bool UsesCustomCull
        {
            get { return _customCull; }
        }

        /// <summary>
        /// Only plans whose last covered bounds overlap the changed zone are marked for
        /// re-recording.
        /// </summary>
        public void InvalidateZone(Bounds zoneBounds)
        {
            foreach (var plan in _plans.Values)
                if (plan.LastBounds.Intersects(zoneBounds)) plan.LayoutDirty = true;
        }

        public void InvalidateAll()
        {
            foreach (var plan in _plans.Values) plan.LayoutDirty = true;
        }

        public void Release(LightEntry light)
        {
            if (light == null) return;
            LightPlan plan;
            if (_plans.TryGetValue(light, out plan))
            {
                plan.Dispose();
                _plans.Remove(light);
            }
        }

        public void Clear()
        {
            foreach (var plan in _plans.Values) plan.Dispose();
            _plans.Clear();
            _visible.Clear();
            _evict.Clear();
            _transforms?.Release();
            _transforms = null;
        }

        public int RefreshMiniatures(Camera camera, LightEntry light, Vector3 eye, int faceMask,
                                     MiniatureCasters minis, Material material,
                                     Func<RenderTexture> ensureMiniatureTarget,
                                     Func<int, RenderTexture> getDepthForSize)
        {
            return _draw.RefreshMiniatures(camera, light, eye, faceMask, minis, material, ensureMiniatureTarget, getDepthForSize);
        }

        public int Capture(BoardPresentation board, Camera camera, LightEntry light, Vector3 eye, int faceMask, RenderTexture target, RenderTexture sharedDepth, Material occluder, int occluderPass, Mesh floor, Material floorMaterial, int floorPass, MiniatureCasters minis, Material miniatureMaterial, Func<RenderTexture> ensureMiniatureTarget, Func<int, RenderTexture> getDepthForSize)
        {
            // Pruning runs before the mask check, so idle plans still expire when a light draws no
            // faces.
            PrunePlans();
            if (faceMask == 0) return 0;
            float range = light.Range;
            int total = PlaceableManager.AssetMeshRendererCount;
            // Example: 100 mesh renderers grow the array to 128 entries. It never shrinks, and
            // only the first total entries are cleared and used.
            if (total > _counts.Length) _counts = new int[(total + 63) / 64 * 64];
            Array.Clear(_counts, 0, total);
            _visible.Clear();

            var covered = LightVolume.Bounds(light, light.Position);
            float torchCap = light.IsTorch ? 0.22f : 0f;
            // For torches, Expand adds 0.44 to each size, which widens the bounds by 0.22 on every
            // side; the same 0.22 is added to the reach.
            if (torchCap > 0f) covered.Expand(2f * torchCap);
            float reach = range + torchCap;
            float reachSq = reach * reach;

            var zones = _zones.GetBufferUnsafe(out int zoneCount);
            int declared = 0;
            for (int z = 0; z < zoneCount; ++z)
            {
                var zone = zones[z];
                Bounds bounds = zone.ZoneBoundsWithOverlap;
                // A zone must overlap the covered bounds and have its nearest point within reach.
                // With reach 5, reachSq is 25, so a zone whose nearest point is 6 away (36) is
                // skipped.
                if (!covered.Intersects(bounds) || bounds.SqrDistance(light.Position) > reachSq) continue;
                NativeList<DataModel.TsBatchInfo> batches = zone.TsBatches;
                for (int i = 0; i < batches.Length; ++i)
                {
                    var batch = batches[i];
                    int catalogIndex = batch.MeshRendererIndex.AsInt;
                    // The unsigned cast rejects negative indices as well as indices past the end
                    // of the catalog.
                    if ((uint)catalogIndex >= (uint)total)
                        throw new InvalidOperationException("Board mesh catalog is still loading.");
                    _counts[catalogIndex] += batch.InstanceCount;
                    declared += batch.InstanceCount;
                }
                // Counts come from every zone in reach, but only zones with a nonzero recent
                // instance total are culled.
                if (zone.ZoneGpuState.MostRecentTotalInstanceCount > 0) _visible.Add(zone.ZoneGpuState);
            }
            if (declared == 0)
                return _draw.Render(camera, eye, range, target, sharedDepth, floor, floorMaterial, floorPass, faceMask, null, minis, light, miniatureMaterial, ensureMiniatureTarget, getDepthForSize);

            var plan = GetOrCreatePlan(light);
            plan.LastBounds = covered;
            plan.EnsureCatalog(total);
            // The fallback kernel uses two transform blocks per instance and the custom kernel
            // one, across six face sections. For example, 300 declared instances with custom cull
            // need 1800 entries, which rounds up to 2048.
            int blocksPerInstance = _customCull ? 1 : 2;
            EnsureTransforms(checked(blocksPerInstance * CubemapFaceCommands.CubeFaceCount * declared));
            // Offsets and arguments depend on the per-mesh counts, so the layout is re-recorded
            // when the plan is dirty, when the catalog size differs or when any count changed.
            if (plan.LayoutDirty || plan.CountsChanged(_counts, total)) RecordLayout(plan, total, declared, occluder, occluderPass);
            // Resets the arguments from the recorded template, so the cull dispatched below starts
            // from the initial values and not from last frame's results.
            Graphics.CopyBuffer(plan.Template, plan.Args);
            ComputeBuffer shaderState = default;
            board.ShaderStateManager.GetGpuStateInternals(ref shaderState);
            _cull.SetBuffer(_kernel, MasterTransforms, _transforms);
            _cull.SetBuffer(_kernel, DrawArgs, plan.Args);
            _cull.SetBuffer(_kernel, OffsetsId, plan.OffsetBuffer);
            _cull.SetBuffer(_kernel, ShaderState, shaderState);
            // The w component carries reach plus 0.05 for the custom kernel and a constant 1 for
            // the fallback.
            _cull.SetVector(EyePosition, new Vector4(eye.x, eye.y, eye.z, _customCull ? reach + 0.05f : 1f));
            // Each face section holds declared entries, matching the size of the transform buffer.
            _cull.SetInt(FaceStride, declared);
            if (_customCull) _cull.SetInt(FaceMaskId, faceMask);
            foreach (var zone in _visible) zone.Cull(_kernel, _cull, null);
            return _draw.Render(camera, eye, range, target, sharedDepth, floor, floorMaterial, floorPass, faceMask, plan.Faces, minis, light, miniatureMaterial, ensureMiniatureTarget, getDepthForSize);
        }

        private void EnsureTransforms(int required)
        {
            if (_transforms != null && required <= _transforms.count) return;
            // Rounded up to a multiple of 1024 elements of 64 bytes each. Every plan's recorded
            // commands point at the old buffer, so they are cleared and marked dirty before that
            // buffer is released.
            var replacement = new ComputeBuffer(checked((required + 1023) / 1024 * 1024), 4 * 16, ComputeBufferType.Structured);
            foreach (var plan in _plans.Values)
            {
                plan.ClearFaces();
                plan.Properties.Clear();
                plan.LayoutDirty = true;
            }
            _transforms?.Release();
            _transforms = replacement;
        }

        private LightPlan GetOrCreatePlan(LightEntry light)
        {
            int now = Time.frameCount;
            if (_plans.TryGetValue(light, out var cached)) { cached.LastUsedFrame = now; return cached; }
            // When the cache is full, a linear scan finds the smallest LastUsedFrame and disposes
            // that plan first.
            if (_plans.Count >= MaxCachedPlans)
            {
                LightEntry oldest = null; int best = int.MaxValue;
                foreach (var item in _plans)
                    if (item.Value.LastUsedFrame < best) { best = item.Value.LastUsedFrame; oldest = item.Key; }
                if (oldest != null) { _plans[oldest].Dispose(); _plans.Remove(oldest); }
            }
            var plan = new LightPlan { LastUsedFrame = now };
            _plans[light] = plan;
            return plan;
        }

        private void PrunePlans()
        {
            if (_plans.Count == 0) return;
            int frame = Time.frameCount;
            _evict.Clear();
            foreach (var item in _plans)
                if (frame - item.Value.LastUsedFrame > PlanIdleFrames) _evict.Add(item.Key);
            for (int i = 0; i < _evict.Count; ++i) { _plans[_evict[i]].Dispose(); _plans.Remove(_evict[i]); }
        }

        private void RecordLayout(LightPlan plan, int meshCount, int faceStride, Material material, int shaderPass)
        {
            plan.ClearFaces();
            // Offsets are a running prefix sum of counts, so counts [2, 0, 3] give offsets [0, 2,
            // 2]; every index gets an offset even when it is skipped.
            int offset = 0;
            for (int index = 0; index < meshCount; ++index)
            {
                int batchOffset = offset;
                plan.Offsets[index] = batchOffset;
                offset += _counts[index];
                if (_counts[index] == 0) continue;
                var renderer = PlaceableManager.GetAssetMeshRendererByGlobalIndex(index);
                // Only the custom cull drops non-shadow-casting renderers; the fallback records
                // all of them.
                if (_customCull && renderer.CastShadows == ShadowCastingMode.Off) continue;
                var mesh = renderer.OccluderMesh != null ? renderer.OccluderMesh : renderer.Mesh;
                if (mesh == null || mesh.subMeshCount <= 0) continue;
                int subMesh = renderer.SubMeshIndex;
                // An out-of-range submesh falls back to 0 only when the mesh has exactly one
                // submesh; otherwise this renderer gets no draw.
                if ((uint)subMesh >= (uint)mesh.subMeshCount)
                {
                    if (mesh.subMeshCount != 1) continue;
                    subMesh = 0;
                }
                var args = new IndirectInstancingArgs(mesh, subMesh);
                for (int face = 0; face < CubemapFaceCommands.CubeFaceCount; ++face)
                    plan.InitialArgs[CubemapFaceCommands.CubeFaceCount * index + face] = args;
                CubemapFaceCommands.AddMesh(plan.Faces, plan.Properties, mesh, subMesh, material, shaderPass, index, batchOffset, faceStride, _transforms, plan.Args);
            }
            plan.Template.SetData(plan.InitialArgs);
            plan.OffsetBuffer.SetData(plan.Offsets);
            // The saved counts and mesh count are what CountsChanged compares against on later
            // captures.
            Array.Copy(_counts, plan.LastCounts, meshCount);
            plan.RecordedMeshCount = meshCount;
            plan.LayoutDirty = false;
        }

        public void Dispose()
        {
            _draw.Dispose();
            Clear();
            UnityEngine.Object.Destroy(_cull);
        }

        private static readonly int MasterTransforms = Shader.PropertyToID("TS_Zone_MasterTransformBuffer");
        private static readonly int DrawArgs = Shader.PropertyToID("TS_Zone_Draw_IndirectArgsBuffer");
        private static readonly int OffsetsId = Shader.PropertyToID("TS_Zone_AssetMeshRendererOffsetBuffer");
        private static readonly int ShaderState = Shader.PropertyToID("TS_Zone_ShaderStateBuffer");
        private static readonly int FaceStride = Shader.PropertyToID("TS_Zone_CubeCullSectionSize");
        private static readonly int EyePosition = Shader.PropertyToID("TS_Zone_CameraPosition");
        private static readonly int FaceMaskId = Shader.PropertyToID("_DLFaceMask");

        private sealed class LightPlan : IDisposable
        {
            public readonly CommandBuffer[] Faces = new CommandBuffer[CubemapFaceCommands.CubeFaceCount];
            public readonly MaterialPropertyBlock Properties = new MaterialPropertyBlock();
            public int[] Offsets;
            public IndirectInstancingArgs[] InitialArgs;
            public ComputeBuffer OffsetBuffer;
            public GraphicsBuffer Template;
            public GraphicsBuffer Args;
            public int[] LastCounts = Array.Empty<int>();
            public Bounds LastBounds;
            public int LastUsedFrame;
            public int RecordedMeshCount = -1;
            public bool LayoutDirty = true;

            public LightPlan()
            {
                for (int i = 0; i < Faces.Length; ++i) Faces[i] = new CommandBuffer { name = "Dynamic lights face " + i };
            }

            public void ClearFaces()
            {
                for (int i = 0; i < Faces.Length; ++i) Faces[i].Clear();
            }

            public void EnsureCatalog(int meshCount)
            {
                // Buffers only grow; a catalog no larger than the current capacity keeps the
                // existing buffers and layout.
                if (meshCount <= LastCounts.Length) return;
                ClearFaces();
                OffsetBuffer?.Release(); Template?.Dispose(); Args?.Dispose();
                // Example: 100 meshes pad to 128, giving 768 argument entries.
                int padded = (meshCount + 63) / 64 * 64, args = padded * CubemapFaceCommands.CubeFaceCount;
                LastCounts = new int[padded]; Offsets = new int[padded];
                InitialArgs = new IndirectInstancingArgs[args];
                const int stride = CubemapFaceCommands.IndirectArgsStride;
                Template = new GraphicsBuffer(GraphicsBuffer.Target.CopySource, args, stride);
                // Args is both the copy destination for Template and the source of indirect
                // arguments for the recorded draws.
                Args = new GraphicsBuffer(GraphicsBuffer.Target.CopyDestination | GraphicsBuffer.Target.IndirectArguments, args, stride);
                OffsetBuffer = new ComputeBuffer(padded, 4, ComputeBufferType.Structured);
                LayoutDirty = true;
            }

            public bool CountsChanged(int[] counts, int meshCount)
            {
                // RecordedMeshCount starts at -1, so the first check after creation always reports
                // a change.
                if (RecordedMeshCount != meshCount) return true;
                for (int i = 0; i < meshCount; ++i) if (counts[i] != LastCounts[i]) return true;
                return false;
            }

            public void Dispose()
            {
                for (int i = 0; i < Faces.Length; ++i) Faces[i].Release();
                OffsetBuffer?.Release(); Template?.Dispose(); Args?.Dispose();
            }
        }
    }
}
