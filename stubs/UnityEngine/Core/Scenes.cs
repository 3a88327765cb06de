// Stand-in for the Unity engine: scenes (Scene, SceneManager, LoadSceneMode); the host switches them through EngineHost.LoadScene.
using System;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Unlike Unity, there is no Additive mode, so every load replaces the active scene.
    /// </summary>
    public enum LoadSceneMode { Single }

    public readonly struct Scene
    {
        readonly int _handle;

        internal Scene(int handle, string name) { _handle = handle; this.name = name; }

        public string name { get; }
        public bool IsValid() => _handle != 0;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object other) => other is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        static int s_next;
        static Scene s_active = new Scene(++s_next, "Untitled");
        internal static readonly Scene dontDestroy = new Scene(-1, "DontDestroyOnLoad");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => s_active;

        internal static void Load(string name, Action populate)
        {
            Scene old = s_active;
            foreach (GameObject g in GameObject.all.ToArray())
                if (!g.destroyed && g.transform.parent is null && g.sceneOf == old) Object.DestroyNow(g);
            sceneUnloaded?.Invoke(old);
            s_active = new Scene(++s_next, name);
            populate?.Invoke();
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            s_active = new Scene(++s_next, "Untitled");
        }
    }
}
