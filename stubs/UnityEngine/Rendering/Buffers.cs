// Stand-in for the Unity engine: ComputeBuffer and GraphicsBuffer, holding a copy of the data set on them.
using System;

namespace UnityEngine
{
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }

    public class ComputeBuffer : IDisposable
    {
        internal Array data;
        public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer count and stride must be positive.");
            this.count = count; this.stride = stride; this.type = type;
        }

        public int count { get; }
        public int stride { get; }
        public ComputeBufferType type { get; }
        public bool IsValid() => !Released;
        public bool Released { get; private set; }
        public void SetData(Array data) => this.data = GraphicsBuffer.Store(data, count, Released);
        public void GetData(Array data) { if (this.data != null) Array.Copy(this.data, data, Math.Min(data.Length, this.data.Length)); }
        public void Release() { Released = true; data = null; }
        public void Dispose() => Release();
    }

    public class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }

        internal Array data;
        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("GraphicsBuffer count and stride must be positive.");
            this.target = target; this.count = count; this.stride = stride;
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => !Released;
        public bool Released { get; private set; }
        public void SetData(Array data) => this.data = Store(data, count, Released);
        public void GetData(Array data) { if (this.data != null) Array.Copy(this.data, data, Math.Min(data.Length, this.data.Length)); }
        public void Release() { Released = true; data = null; }
        public void Dispose() => Release();

        internal static Array Store(Array data, int count, bool released)
        {
            if (released) throw new ObjectDisposedException("The buffer was released.");
            if (data.Length > count) throw new ArgumentException("More data than the buffer holds.");
            return (Array)data.Clone();
        }
    }
}
