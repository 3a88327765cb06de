// Stand-in for the Unity engine: the Camera component's view settings (projection math and rendering members live in Math/ and Rendering/).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new();
        float? _aspect;

        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender;

        public float fieldOfView { get; set; } = 60f;
        public float aspect { get => _aspect ?? (float)Screen.width / Screen.height; set => _aspect = value; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; } = 5f;
        public int scaledPixelWidth => Screen.width;
        public int scaledPixelHeight => Screen.height;

        // The first enabled camera of an active object.
        public static Camera main
        {
            get
            {
                foreach (Camera cam in all) if (!cam.destroyed && cam.isActiveAndEnabled) return cam;
                return null;
            }
        }
    }
}
