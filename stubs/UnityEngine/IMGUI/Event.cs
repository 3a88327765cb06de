// Stand-in for the Unity engine: the IMGUI event of the pass being run.
namespace UnityEngine
{
    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public int button;
        public KeyCode keyCode;
        public char character;
        internal Vector2 delta;
        internal Vector2 screenMouse;

        // Top-left origin, local to the current window, group or scroll view.
        public Vector2 mousePosition => screenMouse - GUIState.Origin;

        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }
}
