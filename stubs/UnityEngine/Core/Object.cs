// Stand-in for the Unity engine: Object (names, deferred destruction, Unity's null comparison), HideFlags, DefaultExecutionOrder.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideInHierarchy = 1, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int s_next;
        internal int id = ++s_next;
        internal bool destroyed, pending;
        internal string _name = "";

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject._name : _name;
            set { if (this is Component c && c.gameObject is not null) c.gameObject._name = value; else _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        // Takes effect at the end of the frame (EngineHost.Frame).
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.pending) return;
            obj.pending = true;
            EngineHost.pendingDestroy.Add(obj);
        }

        /// <summary>
        /// Unlike Unity, which accepts only a root object or a component on one and otherwise
        /// warns, this marks the root of the object's hierarchy, so the whole hierarchy moves.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            Transform t = go.transform;
            while (t.parent is not null) t = t.parent;
            t.gameObject.sceneOf = SceneManagement.SceneManager.dontDestroy;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject g in GameObject.all)
            {
                if (g.destroyed || !includeInactive && !g.activeInHierarchy) continue;
                if (g is T self) found.Add(self);
                foreach (Component c in g.components) if (c is T match) found.Add(match);
            }
            return found.ToArray();
        }

        // A shallow copy, enough for assets such as compute shaders.
        public static T Instantiate<T>(T original) where T : Object
        {
            // A cloned GameObject shares the original's component list and transform and is not
            // added to GameObject.all, unlike Unity, which copies the hierarchy and its
            // components.
            var copy = (T)original.MemberwiseClone();
            copy.id = ++s_next;
            copy.pending = false;
            copy._name = original._name + "(Clone)";
            return copy;
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                var tree = new List<GameObject>();
                go.Collect(tree);
                if (go.activeInHierarchy) GameObject.Propagate(go, false);
                foreach (GameObject g in tree)
                    foreach (Component c in g.components.ToArray()) Finish(c);
                foreach (GameObject g in tree) { g.destroyed = true; GameObject.all.Remove(g); }
                go.transform.parent?.children.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                if (c is Transform) return;
                if (c is MonoBehaviour b && b.awoken && b.enabled && c.gameObject.activeInHierarchy) Messages.Send(b, "OnDisable");
                Finish(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void Finish(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.awoken) Messages.Send(b, "OnDestroy");
                MonoBehaviour.all.Remove(b);
            }
            if (c is Camera cam) Camera.all.Remove(cam);
            c.destroyed = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
    }
}
