/*
 * Board tool that passes left clicks, Back and tool-end notices to the assigned LightEditor. It
 * holds the camera still while a gizmo is dragged or the pointer is over the editor window. With
 * no Editor set, every query answers as if nothing is being edited, but Escape stays suppressed.
 */
using UnityEngine;

namespace TSDynamicLights
{
    /// <summary>Owns board clicks for light editing.</summary>
    public sealed class LightPlacementTool : BoardTool
    {
        internal LightEditor Editor { get; set; }

        protected override void Begin() { }

        protected override void End() => Editor?.OnToolEnded();

        public override bool HandleCameraMovement() => Editor?.DraggingGizmo != true && Editor?.MouseOverWindow != true;

        public override bool IgnoreCameraZoom() => Editor?.MouseOverWindow == true || Editor?.DraggingGizmo == true;

        public override bool ReceiveEventsOnUIHover() => Editor?.DraggingGizmo == true;

        public override bool ShouldRightClickGoBack() => Editor?.CanRightClickCancel == true;

        public override bool IsSuppressingEscape() => true;

        public override void Back() => Editor?.Back();

        public override void OnCameraClick(CameraController.CameraClickEvent click)
        {
            // Only button 0 reaches the editor; clicks from other buttons are dropped.
            if (click.buttonID == 0) Editor?.BoardClick(click);
        }
    }
}
