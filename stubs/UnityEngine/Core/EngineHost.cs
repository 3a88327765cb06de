// Stand-in for the Unity engine: the frame loop and the host's side (input, focus, screen, scene switch), Time, Screen, Input, KeyCode.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<Object> pendingDestroy = new();

        public static event Action FrameStarted;

        public static void Frame()
        {
            Time.frameCount++;
            // Time advances by exactly 1/60 s per frame here, unlike Unity, where
            // unscaledTimeAsDouble follows real elapsed time; after 120 frames it reads 2.0,
            // however long they took.
            Time.unscaledTimeAsDouble = Time.frameCount / 60.0;
            RenderingHost.BeginFrame();
            FrameStarted?.Invoke();
            HostInput.Apply();
            Messages.Broadcast("Update");
            Messages.Broadcast("LateUpdate");
            foreach (Camera cam in Camera.all.ToArray())
            {
                if (cam.destroyed || !cam.isActiveAndEnabled) continue;
                try { Camera.onPreRender?.Invoke(cam); }
                catch (Exception e) { Messages.Log("Camera.onPreRender", e); }
            }
            List<MonoBehaviour> gui = Messages.Sorted().FindAll(b => b.isActiveAndEnabled && Messages.Find(b.GetType(), "OnGUI") != null);
            GUIHost.RunPasses(gui, b => () => { if (!b.destroyed && b.isActiveAndEnabled) Messages.Send(b, "OnGUI"); }, HostInput.FrameEvents);
            FlushDestroyed();
        }

        static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) Object.DestroyNow(o);
            }
        }

        public static void Reset()
        {
            foreach (GameObject g in GameObject.all.ToArray())
                if (!g.destroyed && g.transform.parent is null) Object.DestroyNow(g);
            FlushDestroyed();
            GameObject.all.Clear();
            MonoBehaviour.all.Clear();
            Camera.all.Clear();
            EventSystem.current = null;
            SceneManager.Reset();
            Time.frameCount = 0;
            Time.unscaledTimeAsDouble = 0;
            HostInput.Reset();
            SetScreen(1920, 1080);
            FrameStarted = null;
            Camera.onPreRender = null;
            GUIHost.Reset();
            RenderingHost.Reset();
        }

        // The old scene's objects (not those kept by DontDestroyOnLoad) are destroyed, sceneUnloaded fires, the new scene
        // becomes active, populate (if any) builds its objects, then sceneLoaded fires.
        public static void LoadScene(string name, Action populate) => SceneManager.Load(name, populate);

        public static void SetFocus(bool focus) => Messages.Broadcast("OnApplicationFocus", focus);

        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public enum HostInputKind { MouseDown, MouseDrag, MouseUp, MouseMove, KeyDown, Scroll }

    public sealed class HostInputEvent
    {
        public HostInputKind Kind;
        public int Button;
        public Vector2 Position; // top-left screen pixels
        public KeyCode Key;
        public char Character;
        public float Scroll;
    }

    // Queued now, applied in order in the next EngineHost.Frame().
    public static class HostInput
    {
        static readonly List<HostInputEvent> s_queue = new();
        static HostInputEvent[] s_current = Array.Empty<HostInputEvent>();

        public static IReadOnlyList<HostInputEvent> FrameEvents => s_current;

        public static void MouseDown(int button, Vector2 topLeft) => Mouse(HostInputKind.MouseDown, button, topLeft);
        public static void MouseDrag(int button, Vector2 topLeft) => Mouse(HostInputKind.MouseDrag, button, topLeft);
        public static void MouseUp(int button, Vector2 topLeft) => Mouse(HostInputKind.MouseUp, button, topLeft);
        public static void MouseMove(Vector2 topLeft) => Mouse(HostInputKind.MouseMove, 0, topLeft);
        public static void KeyDown(KeyCode key, char character = '\0') => s_queue.Add(new HostInputEvent { Kind = HostInputKind.KeyDown, Key = key, Character = character });
        public static void Scroll(float delta) => s_queue.Add(new HostInputEvent { Kind = HostInputKind.Scroll, Scroll = delta });

        static void Mouse(HostInputKind kind, int button, Vector2 topLeft) =>
            s_queue.Add(new HostInputEvent { Kind = kind, Button = button, Position = topLeft });

        internal static void Apply()
        {
            s_current = s_queue.ToArray();
            s_queue.Clear();
            Input.down.Clear();
            foreach (HostInputEvent e in s_current)
            {
                switch (e.Kind)
                {
                    case HostInputKind.KeyDown: Input.down.Add(e.Key); e.Position = Input.pointer; break;
                    case HostInputKind.Scroll: e.Position = Input.pointer; break;
                    default:
                        Input.pointer = e.Position;
                        if (e.Kind == HostInputKind.MouseDown) { Input.buttons[e.Button] = true; Input.down.Add(KeyCode.Mouse0 + e.Button); }
                        else if (e.Kind == HostInputKind.MouseUp) Input.buttons[e.Button] = false;
                        break;
                }
            }
        }

        internal static void Reset()
        {
            s_queue.Clear();
            s_current = Array.Empty<HostInputEvent>();
            Input.down.Clear();
            Array.Clear(Input.buttons, 0, Input.buttons.Length);
            Input.pointer = default;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size changes only through EngineHost.SetScreen and is 1920x1080 at start and
        /// after Reset, unlike Unity, where it follows the real window or display.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new();
        internal static readonly bool[] buttons = new bool[7];
        internal static Vector2 pointer; // top-left

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < buttons.Length && buttons[button];
        public static Vector3 mousePosition => new Vector3(pointer.x, Screen.height - pointer.y, 0f);
    }

    public enum KeyCode
    {
        /// <summary>
        /// Only some of Unity's KeyCode members are here, each with its Unity value; others, such
        /// as the keypad keys and F13 to F15, are absent.
        /// </summary>
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
