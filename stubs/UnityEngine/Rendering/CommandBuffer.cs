// Stand-in for the Unity engine: CommandBuffer and its identifiers. Nothing is drawn: every call is kept as a Command with its arguments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterFinalPass = 9, BeforeForwardOpaque = 10 }

    public enum MeshTopology { Triangles = 0 }
    public enum BuiltinRenderTextureType { None = 0, CameraTarget = 2 }

    public readonly struct RenderTargetIdentifier
    {
        public readonly BuiltinRenderTextureType Type;
        public readonly int NameId;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { Type = type; NameId = -1; }
        /// <summary>
        /// An identifier made from a property id gets Type None in this stub. Unity's
        /// RenderTargetIdentifier marks it as BuiltinRenderTextureType.PropertyName instead.
        /// </summary>
        public RenderTargetIdentifier(int nameID) { Type = BuiltinRenderTextureType.None; NameId = nameID; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public override string ToString() => NameId >= 0 ? Shader.NameOf(NameId) : Type.ToString();
    }

    // One recorded call: its name, its arguments as passed, and a copy of its property block taken at the time of the call.
    public sealed class Command
    {
        public readonly string Name;
        public readonly object[] Args;
        public readonly MaterialPropertyBlock Properties;
        internal Command(string name, object[] args, MaterialPropertyBlock properties)
        {
            Name = name; Args = args; Properties = properties?.Copy();
        }

        public override string ToString()
        {
            // The first argument of these calls is a shader property id.
            bool idFirst = Name.StartsWith("SetGlobal") || Name.EndsWith("TemporaryRT");
            var parts = Args.Select((a, i) => idFirst && i == 0 && a is int id ? Shader.NameOf(id) : Fmt.Value(a));
            return Name + "(" + string.Join(", ", parts) + ")" + (Properties is null || Properties.isEmpty ? "" : " " + Properties);
        }
    }

    public class CommandBuffer
    {
        readonly List<Command> _commands = new List<Command>();
        public string name { get; set; } = "";
        public IReadOnlyList<Command> Commands => _commands;
        public bool Released { get; private set; }

        void Add(string call, MaterialPropertyBlock properties, params object[] args)
        {
            if (Released) throw new ObjectDisposedException("CommandBuffer '" + name + "' was released.");
            _commands.Add(new Command(call, args, properties));
        }

        public void Clear() => _commands.Clear();
        public void Release() { _commands.Clear(); Released = true; }

        public void SetGlobalFloat(int nameID, float value) => Add(nameof(SetGlobalFloat), null, nameID, value);
        public void SetGlobalVector(int nameID, Vector4 value) => Add(nameof(SetGlobalVector), null, nameID, value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Add(nameof(SetGlobalMatrix), null, nameID, value);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            Add(nameof(GetTemporaryRT), null, nameID, width, height, depthBuffer, filter, format);
        public void ReleaseTemporaryRT(int nameID) => Add(nameof(ReleaseTemporaryRT), null, nameID);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add(nameof(SetRenderTarget), null, rt);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
            Add(nameof(ClearRenderTarget), null, clearDepth, clearColor, backgroundColor);
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount,
            int instanceCount, MaterialPropertyBlock properties) =>
            Add(nameof(DrawProcedural), properties, matrix, material, shaderPass, topology, vertexCount, instanceCount);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) =>
            Add(nameof(DrawMesh), null, mesh, matrix, material, submeshIndex, shaderPass);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) =>
            Add(nameof(DrawRenderer), null, renderer, material, submeshIndex, shaderPass);
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, GraphicsBuffer bufferWithArgs,
            int argsOffset, MaterialPropertyBlock properties) =>
            Add(nameof(DrawMeshInstancedIndirect), properties, mesh, submeshIndex, material, shaderPass, bufferWithArgs, argsOffset);

        public override string ToString() =>
            "CommandBuffer '" + name + "' (" + _commands.Count + ")" + string.Concat(_commands.Select(c => "\n  " + c));
    }

    // Readable, culture-independent text for recorded values.
    internal static class Fmt
    {
        static string F(float f) => (f == 0f ? 0f : f).ToString("0.#####", CultureInfo.InvariantCulture);

        internal static string Value(object value) => value switch
        {
            null => "null",
            float f => F(f),
            bool b => b ? "true" : "false",
            Vector3 v => $"({F(v.x)}, {F(v.y)}, {F(v.z)})",
            Vector4 v => $"({F(v.x)}, {F(v.y)}, {F(v.z)}, {F(v.w)})",
            Color c => $"RGBA({F(c.r)}, {F(c.g)}, {F(c.b)}, {F(c.a)})",
            Matrix4x4 m => m == Matrix4x4.identity ? "identity"
                : "[" + string.Join("; ", Enumerable.Range(0, 4).Select(r => Value(m.GetRow(r)).Trim('(', ')'))) + "]",
            Object o => o == null ? "null" : "'" + o.name + "'",
            ComputeBuffer b => $"ComputeBuffer({b.count}x{b.stride})",
            GraphicsBuffer b => $"GraphicsBuffer({b.count}x{b.stride})",
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }
}
