using BepInEx.Logging;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TSDynamicLights
{
    /// <summary>
    /// Adds one clearly indented entry under "Installed Mods" on the pre-login screen. It watches
    /// scene loading and unloading, so the entry follows the login scene.
    /// </summary>
    internal sealed class LoginModBadge : IDisposable
    {
        private const string LoginScene = "Login";
        private const string TargetObjectName = "Copyright Text";
        private const string Header = "Installed Mods:";
        private const string HeaderSuffix = "\n\nInstalled Mods:";
        private readonly string _entry, _entryPrefix;
        private readonly ManualLogSource _log;
        private TMP_Text _target;
        private bool _addedHeader;

        public LoginModBadge(string name, string version, ManualLogSource log)
        {
            string modName = name.Trim();
            _entry = "\n<indent=5%>" + modName + " - " + version.Trim() + "</indent>";
            // The prefix leaves out the version, so a line for this mod with any version counts as
            // already present.
            _entryPrefix = "<indent=5%>" + modName + " - ";
            _log = log;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            Apply(SceneManager.GetActiveScene());
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) => Apply(scene);

        private void OnSceneUnloaded(Scene scene)
        {
            if (scene.name != LoginScene) return;
            _target = null;
            _addedHeader = false;
        }

        private void Apply(Scene scene)
        {
            if (!scene.IsValid() || scene.name != LoginScene) return;
            try
            {
                // Inactive objects are included, and only objects in this scene are considered
                // below.
                TMP_Text[] texts = UnityEngine.Object.FindObjectsOfType<TMP_Text>(true);
                foreach (TMP_Text text in texts)
                {
                    if (text == null || text.name != TargetObjectName || text.gameObject.scene != scene) continue;
                    string current = text.text ?? String.Empty;
                    // If the line already exists, the text is left alone and _target stays unset,
                    // so Dispose will not touch it.
                    if (current.IndexOf(_entryPrefix, StringComparison.OrdinalIgnoreCase) >= 0) return;
                    _target = text;
                    _addedHeader = current.IndexOf(Header, StringComparison.OrdinalIgnoreCase) < 0;
                    // Text without the header gains a blank line, the header, then the entry, for
                    // example "...\n\nInstalled Mods:\n<indent=5%>Name - v</indent>".
                    text.text = current + (_addedHeader ? HeaderSuffix : String.Empty) + _entry;
                    return;
                }
            }
            catch (Exception ex) { _log?.LogWarning("Could not add the login screen mod entry: " + ex.Message); }
        }

        /// <summary>
        /// Unsubscribes first, then removes the first exact copy of the entry. The header is
        /// removed only if this instance added it and it now ends the text. If the entry is no
        /// longer present, the text is unchanged.
        /// </summary>
        public void Dispose()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            if (_target == null) return;
            try
            {
                string current = _target.text ?? String.Empty;
                int index = current.IndexOf(_entry, StringComparison.Ordinal);
                if (index >= 0)
                {
                    current = current.Remove(index, _entry.Length);
                    if (_addedHeader && current.EndsWith(HeaderSuffix, StringComparison.Ordinal))
                        current = current.Substring(0, current.Length - HeaderSuffix.Length);
                    _target.text = current;
                }
            }
            catch (Exception ex) { _log?.LogWarning("Could not remove the login screen mod entry: " + ex.Message); }
            _target = null;
            _addedHeader = false;
        }
    }
}
