// Stand-in for the Unity engine's Input System package (the parts the game's input actions hand over) and Unity.Collections.NativeList.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { None = 0, Escape = 60, Delete = 71 }

    public class InputControl { }

    public class InputAction
    {
        public struct CallbackContext
        {
            public CallbackContext(InputControl control) { this.control = control; }
            public InputControl control { get; }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl : InputControl
    {
        public KeyControl(Key keyCode = Key.None) { this.keyCode = keyCode; }
        public Key keyCode { get; set; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2, TempJob = 3, Persistent = 4 }

    // A plain managed list in place of native memory.
    public struct NativeList<T> where T : struct
    {
        readonly List<T> _items;

        public NativeList(Allocator allocator) : this(0, allocator) { }
        public NativeList(int initialCapacity, Allocator allocator) { _items = new List<T>(initialCapacity); }

        public int Length => _items?.Count ?? 0;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T value) => _items.Add(value);
    }
}
