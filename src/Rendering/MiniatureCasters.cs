/*
 * Tracks which visible creatures could cast shadows from the shadow-casting lights, and draws them
 * into cube shadow faces. Update runs a scan: it rebuilds the light coverage list, calls Track for
 * each eligible creature, and then drops the casters the scan did not reach, invalidating their
 * old bounds through the supplied callback. Track keeps each creature's renderer samples, pose
 * matrices and skin snapshots, and invalidates bounds only when one of them changes. Record and
 * CollectReceivers read the state left by the latest Update. RecordReceivers draws what the most
 * recent CollectReceivers call gathered.
 */
using System;
using System.Collections.Generic;
using Bounds = UnityEngine.Bounds;
using CommandBuffer = UnityEngine.Rendering.CommandBuffer;
using Matrix4x4 = UnityEngine.Matrix4x4;
using Mesh = UnityEngine.Mesh;
using MeshFilter = UnityEngine.MeshFilter;
using MeshRenderer = UnityEngine.MeshRenderer;
using Renderer = UnityEngine.Renderer;
using SkinnedMeshRenderer = UnityEngine.SkinnedMeshRenderer;
using Vector3 = UnityEngine.Vector3;

namespace TSDynamicLights.Rendering
{
    /// <summary>
    /// Holds one Caster per tracked creature, plus scratch lists that are reused across calls;
    /// Dispose destroys the baked meshes that the casters own.
    /// </summary>
    internal sealed class MiniatureCasters : IDisposable
    {
        /// <summary>
        /// Keyed by creature asset; an entry survives only while each scan still reaches Track for
        /// it and it passes the rough distance test there.
        /// </summary>
        private readonly Dictionary<CreatureBoardAsset, Caster> _casters = new Dictionary<CreatureBoardAsset, Caster>();
        /// <summary>
        /// Filled while enumerating _casters and applied afterwards, since a Dictionary cannot be
        /// changed while it is being enumerated.
        /// </summary>
        private readonly List<CreatureBoardAsset> _removed = new List<CreatureBoardAsset>();
        private readonly List<LightCoverage> _captureLights = new List<LightCoverage>();
        /// <summary>
        /// Renderers and their submesh counts, gathered by CollectReceivers and drawn by
        /// RecordReceivers.
        /// </summary>
        private readonly List<(Renderer renderer, int subMeshCount)> _receivers =
            new List<(Renderer renderer, int subMeshCount)>();
        /// <summary>
        /// Scan counter; a caster whose LastSeen differs from it after the creature loop was not
        /// reached this scan and is removed.
        /// </summary>
        private int _scan;

        // Shader pass indices for the miniature depth and receiver draws.
        public const int PassMiniatureDepth = 1;
        public const int PassMiniatureReceiver = 2;

        public void Update(IReadOnlyList<LightEntry> lights, Action<UnityEngine.Bounds> invalidate,
            double now, double animationInterval)
        {
            // Cheap per-scan state, refreshed every call: the coverage volumes of the shadow-casting lights.
            _captureLights.Clear();
            for (int index = 0; index < lights.Count; index++)
            {
                LightEntry light = lights[index];
                // Disabled lights and lights with shadows off never keep a caster alive; when none
                // remain, every creature fails the proximity test and all casters are dropped.
                if (!light.Enabled || light.Shadows == ShadowMode.Off)
                    continue;
                _captureLights.Add(new LightCoverage(light));
            }

            // Every live creature is a candidate; this pass only gates on visible, not hidden and loaded art.
            _scan++;
            CreatureMorph morph = default;
            // Without a presenter instance no creature is tracked, so the loop below removes every
            // caster.
            if (PhotonSimpleSingletonBehaviour<CreaturePresenter>.HasInstance)
            {
                foreach (CreatureBoardAsset asset in CreaturePresenter.GetTempReadOnlyViewOfAllCreatureAssets())
                {
                    // TryGetActiveMorph fills the shared morph variable by ref; a creature without
                    // a loaded morph is skipped and so counts as unseen.
                    if (asset == null || !asset.IsVisible || asset.IsExplicitlyHidden
                        || !asset.TryGetActiveMorph(ref morph) || morph == null || !morph.HasLoaded)
                        continue;

                    Track(asset, morph, invalidate, now, animationInterval);
                }
            }

            _removed.Clear();
            foreach (KeyValuePair<CreatureBoardAsset, Caster> pair in _casters)
            {
                Caster caster = pair.Value;
                // A caster not reached this scan loses its shadow: its last bounds are invalidated
                // so the affected shadow maps redraw without it, then its baked meshes are
                // destroyed.
                if (caster.LastSeen == _scan)
                    continue;

                if (caster.HasBounds)
                    invalidate(caster.Bounds);

                ReleaseMeshes(caster);
                _removed.Add(pair.Key);
            }

            foreach (CreatureBoardAsset asset in _removed)
                _casters.Remove(asset);
        }

        private void Track(CreatureBoardAsset asset, CreatureMorph morph, Action<UnityEngine.Bounds> invalidate,
            double now, double animationInterval)
        {
            // A creature outside the rough cube returns before LastSeen is set, so Update removes
            // its caster.
            if (!RoughlyNearAnyLight(asset, _captureLights))
                return;

            Caster caster;
            if (!_casters.TryGetValue(asset, out caster))
            {
                caster = new Caster();
                _casters.Add(asset, caster);
            }

            caster.LastSeen = _scan;
            // A different morph means a swapped model: old meshes, skins and filters are released,
            // and NextAnimationUpdate is set to now so this call resamples.
            bool changed = caster.Morph != morph;

            if (changed)
            {
                ReleaseMeshes(caster);
                caster.Morph = morph;
                caster.NextAnimationUpdate = now;
            }

            // The GM overlay's visitor yields the renderer set it highlights; reuse it instead of
            // duplicating renderer lookups.
            caster.Renderers.Clear();
            caster.Samples.Clear();
            asset.VisitActiveHighlightableRenderers(caster);

            // VisualBounds covers every renderable renderer, casting or not, and is what
            // CollectReceivers tests against.
            caster.HasVisualBounds = false;
            foreach (Renderer renderer in caster.Renderers)
            {
                if (!Renderable(renderer))
                    continue;

                Bounds bounds = renderer.bounds;
                caster.Samples.Add((renderer, bounds));
                if (caster.HasVisualBounds)
                    caster.VisualBounds.Encapsulate(bounds);
                else
                {
                    caster.VisualBounds = bounds;
                    caster.HasVisualBounds = true;
                }
            }

            // When no renderable part lies in any capture light, the caster is kept but emptied of
            // shadow bounds and poses, and its old area is invalidated once. NextAnimationUpdate
            // is reset so that its next entry resamples at once.
            if (!caster.HasVisualBounds || !IntersectsLight(caster.VisualBounds, _captureLights))
            {
                if (caster.HasBounds)
                {
                    invalidate(caster.Bounds);
                    caster.HasBounds = false;
                    caster.Poses.Clear();
                    caster.NextAnimationUpdate = now;
                }

                return;
            }

            // These bounds cover only renderers that cast shadows and have non-degenerate extents;
            // Record culls against them.
            Bounds casterBounds = new Bounds();
            bool hasCasterBounds = false;
            // Skinned poses are resampled at most once per animation interval.
            bool resample = now >= caster.NextAnimationUpdate;
            int poseCount = 0;
            foreach ((Renderer renderer, Bounds original) in caster.Samples)
            {
                if (!Casts(renderer))
                    continue;

                // Extents shorter than about 0.0003 are treated as degenerate and are neither
                // posed nor included in the bounds.
                if (original.extents.sqrMagnitude < 0.0000001f)
                    continue;

                Matrix4x4 matrix = renderer.localToWorldMatrix;
                // Poses are compared by their position in the list. A new trailing renderer, a
                // different renderer at the same index, or a matrix that moved beyond Near's
                // tolerance each mark a change.
                if (poseCount == caster.Poses.Count)
                {
                    caster.Poses.Add((renderer, matrix));
                    changed = true;
                }
                else if (caster.Poses[poseCount].renderer != renderer
                    || !Near(matrix, caster.Poses[poseCount].matrix))
                {
                    caster.Poses[poseCount] = (renderer, matrix);
                    changed = true;
                }

                poseCount++;

                if (hasCasterBounds)
                    casterBounds.Encapsulate(original);
                else
                {
                    casterBounds = original;
                    hasCasterBounds = true;
                }

                // Only skinned renderers are resampled, and only on resample calls; rigid
                // renderers are already covered by the matrix check above.
                if (!resample || !(renderer is SkinnedMeshRenderer skinned))
                    continue;

                // A missing entry or a swapped sharedMesh starts a fresh SkinPose, which also
                // counts as a change; Sample then compares bones and blend shapes against the last
                // snapshot.
                if (!caster.Skins.TryGetValue(skinned, out (Mesh mesh, SkinPose pose) skin)
                    || skin.mesh != skinned.sharedMesh)
                {
                    skin = (skinned.sharedMesh, new SkinPose(skinned));
                    caster.Skins[skinned] = skin;
                    changed = true;
                }

                changed |= skin.pose.Sample(skinned);
            }

            // Fewer casting renderers than last time trims the stale tail, and that counts as a
            // change.
            if (poseCount < caster.Poses.Count)
            {
                caster.Poses.RemoveRange(poseCount, caster.Poses.Count - poseCount);
                changed = true;
            }

            // Bounds that appear, vanish or move also count as a change.
            changed = changed
                || hasCasterBounds != caster.HasBounds
                || (casterBounds.center - caster.Bounds.center).sqrMagnitude > 0.000025f
                || (casterBounds.extents - caster.Bounds.extents).sqrMagnitude > 0.000025f;

            // Keeps a steady cadence when slightly late and restarts it when far behind. With an
            // interval of 0.1 and an update due at 1.0: now 1.05 gives 1.1, and now 1.3 gives 1.4
            // instead of replaying the missed steps.
            if (resample)
                caster.NextAnimationUpdate = now - caster.NextAnimationUpdate < animationInterval
                    ? caster.NextAnimationUpdate + animationInterval
                    : now + animationInterval;

            // Both the old and the new area are invalidated, so the shadow maps covering where the
            // creature was and where it is now both redraw.
            if (changed)
            {
                if (caster.HasBounds)
                    invalidate(caster.Bounds);

                if (hasCasterBounds)
                    invalidate(casterBounds);

                caster.Bounds = casterBounds;
                caster.HasBounds = hasCasterBounds;
            }
        }

        /// <summary>
        /// Draws every tracked caster near the light into the cube faces whose bits are set in
        /// faceMask, using the depth pass. Returns the union of the face bits that got at least one
        /// draw; 0 means nothing was drawn.
        /// </summary>
        public int Record(CommandBuffer[] faces, LightEntry light, Vector3 position,
            int faceMask, UnityEngine.Material material)
        {
            if (faceMask == 0 || material == null)
                return 0;

            int contributions = 0;
            Bounds lightBounds = LightVolume.Bounds(light, position);
            float rangeSqr = light.Range * light.Range;
            foreach (Caster caster in _casters.Values)
            {
                if (!caster.HasBounds)
                    continue;

                // Cheap per-caster rejections: the light volume first, then the distance to the light.
                if (!lightBounds.Intersects(caster.Bounds)
                    || caster.Bounds.SqrDistance(position) > rangeSqr)
                    continue;

                foreach ((Renderer renderer, Bounds bounds) in caster.Samples)
                {
                    // IntersectingFaces narrows faceMask to the faces this renderer's bounds fall
                    // in; bit n selects faces[n].
                    int mask = CubemapFaceCommands.IntersectingFaces(bounds, position, faceMask);
                    if (mask == 0 || !Casts(renderer))
                        continue;

                    Mesh mesh;
                    if (renderer is SkinnedMeshRenderer skinned)
                    {
                        // Baked at the current skeletal pose without the transform's scale and drawn
                        // through the renderer's localToWorldMatrix, as the visual draw is.
                        if (!caster.Baked.TryGetValue(skinned, out (Mesh result, int frame) cache))
                        {
                            // On first use this creates a mesh owned by the caster, which
                            // ReleaseMeshes destroys. Frame -1 never equals Time.frameCount, so
                            // the mesh is baked and stored just below.
                            Mesh result = new Mesh { name = "Dynamic Lights miniature shadow" };
                            result.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                            // The mesh keeps its vertex buffer across frames; MarkDynamic suits the
                            // per-frame refresh.
                            result.MarkDynamic();
                            cache = (result, -1);
                        }

                        mesh = cache.result;
                        // Each skinned mesh is baked at most once per frame, however many lights
                        // or faces record it.
                        if (cache.frame != UnityEngine.Time.frameCount)
                        {
                            skinned.BakeMesh(mesh, false);
                            caster.Baked[skinned] = (mesh, UnityEngine.Time.frameCount);
                        }
                    }
                    else
                        mesh = GetStaticSharedMesh(caster, renderer);

                    if (mesh == null)
                        continue;

                    int subMeshCount = mesh.subMeshCount;
                    if (subMeshCount <= 0)
                        continue;

                    Matrix4x4 localToWorld = renderer.localToWorldMatrix;
                    contributions |= mask;
                    // Every submesh is drawn to each selected face; a renderer touching three
                    // faces with two submeshes yields six DrawMesh calls.
                    for (int face = 0; face < faces.Length; face++)
                    {
                        if ((mask & 1 << face) == 0)
                            continue;

                        for (int subMesh = 0; subMesh < subMeshCount; subMesh++)
                            faces[face].DrawMesh(mesh, localToWorld, material, subMesh, MiniatureCasters.PassMiniatureDepth);
                    }
                }
            }

            return contributions;
        }

        /// <summary>
        /// Gathers the renderers of tracked casters that lie inside the frustum planes and touch
        /// one of the given lights, and returns whether any were found. The list is cleared first,
        /// so an empty light list leaves RecordReceivers nothing to draw.
        /// </summary>
        public bool CollectReceivers(UnityEngine.Plane[] planes, IReadOnlyList<LightCoverage> lights)
        {
            _receivers.Clear();
            if (lights.Count == 0)
                return false;

            foreach (Caster caster in _casters.Values)
            {
                // Whole-caster tests run first, so each renderer's own tests run only for casters
                // that pass them.
                if (!caster.HasVisualBounds
                    || !UnityEngine.GeometryUtility.TestPlanesAABB(planes, caster.VisualBounds)
                    || !IntersectsLight(caster.VisualBounds, lights))
                    continue;

                foreach ((Renderer renderer, Bounds bounds) in caster.Samples)
                {
                    if (!UnityEngine.GeometryUtility.TestPlanesAABB(planes, bounds)
                        || !IntersectsLight(bounds, lights) || !Renderable(renderer))
                        continue;

                    Mesh mesh;
                    switch (renderer)
                    {
                        case SkinnedMeshRenderer skinned:
                            // No BakeMesh copy: the caster's own mesh holds the same submesh layout.
                            mesh = skinned.sharedMesh;
                            break;
                        default:
                            mesh = GetStaticSharedMesh(caster, renderer);
                            break;
                    }

                    if (mesh != null && mesh.subMeshCount > 0)
                        _receivers.Add((renderer, mesh.subMeshCount));
                }
            }

            return _receivers.Count != 0;
        }

        private static Mesh GetStaticSharedMesh(Caster caster, Renderer renderer)
        {
            // Filter lookups are cached per renderer, including a missing filter, until
            // ReleaseMeshes clears the cache.
            if (!caster.MeshFilters.TryGetValue(renderer, out MeshFilter filter))
            {
                filter = renderer.GetComponent<MeshFilter>();
                caster.MeshFilters[renderer] = filter;
            }

            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>
        /// Coarse pre-test with a cube around the creature, run before any renderer is visited.
        /// With Scale 2 the radius is 7, giving a 14-unit cube centred 2.5 above the creature. A
        /// Scale of 1 or less gives a 7-unit cube raised 1.25.
        /// </summary>
        private static bool RoughlyNearAnyLight(CreatureBoardAsset asset, IReadOnlyList<LightCoverage> lights)
        {
            float scale = 1f;
            try
            {
                // If reading Scale throws, scale stays at 1.
                scale = UnityEngine.Mathf.Max(1f, asset.Scale);
            }
            catch
            {
            }

            float radius = UnityEngine.Mathf.Max(3.5f, scale * 3.5f);
            Vector3 position = asset.transform.position;
            return IntersectsLight(
                new Bounds(new Vector3(position.x, position.y + scale * 1.25f, position.z),
                    new Vector3(radius * 2f, radius * 2f, radius * 2f)),
                lights);
        }

        /// <summary>
        /// Draws what the last CollectReceivers call gathered, with every submesh drawn through the
        /// receiver pass.
        /// </summary>
        public void RecordReceivers(CommandBuffer commands, UnityEngine.Material material)
        {
            foreach ((Renderer renderer, int subMeshCount) in _receivers)
                for (int subMesh = 0; subMesh < subMeshCount; subMesh++)
                    commands.DrawRenderer(renderer, material, subMesh, MiniatureCasters.PassMiniatureReceiver);
        }

        /// <summary>
        /// True if any light covers the bounds; an empty list gives false.
        /// </summary>
        private static bool IntersectsLight(Bounds bounds, IReadOnlyList<LightCoverage> lights)
        {
            for (int index = 0; index < lights.Count; index++)
            {
                if (lights[index].Intersects(bounds))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A light's shadow reach, as an axis-aligned volume plus a range sphere around its origin;
        /// Intersects needs both. A torch adds 0.11 to the range and to each side of the volume, so
        /// a torch with range 5 reaches bounds within 5.11 of its origin.
        /// </summary>
        internal readonly struct LightCoverage
        {
            private readonly Bounds _bounds;
            private readonly Vector3 _origin;
            private readonly float _rangeSquared;

            public LightCoverage(LightEntry light)
            {
                _origin = light.Position;
                _bounds = LightVolume.Bounds(light, _origin);
                float radius = light.IsTorch ? TorchFlicker.MotionRadius : 0f;
                _bounds.Expand(2f * radius);
                float coverage = light.Range + radius;
                _rangeSquared = coverage * coverage;
            }

            public bool Intersects(Bounds bounds) =>
                _bounds.Intersects(bounds) && bounds.SqrDistance(_origin) <= _rangeSquared;
        }

        /// <summary>
        /// A renderer counts only when it is enabled, not forced off, active in the hierarchy, and
        /// either a MeshRenderer or a SkinnedMeshRenderer with a shared mesh; other renderer types
        /// are ignored.
        /// </summary>
        private static bool Renderable(Renderer renderer) =>
            renderer != null && renderer.enabled && !renderer.forceRenderingOff
                && renderer.gameObject.activeInHierarchy
                && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null);

        /// <summary>
        /// Adds the shadow-casting check; renderers set to shadows only still pass.
        /// </summary>
        private static bool Casts(Renderer renderer) =>
            Renderable(renderer) && renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off;

        /// <summary>
        /// Compares column by column; each column may differ by a vector whose squared length is up
        /// to 0.00000025, which is a length of 0.0005.
        /// </summary>
        private static bool Near(Matrix4x4 left, Matrix4x4 right)
        {
            for (int column = 0; column < 4; column++)
            {
                if ((left.GetColumn(column) - right.GetColumn(column)).sqrMagnitude > 0.00000025f)
                    return false;
            }

            return true;
        }

        // Change detector for a skinned renderer's pose: its bone matrices and blend-shape weights.
        private sealed class SkinPose
        {
            private readonly UnityEngine.Transform[] _bones;
            private readonly UnityEngine.Matrix4x4[] _matrices;
            private readonly float[] _weights;

            /// <summary>
            /// Bones and the blend-shape count are fixed at construction, and Track builds a new
            /// SkinPose when the sharedMesh changes. The snapshot starts zeroed, so the first
            /// Sample normally reports a change.
            /// </summary>
            public SkinPose(SkinnedMeshRenderer skin)
            {
                _bones = skin.bones;
                _matrices = new UnityEngine.Matrix4x4[_bones.Length];
                _weights = new float[skin.sharedMesh.blendShapeCount];
            }

            public bool Sample(SkinnedMeshRenderer skin)
            {
                bool changed = false;
                for (int index = 0; index < _bones.Length; index++)
                {
                    // A missing or destroyed bone samples as the zero matrix, so losing a bone
                    // counts as one change.
                    Matrix4x4 matrix = _bones[index] != null ? _bones[index].localToWorldMatrix : default;
                    if (!Near(matrix, _matrices[index]))
                    {
                        _matrices[index] = matrix;
                        changed = true;
                    }
                }

                for (int shape = 0; shape < _weights.Length; shape++)
                {
                    float weight = skin.GetBlendShapeWeight(shape);
                    // Blend-shape weights that move by less than 0.001 are ignored.
                    if (UnityEngine.Mathf.Abs(weight - _weights[shape]) < 0.001f)
                        continue;

                    _weights[shape] = weight;
                    changed = true;
                }

                return changed;
            }
        }

        /// <summary>
        /// Per-creature state. Visit refills Renderers during VisitActiveHighlightableRenderers,
        /// and Samples holds each renderable one with its bounds from that scan. Skins, Baked and
        /// MeshFilters persist until ReleaseMeshes, and Poses until the caster leaves every light.
        /// </summary>
        private sealed class Caster : IGmOverlayRendererVisitor
        {
            public CreatureMorph Morph;
            public Bounds Bounds;
            public bool HasBounds;
            public Bounds VisualBounds;
            public bool HasVisualBounds;
            /// <summary>
            /// Time of the next skinned resample, in the same units as Update's now.
            /// </summary>
            public double NextAnimationUpdate;
            /// <summary>
            /// Value of _scan when Track last reached this caster past the proximity test.
            /// </summary>
            public int LastSeen;

            public void Visit(Renderer renderer) => Renderers.Add(renderer);

            public readonly List<Renderer> Renderers = new List<Renderer>();
            public readonly List<(Renderer renderer, Bounds bounds)> Samples = new List<(Renderer, Bounds)>();
            public readonly List<(Renderer renderer, Matrix4x4 matrix)> Poses = new List<(Renderer, Matrix4x4)>();
            public readonly Dictionary<SkinnedMeshRenderer, (Mesh mesh, SkinPose pose)> Skins =
                new Dictionary<SkinnedMeshRenderer, (Mesh, SkinPose)>();
            // Baked mesh plus the frame it was last baked in, so further record passes in the same
            // frame reuse it instead of baking again.
            public readonly Dictionary<SkinnedMeshRenderer, (Mesh result, int frame)> Baked =
                new Dictionary<SkinnedMeshRenderer, (Mesh, int)>();
            public readonly Dictionary<Renderer, MeshFilter> MeshFilters = new Dictionary<Renderer, MeshFilter>();
        }

        /// <summary>
        /// Empties the caster's caches; Track calls it on a morph change, and Update calls it on
        /// removal. Poses and bounds are left as they are.
        /// </summary>
        private static void ReleaseMeshes(Caster caster)
        {
            // The Mesh is a native Unity object and will not be collected when its owner is gone.
            foreach ((Mesh mesh, int _) in caster.Baked.Values)
                UnityEngine.Object.Destroy(mesh);

            caster.Baked.Clear();
            caster.Skins.Clear();
            caster.MeshFilters.Clear();
            caster.Renderers.Clear();
            caster.Samples.Clear();
        }

        /// <summary>
        /// Destroys every baked mesh and empties all collections without calling any invalidation.
        /// </summary>
        public void Dispose()
        {
            foreach (Caster caster in _casters.Values)
                ReleaseMeshes(caster);

            _casters.Clear();
            _removed.Clear();
            _captureLights.Clear();
            _receivers.Clear();
        }
    }
}
