/*
 * Keeps one board's lights in memory and saves them to a JSON file named after the board's GUID in
 * the given directory. SwitchBoard loads a board, but first flushes unsaved edits of the previous
 * board and refuses the switch if that save fails. Add, Remove, Adopt and Changed bump Revision
 * and schedule a save, which Tick performs once the delay has passed. A file that exists but
 * cannot be read or parsed puts the store in a load-failed state that blocks every edit and every
 * save, so the file on disk stays as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace TSDynamicLights
{
    /// <summary>Per-board light file. Existing content is never overwritten after a load or parse error.</summary>
    internal sealed class BoardLightStore
    {
        [Serializable]
        private sealed class Document
        {
            /// <summary>
            /// Required.Always makes a file without a Lights property fail to parse, so SwitchBoard
            /// treats it as unreadable and protects it instead of loading it as an empty board.
            /// </summary>
            [JsonProperty(Required = Required.Always)] public List<LightEntry> Lights = new List<LightEntry>();
        }

        /// <summary>Serializes <see cref="Vector3"/> and <see cref="Color"/> by their public fields only.</summary>
        private sealed class LightContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization serialization)
            {
                // Vector3 and Color get only their public instance fields (x, y, z or r, g, b, a),
                // so computed properties such as normalized are not written. Every other type uses
                // the default contract.
                if (type != typeof(Vector3) && type != typeof(Color)) return base.CreateProperties(type, serialization);
                var properties = new List<JsonProperty>(4);
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    properties.Add(CreateProperty(field, MemberSerialization.OptOut));
                return properties;
            }
        }

        /// <summary>
        /// Loading, saving and snapshots all use these settings. CheckAdditionalContent rejects
        /// text left after the JSON value and MaxDepth caps nesting at 16. Both fail with
        /// JsonException, which IsIoOrFormatError counts as a format error.
        /// </summary>
        private static readonly JsonSerializerSettings Serializer = new JsonSerializerSettings
        {
            ContractResolver = new LightContractResolver(),
            CheckAdditionalContent = true,
            MaxDepth = 16,
            Formatting = Formatting.Indented
        };

        private readonly string _directory;
        private readonly ManualLogSource _log;
        private Guid _board;
        private string _path;
        private Document _document = new Document();
        /// <summary>
        /// Changed sets this flag; only a successful Flush or a board switch clears it.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Set when an existing file could not be read. It blocks Changed and Flush until another
        /// board is loaded.
        /// </summary>
        private bool _loadFailed;
        /// <summary>
        /// Unscaled time before which Tick will not save. Each edit moves it 0.45 s ahead and a
        /// failed save moves it 5 s ahead.
        /// </summary>
        private float _saveAt;
        public IReadOnlyList<LightEntry> Lights => _document.Lights;
        public bool Ready => _path != null;
        /// <summary>True when this board's document is trustworthy enough to replace in full.</summary>
        public bool CanEdit => _path != null && !_loadFailed;
        public bool HasSavedFile { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Incremented on every accepted change, so a reader can compare it with a stored value to
        /// notice edits.
        /// </summary>
        public ulong Revision { get; private set; }

        public BoardLightStore(string directory, ManualLogSource log)
        {
            _directory = directory;
            _log = log;
        }

        public bool SwitchBoard(Guid id)
        {
            if (id == _board) return true;
            // Unsaved edits of the current board must reach disk first. During the retry wait
            // after a failed save, the switch is refused without another attempt. Otherwise Flush
            // runs, and if it fails the current board stays loaded.
            if (_dirty && ((Error != null && Time.unscaledTime < _saveAt) || !Flush())) return false;
            // Guid.Empty means no board: the path stays null, Ready and CanEdit become false, and
            // nothing is loaded or saved. Format N gives 32 hex digits without hyphens.
            var path = id == Guid.Empty ? null : Path.Combine(_directory, id.ToString("N") + ".json");
            _board = id;
            _path = path;
            _document = new Document();
            _dirty = false;
            _loadFailed = false;
            HasSavedFile = false;
            Error = null;
            if (path == null) return true;
            // Assumed true until the read shows the file is missing. It decides whether Flush
            // replaces an existing file or moves a new one into place.
            HasSavedFile = true;
            try
            {
                var loaded = JsonConvert.DeserializeObject<Document>(File.ReadAllText(path), Serializer);
                if (loaded == null || loaded.Lights == null) throw new InvalidDataException("Missing lights list.");
                // Repairs values and duplicate ids before the document becomes current. On any
                // exception the fresh empty document assigned above stays.
                Normalize(loaded.Lights);
                _document = loaded;
            }
            catch (Exception ex) when (IsIoOrFormatError(ex))
            {
                // A missing file or folder means a new, empty board rather than an error; the
                // first save creates the file.
                if (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                    HasSavedFile = false;
                else
                {
                    // Any other failure keeps the empty document in memory but makes CanEdit
                    // false, so Flush never writes over the unread file.
                    _loadFailed = true;
                    Error = "Could not read lights for this board (file protected from overwrite).";
                    _log.LogWarning("Lights: " + path + ": " + ex.Message);
                }
            }
            return true;
        }

        public LightEntry Add(LightKind kind, Vector3 anchor)
        {
            if (!CanEdit) return null;
            var light = new LightEntry {Kind = kind, Anchor = anchor};
            // The defaults depend on Kind, so Kind is set first. Normalize then assigns an id and
            // a default name.
            light.Height = light.DefaultHeight;
            light.Range = light.DefaultRange;
            light.Intensity = light.DefaultIntensity;
            light.Normalize();
            _document.Lights.Add(light);
            Changed();
            return light;
        }

        public void Remove(LightEntry light)
        {
            if (!CanEdit) return;
            if (_document.Lights.Remove(light)) Changed();
        }

        public void Changed()
        {
            if (!CanEdit) return;
            // Each change restarts the 0.45 s wait, so a burst of edits is written once, after the
            // last of them.
            Revision++;
            _dirty = true;
            _saveAt = Time.unscaledTime + 0.45f;
        }

        /// <summary>
        /// Writes only the lights list, unindented, unlike the saved file, which wraps the list in
        /// a Document.
        /// </summary>
        internal string EncodeSnapshot() => JsonConvert.SerializeObject(_document.Lights, Formatting.None, Serializer);

        /// <summary>
        /// Parses a snapshot without touching any store. A null list throws InvalidDataException,
        /// and JSON errors propagate to the caller.
        /// </summary>
        internal static List<LightEntry> DecodeSnapshot(string json)
        {
            var lights = JsonConvert.DeserializeObject<List<LightEntry>>(json, Serializer);
            if (lights == null) throw new InvalidDataException("Missing lights list.");
            Normalize(lights);
            return lights;
        }

        internal void Adopt(IReadOnlyList<LightEntry> lights)
        {
            // Copies each entry so the store never shares LightEntry instances with the caller.
            // Null entries are dropped and the whole list is replaced.
            if (!CanEdit || lights == null) return;
            var clone = new List<LightEntry>(lights.Count);
            foreach (var light in lights) if (light != null) clone.Add(light.Clone());
            Normalize(clone);
            _document = new Document {Lights = clone};
            Changed();
        }

        private static void Normalize(List<LightEntry> lights)
        {
            // Removes nulls and repairs each light, then makes ids unique. If two lights share an
            // Id, the first keeps it and the second gets new GUIDs until the set accepts one.
            lights.RemoveAll(light => light == null);
            var ids = new HashSet<string>();
            foreach (var light in lights)
            {
                light.Normalize();
                while (!ids.Add(light.Id)) light.Id = Guid.NewGuid().ToString("N");
            }
        }

        public void Tick()
        {
            // Saves only once the debounce or retry deadline has passed.
            if (_dirty && Time.unscaledTime >= _saveAt) Flush();
        }

        public bool Flush()
        {
            // Returns true when there is nothing to write, including when no board is loaded or
            // the file is protected after a failed load.
            if (!_dirty || _path == null || _loadFailed) return true;
            try
            {
                Directory.CreateDirectory(_directory);
                // Writing a temporary file first means a failed write leaves the existing file
                // intact. Replace swaps the temporary file in over a known file; Move is used when
                // no file exists yet.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(_document, Serializer));
                if (HasSavedFile && File.Exists(_path)) File.Replace(tmp, _path, null);
                else File.Move(tmp, _path);
                _dirty = false;
                HasSavedFile = true;
                Error = null;
                return true;
            }
            catch (Exception ex) when (IsIoOrFormatError(ex))
            {
                // _dirty stays set and a retry is scheduled 5 s later; until then SwitchBoard
                // refuses to switch boards.
                _saveAt = Time.unscaledTime + 5f;
                Error = "Lights file could not be saved yet.";
                _log.LogWarning("Could not save lights: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only these exception types count as expected I/O or data errors; any other exception
        /// propagates out of SwitchBoard and Flush.
        /// </summary>
        private static bool IsIoOrFormatError(Exception ex) =>
            ex is IOException || ex is InvalidDataException || ex is JsonException
            || ex is UnauthorizedAccessException || ex is NotSupportedException ||
               ex is ArgumentException || ex is FormatException || ex is System.Security.SecurityException;
    }
}
