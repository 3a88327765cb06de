// Stand-in for the Unity engine: AssetBundle (reads the plain placeholder bundle: a list of the assets, no shader code) and Resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        const string Magic = "UnityFS-placeholder";
        // Path -> (kind, parameters), as listed in the bundle.
        readonly Dictionary<string, (string kind, Dictionary<string, string> values)> _entries =
            new Dictionary<string, (string, Dictionary<string, string>)>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        // Lines: the magic line first, then "shader PATH passes=N" or "compute PATH kernels=A,B"; "#" starts a comment.
        // Returns null for bytes it cannot read, as Unity does for a broken bundle.
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            string text;
            try { text = new UTF8Encoding(false, true).GetString(binary); }
            catch (ArgumentException) { return null; }
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            if (lines.Count == 0 || lines[0] != Magic) return null;
            var bundle = new AssetBundle();
            foreach (string line in lines.Skip(1))
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0] != "shader" && parts[0] != "compute") return null;
                var values = new Dictionary<string, string>();
                foreach (string part in parts.Skip(2))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) return null;
                    values[part.Substring(0, eq)] = part.Substring(eq + 1);
                }
                bundle._entries[parts[1]] = (parts[0], values);
            }
            return bundle;
        }

        // The listed asset as a stand-in of type T (same object on each call); null for a path not listed or of another type.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (this == null) throw new InvalidOperationException("The AssetBundle was unloaded.");
            if (_loaded.TryGetValue(name, out Object done)) return done as T;
            if (!_entries.TryGetValue(name, out var entry)) return null;
            string assetName = Path.GetFileNameWithoutExtension(name);
            Object asset;
            if (entry.kind == "shader" && typeof(T).IsAssignableFrom(typeof(Shader)))
                asset = new Shader(assetName, int.Parse(entry.values.TryGetValue("passes", out string p) ? p : "1"), true);
            else if (entry.kind == "compute" && typeof(T).IsAssignableFrom(typeof(ComputeShader)))
                asset = new ComputeShader(assetName, (entry.values.TryGetValue("kernels", out string k) ? k : "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            else return null;
            _loaded[name] = asset;
            return (T)asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object asset in _loaded.Values) Destroy(asset);
            _loaded.Clear();
            Destroy(this);
        }
    }

    public static class Resources
    {
        // The game stand-in ships no resources, so no path is found.
        public static T Load<T>(string path) where T : Object => null;
    }
}
