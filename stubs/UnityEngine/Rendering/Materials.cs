// Stand-in for the Unity engine: Shader, ComputeShader, Material and MaterialPropertyBlock. No shader code runs; values are kept.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_names = new List<string>();
        internal static readonly Dictionary<int, Vector4> s_globalVectors = new Dictionary<int, Vector4>();
        readonly bool _fromBundle;

        // Host: a shader of the game (e.g. an occluder shader of the game stand-in).
        public Shader(string name, int passCount = 1) : this(name, passCount, false) { }
        internal Shader(string name, int passCount, bool fromBundle) { this.name = name; this.passCount = passCount; _fromBundle = fromBundle; }

        public int passCount { get; }
        // Shaders of the plug-in's bundle run only when the host's device says it can run them.
        public bool isSupported => !_fromBundle || DeviceHost.Shaders;

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) { id = s_names.Count; s_names.Add(name); s_ids[name] = id; }
                return id;
            }
        }

        internal static string NameOf(int id) { lock (s_ids) return id >= 0 && id < s_names.Count ? s_names[id] : "#" + id; }
        /// <summary>
        /// Global vectors sit in a dictionary that only GetGlobalVector reads. No material or
        /// compute shader here falls back to them, unlike Unity, where shaders read unset
        /// properties from the globals.
        /// </summary>
        public static void SetGlobalVector(int nameID, Vector4 value) => s_globalVectors[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => s_globalVectors.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero;
    }

    public sealed class ComputeShader : Object
    {
        readonly string[] _kernels;
        // Instantiate makes a member-wise copy, so the dictionaries are never changed in place: each set replaces them.
        Dictionary<int, object> _values = new Dictionary<int, object>();
        Dictionary<(int kernel, int id), object> _buffers = new Dictionary<(int, int), object>();

        // Host: a compute shader with the given kernels (e.g. the game's culling shader).
        public ComputeShader(string name, params string[] kernels) { this.name = name; _kernels = kernels; }

        public bool HasKernel(string name) => Array.IndexOf(_kernels, name) >= 0;

        public int FindKernel(string name)
        {
            int index = Array.IndexOf(_kernels, name);
            if (index < 0) throw new ArgumentException("Kernel '" + name + "' not found.");
            return index;
        }

        void Kernel(int kernel) { if ((uint)kernel >= (uint)_kernels.Length) throw new ArgumentException("Kernel index (" + kernel + ") out of range"); }
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => Buffer(kernelIndex, nameID, buffer);
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => Buffer(kernelIndex, nameID, buffer);
        void Buffer(int kernel, int id, object buffer) { Kernel(kernel); _buffers = new Dictionary<(int, int), object>(_buffers) { [(kernel, id)] = buffer }; }
        public void SetVector(int nameID, Vector4 value) => _values = new Dictionary<int, object>(_values) { [nameID] = value };
        public void SetInt(int nameID, int value) => _values = new Dictionary<int, object>(_values) { [nameID] = value };

        // Nothing runs on a GPU: the dispatch is recorded.
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            Kernel(kernelIndex);
            RenderRecord.Add(new RenderPass("Dispatch", null, null, CubemapFace.Unknown, null,
                $"'{name}' kernel {_kernels[kernelIndex]} ({threadGroupsX}, {threadGroupsY}, {threadGroupsZ})"));
        }

        // Host: read back what was set.
        public object GetBuffer(int kernelIndex, int nameID) => _buffers.TryGetValue((kernelIndex, nameID), out var b) ? b : null;
        public Vector4 GetVector(int nameID) => _values.TryGetValue(nameID, out object v) && v is Vector4 x ? x : Vector4.zero;
        public int GetInt(int nameID) => _values.TryGetValue(nameID, out object v) && v is int x ? x : 0;
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public bool isEmpty => _values.Count == 0;
        /// <summary>
        /// Values, Copy and the listing ToString are extras of this stub: Unity's
        /// MaterialPropertyBlock has no way to list what was set.
        /// </summary>
        public IReadOnlyDictionary<int, object> Values => _values;
        public void Clear() => _values.Clear();
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public void SetInt(int nameID, int value) => _values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public void SetBuffer(int nameID, ComputeBuffer value) => _values[nameID] = value;

        public int GetInt(int nameID) => _values.TryGetValue(nameID, out object v) && v is int x ? x : 0;

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            foreach (var pair in _values) copy._values[pair.Key] = pair.Value;
            return copy;
        }

        /// <summary>
        /// Each entry prints as property name=value, and an id that PropertyToID never gave prints
        /// as #id. Unity's ToString gives only the type name.
        /// </summary>
        public override string ToString() => "{" + string.Join(", ", _values.Select(p => Shader.NameOf(p.Key) + "=" + Fmt.Value(p.Value))) + "}";
    }
}
