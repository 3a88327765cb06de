// Stand-in for the Unity engine: ComputeBuffer and GraphicsBuffer, holding a copy of the data set on them.
using System;

namespace UnityEngine
{
    public enum ComputeBufferType { Default = 0, Structured = 16 }

    public class ComputeBuffer
    {
        internal Array data;
        public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer count and stride must be positive.");
            this.count = count; this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }
        public bool Released { get; private set; }
        public void SetData(Array data) => this.data = GraphicsBuffer.Store(data, count, Released);
        public void Release() { Released = true; data = null; }
    }

    public class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { CopySource = 4, CopyDestination = 8, IndirectArguments = 256 }

        internal Array data;
        /// <summary>
        /// The target is ignored in this stub, while Unity creates the buffer for the usages the
        /// target names.
        /// </summary>
        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("GraphicsBuffer count and stride must be positive.");
            this.count = count; this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }
        public bool Released { get; private set; }
        public void SetData(Array data) => this.data = Store(data, count, Released);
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
