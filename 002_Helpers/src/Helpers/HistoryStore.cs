using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using VallaTix.Services;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The play history: the played paths (local files and web URLs), newest first, kept as a
    /// JSON list in history.json (history.private.json in private mode, which
    /// <see cref="PrivacyManager.ResetPrivateZone"/> deletes) under <see cref="AppSettings.LocalDataFolder"/>. A replayed path
    /// moves to the top; paths compare case-insensitively; the list holds at most
    /// <see cref="AppSettings.HistoryMaxEntries"/> entries.
    /// </summary>
    public static class HistoryStore
    {
        private static readonly object SyncRoot = new();
        private static List<string> _paths;
        private static bool _pathsPrivate;

        // A mode switch or a private zone reset drops the cached list: the next read takes the file.
        static HistoryStore() => PrivacyManager.ModeChanged += () => { lock (SyncRoot) _paths = null; };

        /// <summary>Raised after every change of the history.</summary>
        public static event Action Changed;

        private static string FilePath => Path.Combine(AppSettings.LocalDataFolder, PrivacyManager.IsPrivate ? "history.private.json" : "history.json");

        /// <summary>The history paths, newest first.</summary>
        public static IReadOnlyList<string> GetPaths()
        {
            lock (SyncRoot)
            {
                EnsureLoaded();
                return _paths.ToArray();
            }
        }

        /// <summary>
        /// Puts a played path at the top of the history (moving it if already there).
        /// Does nothing while history is turned off.
        /// </summary>
        public static void Add(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !AppSettings.HistoryEnabled) return;
            path = path.Trim();
            lock (SyncRoot)
            {
                EnsureLoaded();
                if (_paths.Count > 0 && string.Equals(_paths[0], path, StringComparison.Ordinal)) return;
                _paths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                _paths.Insert(0, path);
                Trim(AppSettings.HistoryMaxEntries);
                Save();
            }
            Changed?.Invoke();
        }

        /// <summary>Removes a path from the history. True when it was there.</summary>
        public static bool Remove(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            path = path.Trim();
            lock (SyncRoot)
            {
                EnsureLoaded();
                if (_paths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) == 0)
                    return false;
                Save();
            }
            Changed?.Invoke();
            return true;
        }

        /// <summary>Drops the oldest entries beyond <see cref="AppSettings.HistoryMaxEntries"/>.</summary>
        public static void TrimToLimit()
        {
            lock (SyncRoot)
            {
                EnsureLoaded();
                if (!Trim(AppSettings.HistoryMaxEntries)) return;
                Save();
            }
            Changed?.Invoke();
        }

        private static bool Trim(int max)
        {
            if (max < 0) max = 0;
            if (_paths.Count <= max) return false;
            _paths.RemoveRange(max, _paths.Count - max);
            return true;
        }

        private static void EnsureLoaded()
        {
            if (_paths != null && _pathsPrivate == PrivacyManager.IsPrivate) return;
            _pathsPrivate = PrivacyManager.IsPrivate;
            _paths = new List<string>();
            try
            {
                if (!File.Exists(FilePath)) return;
                var stored = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath));
                if (stored == null) return;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in stored)
                    if (!string.IsNullOrWhiteSpace(p) && seen.Add(p))
                        _paths.Add(p);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("HistoryStore: reading history.json failed", ex);
            }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(AppSettings.LocalDataFolder);
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(_paths));
                File.Move(temp, FilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("HistoryStore: writing history.json failed", ex);
            }
        }
    }
}
