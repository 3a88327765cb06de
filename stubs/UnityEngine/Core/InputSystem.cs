// Stand-in for the Unity engine's Input System package (the parts the game's input actions hand over) and Unity.Collections.NativeList.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { Delete = 71 }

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
        public KeyControl(Key keyCode) { this.keyCode = keyCode; }
        public Key keyCode { get; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Persistent = 4 }

    // A plain managed list in place of native memory.
    public struct NativeList<T> where T : struct
    {
        readonly List<T> _items;

        public NativeList(Allocator allocator) { _items = new List<T>(); }

        public int Length => _items?.Count ?? 0;
        public T this[int index] => _items[index];
        public void Add(T value) => _items.Add(value);
    }
}
