// Stand-in for the game: the board's tiles (mesh catalog, zones, their batches and GPU state),
// creatures and the rendering hosts the plug-in reads. Tiles are 1x1x1 cubes kept per 16x16 zone.
using System;
using System.Collections.Generic;
using Bounce.ManagedCollections;
using Bounce.Singletons;
using DataModel;
using Reactor.StateMachine;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bounce.ManagedCollections
{
    public sealed class BList<T>
    {
        T[] _items = new T[8];
        int _count;

        public void Add(T item)
        {
            if (_count == _items.Length) Array.Resize(ref _items, _count * 2);
            _items[_count++] = item;
        }

        public T[] GetBufferUnsafe(out int count)
        {
            count = _count;
            return _items;
        }
    }
}

namespace Bouncyrock.Rendering
{
    // The five 32-bit arguments of one indexed, instanced draw (20 bytes); the cull fills the instance count.
    public struct IndirectInstancingArgs
    {
        public uint IndexCountPerInstance;
        public uint InstanceCount;
        public uint StartIndexLocation;
        public int BaseVertexLocation;
        public uint StartInstanceLocation;

        public IndirectInstancingArgs(Mesh mesh, int subMesh)
        {
            IndexCountPerInstance = mesh.GetIndexCount(subMesh);
            InstanceCount = 0;
            StartIndexLocation = mesh.GetIndexStart(subMesh);
            BaseVertexLocation = (int)mesh.GetBaseVertex(subMesh);
            StartInstanceLocation = 0;
        }
    }
}

namespace Reactor.StateMachine
{
    // Per-board state the tile shaders read (one float4: fade, time, 0, 0).
    public sealed class ShaderStateManager
    {
        ComputeBuffer _state;

        public void GetGpuStateInternals(ref ComputeBuffer stateBuffer)
        {
            if (_state == null)
            {
                _state = new ComputeBuffer(1, 16);
                _state.SetData(new[] { new Vector4(1f, Time.unscaledTime, 0f, 0f) });
            }
            stateBuffer = _state;
        }

        internal void Release()
        {
            _state?.Release();
            _state = null;
        }
    }
}

public sealed class AssetMeshRenderer
{
    public Mesh Mesh;
    public Mesh OccluderMesh;
    public int SubMeshIndex;
    public ShadowCastingMode CastShadows = ShadowCastingMode.On;
}

public static class PlaceableManager
{
    static readonly List<AssetMeshRenderer> Catalog = new List<AssetMeshRenderer>();

    public static int AssetMeshRendererCount => Catalog.Count;
    public static AssetMeshRenderer GetAssetMeshRendererByGlobalIndex(int index) => Catalog[index];

    internal static int Register(Mesh mesh)
    {
        Catalog.Add(new AssetMeshRenderer { Mesh = mesh });
        return Catalog.Count - 1;
    }

    internal static void Clear() => Catalog.Clear();
}

// The zone's instance transforms on the GPU and the cull that writes them into draw arguments.
public sealed class ZoneGpuState
{
    static readonly int InstancesId = Shader.PropertyToID("TS_Zone_InstanceTransformBuffer");
    static readonly int CountId = Shader.PropertyToID("TS_Zone_InstanceCount");
    ComputeBuffer _transforms;

    public int MostRecentTotalInstanceCount { get; private set; }

    internal void Upload(List<Matrix4x4> instances)
    {
        if (_transforms == null || _transforms.count < instances.Count)
        {
            _transforms?.Release();
            _transforms = new ComputeBuffer(Math.Max(64, (instances.Count + 63) / 64 * 64), 64);
        }
        _transforms.SetData(instances.ToArray());
        MostRecentTotalInstanceCount = instances.Count;
    }

    public void Cull(int kernel, ComputeShader computeShader, CommandBuffer commands)
    {
        int groups = (MostRecentTotalInstanceCount + 63) / 64;
        if (groups == 0) return;
        computeShader.SetBuffer(kernel, InstancesId, _transforms);
        computeShader.SetInt(CountId, MostRecentTotalInstanceCount);
        computeShader.Dispatch(kernel, groups, 1, 1);
    }

    internal void Release()
    {
        _transforms?.Release();
        _transforms = null;
    }
}

public sealed class ZonePresentation
{
    public const float Size = 16f;
    internal readonly List<Matrix4x4> Instances = new List<Matrix4x4>();

    internal ZonePresentation(int cellX, int cellZ)
    {
        var min = new Vector3(cellX * Size, 0f, cellZ * Size);
        ZoneBoundsWithOverlap = new Bounds(min + new Vector3(Size, Size, Size) * 0.5f, new Vector3(Size + 2f, Size + 2f, Size + 2f));
    }

    public Bounds ZoneBoundsWithOverlap { get; }
    public NativeList<TsBatchInfo> TsBatches { get; private set; } = new NativeList<TsBatchInfo>(Allocator.Persistent);
    public ZoneGpuState ZoneGpuState { get; } = new ZoneGpuState();

    // Rebuilds the zone's batch (one per mesh renderer; only the tile cube here) and its GPU state.
    internal void Present(int meshRendererIndex)
    {
        var batches = new NativeList<TsBatchInfo>(Allocator.Persistent);
        if (Instances.Count > 0)
            batches.Add(new TsBatchInfo { MeshRendererIndex = new MeshRendererIndex(meshRendererIndex), InstanceCount = Instances.Count });
        TsBatches = batches;
        ZoneGpuState.Upload(Instances);
    }
}

public sealed class BoardPresentation
{
    sealed class ZonePresentations
    {
        public readonly BList<ZonePresentation> List = new BList<ZonePresentation>();
    }

    readonly ZonePresentations _zonePresentations = new ZonePresentations();
    readonly Dictionary<(int, int), ZonePresentation> _byCell = new Dictionary<(int, int), ZonePresentation>();
    internal readonly List<Bounds> Tiles = new List<Bounds>();

    public ShaderStateManager ShaderStateManager { get; } = new ShaderStateManager();
    public event Action<ZonePresentation> OnZoneHasPresented;

    internal ZonePresentation AddTile(Vector3 center)
    {
        var cell = (Mathf.FloorToInt(center.x / ZonePresentation.Size), Mathf.FloorToInt(center.z / ZonePresentation.Size));
        if (!_byCell.TryGetValue(cell, out var zone))
        {
            zone = new ZonePresentation(cell.Item1, cell.Item2);
            _byCell.Add(cell, zone);
            _zonePresentations.List.Add(zone);
        }
        Tiles.Add(new Bounds(center, Vector3.one));
        zone.Instances.Add(Matrix4x4.TRS(center, Quaternion.identity, Vector3.one));
        return zone;
    }

    internal void Present(ZonePresentation zone, int meshRendererIndex)
    {
        zone.Present(meshRendererIndex);
        OnZoneHasPresented?.Invoke(zone);
    }

    internal void Release()
    {
        foreach (var zone in _byCell.Values) zone.ZoneGpuState.Release();
        ShaderStateManager.Release();
    }
}

public static class SharedBatchRenderer
{
    // Whether board batches are drawn into the engine's shadow maps.
    static bool _shadowRenderingEnabled = true;

    public static void SetBatchShadowRenderingState(bool enabled) => _shadowRenderingEnabled = enabled;
    internal static void Reset() => _shadowRenderingEnabled = true;
}

public sealed class ViewPointManager : SimpleSingletonBehaviour<ViewPointManager>
{
    public Shader TilePropOccluderShader;
    public Shader StandardOccluderShader;
}

public interface IGmOverlayRendererVisitor
{
    void Visit(Renderer renderer);
}

public sealed class CreatureMorph : MonoBehaviour
{
    internal Renderer[] Renderers = Array.Empty<Renderer>();
    public bool HasLoaded => Renderers.Length > 0;
}

public sealed class CreatureBoardAsset : MonoBehaviour
{
    internal CreatureMorph Morph;

    public float Scale { get; } = 1f;
    public bool IsVisible => gameObject.activeInHierarchy;
    public bool IsExplicitlyHidden { get; }

    public bool TryGetActiveMorph(ref CreatureMorph morph)
    {
        morph = Morph;
        return Morph != null;
    }

    public void VisitActiveHighlightableRenderers(IGmOverlayRendererVisitor visitor)
    {
        if (Morph == null) return;
        foreach (var renderer in Morph.Renderers)
            if (renderer != null && renderer.enabled) visitor.Visit(renderer);
    }

    void Awake() => CreaturePresenter.All.Add(this);
    void OnDestroy() => CreaturePresenter.All.Remove(this);
}

public sealed class CreaturePresenter : PhotonSimpleSingletonBehaviour<CreaturePresenter>
{
    internal static readonly List<CreatureBoardAsset> All = new List<CreatureBoardAsset>();

    public static IReadOnlyList<CreatureBoardAsset> GetTempReadOnlyViewOfAllCreatureAssets() => All;
}
