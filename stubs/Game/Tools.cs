// Stand-in for the game: the camera controller (board clicks, pan, zoom, look-at, placeables
// raycast), the board tools and their manager, and the input actions (Delete, Escape).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Bounce.Singletons;
using Bouncyrock.Physics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Bouncyrock.Physics
{
    public struct HitInfo
    {
        internal Vector3 Point;
        internal float TopY;

        // The point on the top face of the placeable that was hit.
        public Vector3 GetTargetPosition() => new Vector3(Point.x, TopY, Point.z);
    }
}

public sealed class CameraController : SimpleSingletonBehaviour<CameraController>
{
    public enum ClickEventInteraction { Down, Drag, Up }

    public struct CameraClickEvent
    {
        public int buttonID;
        public Vector2 position;
        public ClickEventInteraction interactionType;
        public bool isClick;
        public bool isHoveringOverUI;
        public Vector3 buildPlanePoint;
    }

    public static class Raycast
    {
        // Ray from the mouse against the placed tiles' boxes; the nearest hit wins.
        public static bool GetRayPointOnPlaceables(ref HitInfo hitInfo, bool includeHidden)
        {
            var board = BoardSessionManager.BoardPresentation;
            if (!HasInstance || board == null) return false;
            Ray ray = Instance._camera.ScreenPointToRay(Input.mousePosition);
            float best = float.MaxValue;
            foreach (var box in board.Tiles)
            {
                if (!IntersectRay(box, ray, out float distance) || distance >= best) continue;
                best = distance;
                hitInfo.Point = ray.GetPoint(distance);
                hitInfo.TopY = box.max.y;
            }
            return best < float.MaxValue;
        }

        static bool IntersectRay(Bounds box, Ray ray, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            Vector3 min = box.min, max = box.max, o = ray.origin, d = ray.direction;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = Mathf.Max(near, t1);
                far = Mathf.Min(far, t2);
                if (near > far) { distance = 0f; return false; }
            }
            distance = near;
            return true;
        }
    }

    Camera _camera;
    readonly bool[] _down = new bool[3];
    readonly bool[] _dragged = new bool[3];
    readonly Vector2[] _downAt = new Vector2[3];
    readonly Vector2[] _last = new Vector2[3];

    public ComputeShader CullingComputeShader { get; internal set; }

    protected override void Awake()
    {
        base.Awake();
        _camera = GetComponent<Camera>();
    }

    public static Camera GetCamera() => HasInstance ? Instance._camera : null;

    // Turns to face the point, then moves so the camera stays as far from what it looks at as before.
    public static void LookAtTarget(Vector3 point)
    {
        Transform t = Instance.transform;
        float distance = Instance.FocusDistance();
        Vector3 to = point - t.position;
        Vector3 direction = to.sqrMagnitude > 1e-6f ? to.normalized : t.forward;
        t.rotation = Quaternion.LookRotation(direction);
        t.position = point - direction * distance;
    }

    float FocusDistance()
    {
        var ray = new Ray(transform.position, transform.forward);
        return new Plane(Vector3.up, 0f).Raycast(ray, out float enter) && enter > 0f ? enter : 10f;
    }

    Vector3 BuildPlanePoint(Vector2 screen)
    {
        Ray ray = _camera.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
        return new Plane(Vector3.up, 0f).Raycast(ray, out float enter) && enter > 0f ? ray.GetPoint(enter) : Vector3.zero;
    }

    void Update()
    {
        BoardTool tool = BoardToolManager.CurrentTool;
        foreach (HostInputEvent e in HostInput.FrameEvents)
        {
            var screen = new Vector2(e.Position.x, Screen.height - e.Position.y);
            int b = e.Button;
            switch (e.Kind)
            {
                case HostInputKind.MouseDown when b >= 0 && b < 3:
                    _down[b] = true; _dragged[b] = false; _downAt[b] = _last[b] = screen;
                    Send(tool, b, screen, ClickEventInteraction.Down, false);
                    break;
                case HostInputKind.MouseDrag when b >= 0 && b < 3 && _down[b]:
                    if ((screen - _downAt[b]).sqrMagnitude > 4f) _dragged[b] = true;
                    if (b != 0 && tool != null && tool.HandleCameraMovement()) Pan(_last[b], screen);
                    _last[b] = screen;
                    Send(tool, b, screen, ClickEventInteraction.Drag, false);
                    break;
                case HostInputKind.MouseUp when b >= 0 && b < 3 && _down[b]:
                    _down[b] = false;
                    bool click = !_dragged[b] && (screen - _downAt[b]).sqrMagnitude <= 4f;
                    bool delivered = Send(tool, b, screen, ClickEventInteraction.Up, click);
                    if (b == 1 && click && delivered && tool.ShouldRightClickGoBack()) tool.Back();
                    break;
                case HostInputKind.Scroll:
                    if (tool == null || !tool.IgnoreCameraZoom()) Zoom(e.Scroll);
                    break;
            }
        }
    }

    bool Send(BoardTool tool, int button, Vector2 screen, ClickEventInteraction interaction, bool click)
    {
        if (tool == null) return false;
        bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        if (overUI && !tool.ReceiveEventsOnUIHover()) return false;
        tool.OnCameraClick(new CameraClickEvent
        {
            buttonID = button, position = screen, interactionType = interaction, isClick = click,
            isHoveringOverUI = overUI, buildPlanePoint = BuildPlanePoint(screen),
        });
        return true;
    }

    // Grab-and-drag: the ground point under the mouse follows the mouse.
    void Pan(Vector2 from, Vector2 to)
    {
        Vector3 delta = BuildPlanePoint(from) - BuildPlanePoint(to);
        transform.position += new Vector3(delta.x, 0f, delta.z);
    }

    // Positive scroll moves the camera toward what it looks at, never closer than 1 unit.
    void Zoom(float scroll)
    {
        float distance = FocusDistance();
        float step = Mathf.Max(Mathf.Min(scroll, distance - 1f), distance - 50f);
        transform.position += transform.forward * step;
    }
}

public abstract class BoardTool : MonoBehaviour
{
    internal static readonly List<BoardTool> All = new List<BoardTool>();

    public bool IsActiveTool => BoardToolManager.CurrentTool == this;

    protected virtual void Begin() { }
    protected virtual void End() { }
    internal void BeginTool() => Begin();
    internal void EndTool() => End();

    public virtual bool CanSwitchAwayFromThisTool() => true;
    public virtual bool HandleCameraMovement() => true;
    public virtual bool IgnoreCameraZoom() => false;
    public virtual bool ReceiveEventsOnUIHover() => false;
    public virtual bool ShouldRightClickGoBack() => false;
    public virtual bool IsSuppressingEscape() => false;
    public virtual void Back() { }
    public virtual void OnCameraClick(CameraController.CameraClickEvent click) { }

    void Awake() => All.Add(this);
    void OnDestroy() => All.Remove(this);
}

public sealed class DefaultBoardTool : BoardTool { }

public sealed class BoardToolManager : SingletonBehaviour<BoardToolManager>
{
    public enum Type { Normal }

    public static BoardTool CurrentTool { get; private set; }
    public static bool IsUIExpanded { get; internal set; }

    protected override void Awake()
    {
        base.Awake();
        ControllerManager.OnEscapePress += ControllerManager_OnEscapePress;
    }

    protected override void OnDestroy()
    {
        ControllerManager.OnEscapePress -= ControllerManager_OnEscapePress;
        if (ReferenceEquals(Instance, this)) CurrentTool = null;
        base.OnDestroy();
    }

    // The manager's own child tool of that type, made if there is none.
    public void SwitchToTool<T>() where T : BoardTool
    {
        T tool = null;
        foreach (var candidate in BoardTool.All)
            if (candidate is T match && candidate != null && candidate.transform.parent == transform) { tool = match; break; }
        if (tool == null)
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(transform, false);
            tool = go.AddComponent<T>();
        }
        SwitchToTool(tool, Type.Normal);
    }

    void SwitchToTool(BoardTool tool, Type type)
    {
        if (tool == CurrentTool) return;
        BoardTool old = CurrentTool;
        if (old != null && !old.CanSwitchAwayFromThisTool()) return;
        CurrentTool = tool;
        if (old != null) old.EndTool();
        tool.BeginTool();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ControllerManager_OnEscapePress()
    {
        if (GUIManager.MainMenuIsOpen) { GUIManager.MainMenuIsOpen = false; return; }
        if (GameSettings.IsOpen) { GameSettings.IsOpen = false; return; }
        BoardTool tool = CurrentTool;
        if (tool == null || tool.IsSuppressingEscape()) return;
        if (!(tool is DefaultBoardTool)) SwitchToTool<DefaultBoardTool>();
        else GUIManager.MainMenuIsOpen = true;
    }
}

// Reads the keyboard each frame and performs the game's input actions.
public sealed class ControllerManager : SimpleSingletonBehaviour<ControllerManager>
{
    public sealed class ActionEvent
    {
        readonly string _name;
        internal ActionEvent(string name) => _name = name;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Performed(InputAction.CallbackContext context) => GameHost.Print("[game] " + _name + " action");
    }

    public static class ToolControls
    {
        public static readonly ActionEvent Delete = new ActionEvent("tool Delete");
    }

    public static event Action OnEscapePress;

    void Update()
    {
        foreach (HostInputEvent e in HostInput.FrameEvents)
        {
            if (e.Kind != HostInputKind.KeyDown) continue;
            if (e.Key == KeyCode.Delete) ToolControls.Delete.Performed(new InputAction.CallbackContext(new KeyControl(Key.Delete)));
            else if (e.Key == KeyCode.Escape) OnEscapePress?.Invoke();
        }
    }
}
