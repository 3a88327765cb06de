// Stand-in for the Unity engine: Transform (local pose, parent chain, world pose) and RectTransform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform _parent;

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Transform parent => _parent;

        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // A point in this transform's local space, in world space.
        Vector3 ToWorld(Vector3 p)
        {
            for (Transform t = this; t is not null; t = t._parent)
                p = t.localPosition + t.localRotation * new Vector3(t.localScale.x * p.x, t.localScale.y * p.y, t.localScale.z * p.z);
            return p;
        }

        Vector3 FromWorld(Vector3 w)
        {
            if (_parent is not null) w = _parent.FromWorld(w);
            Vector3 p = Inverse(localRotation) * (w - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.ToWorld(localPosition);
            set => localPosition = _parent is null ? value : _parent.FromWorld(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent is null ? local : _parent.localToWorldMatrix * local;
            }
        }

        /// <summary>
        /// Unlike Unity, worldPositionStays keeps only world position and rotation: localScale is
        /// left unchanged, and no OnTransformParentChanged message is sent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            bool before = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
            if (before != gameObject.activeInHierarchy) GameObject.Propagate(gameObject, !before);
        }

        // Hands pose, parent and children over to the RectTransform that replaces this transform.
        internal void MoveTo(Transform next)
        {
            next.localPosition = localPosition;
            next.localRotation = localRotation;
            next.localScale = localScale;
            next._parent = _parent;
            if (_parent is not null) _parent.children[_parent.children.IndexOf(this)] = next;
            next.children.AddRange(children);
            foreach (Transform child in children) child._parent = next;
            children.Clear();
            destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The rectangle this transform covers inside its parent's rectangle (both with a bottom-left origin).
        internal Rect Place(Rect p)
        {
            float ax0 = p.x + anchorMin.x * p.width, ay0 = p.y + anchorMin.y * p.height;
            float ax1 = p.x + anchorMax.x * p.width, ay1 = p.y + anchorMax.y * p.height;
            float w = ax1 - ax0 + sizeDelta.x, h = ay1 - ay0 + sizeDelta.y;
            float px = ax0 + (ax1 - ax0) * pivot.x + anchoredPosition.x, py = ay0 + (ay1 - ay0) * pivot.y + anchoredPosition.y;
            return new Rect(px - pivot.x * w, py - pivot.y * h, w, h);
        }
    }
}
