// Stand-in for the Unity engine: the Camera's projection math (view space is right-handed, looking down -z).
namespace UnityEngine
{
    public partial class Camera
    {
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
        }

        // x and y from 0 to 1 from the bottom-left; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            if (clip.w == 0f) clip.w = 1e-7f;
            return new Vector3(clip.x / clip.w * 0.5f + 0.5f, clip.y / clip.w * 0.5f + 0.5f, -view.z);
        }

        // The ray starts on the near plane and runs through the viewport point (z ignored).
        public Ray ViewportPointToRay(Vector3 position)
        {
            Matrix4x4 clipToWorld = (projectionMatrix * worldToCameraMatrix).inverse;
            float x = position.x * 2f - 1f, y = position.y * 2f - 1f;
            Vector3 near = clipToWorld.MultiplyPoint(new Vector3(x, y, -1f)), far = clipToWorld.MultiplyPoint(new Vector3(x, y, 0.95f));
            return new Ray(near, far - near);
        }

        // Screen position in pixels from the bottom-left.
        public Ray ScreenPointToRay(Vector3 position) =>
            ViewportPointToRay(new Vector3(position.x / Screen.width, position.y / Screen.height, position.z));
    }
}
