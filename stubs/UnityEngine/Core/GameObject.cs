// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour and the message calls (Awake, OnEnable, ...).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal Scene sceneOf;
        bool _active = true;

        public GameObject(string name)
        {
            _name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            sceneOf = SceneManager.GetActiveScene();
            all.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public Scene scene
        {
            get
            {
                Transform t = transform;
                while (t.parent is not null) t = t.parent;
                return t.gameObject.sceneOf;
            }
        }

        // Only the cube is made.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unlike Unity, which also adds a collider matching the shape, this adds only a mesh
            // filter and a mesh renderer.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            go.AddComponent<MeshRenderer>();
            return go;
        }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool before = activeInHierarchy;
            _active = value;
            if (before != activeInHierarchy) Propagate(this, !before);
        }

        // Sends Awake/OnEnable or OnDisable down a subtree whose activeInHierarchy just changed.
        internal static void Propagate(GameObject g, bool nowActive)
        {
            foreach (Component c in g.components.ToArray())
            {
                if (c is not MonoBehaviour b || b.destroyed) continue;
                if (nowActive) { if (!b.awoken) b.Wake(); else if (b.enabled) Messages.Send(b, "OnEnable"); }
                else if (b.awoken && b.enabled) Messages.Send(b, "OnDisable");
            }
            foreach (Transform child in g.transform.children.ToArray())
                if (child.gameObject._active) Propagate(child.gameObject, nowActive);
        }

        internal void Collect(List<GameObject> tree)
        {
            tree.Add(this);
            foreach (Transform child in transform.children) child.gameObject.Collect(tree);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Unlike Unity, [RequireComponent] and [DisallowMultipleComponent] are not honoured
            // here, and adding a second Transform is not refused.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is RectTransform rect)
            {
                transform.MoveTo(rect);
                components[0] = rect;
                transform = rect;
                return rect;
            }
            components.Add(c);
            if (c is Camera cam) Camera.all.Add(cam);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.all.Add(b);
                if (activeInHierarchy) b.Wake();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T match) return match;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour b && b.awoken && !destroyed && gameObject.activeInHierarchy)
                    Messages.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject is not null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new();
        internal bool awoken;

        public bool useGUILayout { get; set; } = true;

        internal void Wake()
        {
            awoken = true;
            Messages.Send(this, "Awake");
            if (enabled && !destroyed && gameObject.activeInHierarchy) Messages.Send(this, "OnEnable");
        }
    }

    // Finds a behaviour's messages by reflection (public or not, on its type and base types) and calls them as Unity does:
    // an exception is logged and the frame goes on.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();
        static readonly Dictionary<Type, int> s_order = new();

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo method)) return method;
            // Only OnApplicationFocus is looked up with a bool parameter; every other message must
            // take no parameters to be found, so an OnApplicationPause(bool) handler, which Unity
            // calls with a bool, is never found here.
            Type[] args = name == "OnApplicationFocus" ? new[] { typeof(bool) } : Type.EmptyTypes;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(name, flags, null, args, null);
            return s_methods[(type, name)] = method;
        }

        internal static void Send(MonoBehaviour b, string name, object arg = null)
        {
            MethodInfo method = Find(b.GetType(), name);
            if (method == null) return;
            try { method.Invoke(b, arg == null ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Log(b.GetType().Name + "." + name, e.InnerException); }
        }

        // To every live, enabled behaviour of an active object, in order.
        internal static void Broadcast(string name, object arg = null)
        {
            foreach (MonoBehaviour b in Sorted()) if (!b.destroyed && b.isActiveAndEnabled) Send(b, name, arg);
        }

        /// <summary>
        /// Exceptions are written to standard error, unlike Unity, which routes them through
        /// Debug.LogException and its log handlers.
        /// </summary>
        internal static void Log(string where, Exception e) => Console.Error.WriteLine("[engine] exception in " + where + ": " + e);

        static int Order(MonoBehaviour b)
        {
            Type t = b.GetType();
            if (!s_order.TryGetValue(t, out int order))
                s_order[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        // Live behaviours by DefaultExecutionOrder, then creation order.
        internal static List<MonoBehaviour> Sorted()
        {
            var list = new List<MonoBehaviour>(MonoBehaviour.all);
            list.Sort((a, b) => Order(a) != Order(b) ? Order(a).CompareTo(Order(b)) : a.id.CompareTo(b.id));
            return list;
        }
    }
}
