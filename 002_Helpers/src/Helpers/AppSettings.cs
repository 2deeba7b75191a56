/*
 * Holds user settings in one string-keyed dictionary saved as JSON in a folder under local
 * application data. The first read through Values loads the file once. Each typed property then
 * reads its key and parses it, with a default and often a clamp. Each setter stores the new value
 * and rewrites the whole file through Save. Entries can come back from JSON as strings, longs,
 * doubles or booleans, so getters accept more than one form. Some setters raise events so
 * listeners can refresh. Two helpers convert between slider and player volume scales.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.Globalization;

namespace VallaTix.Helpers
{
    public static class AppSettings
    {
        public const string ExternalOpenLayoutKey = "ExternalOpenLayout";
        public const string UiScaleKey = "UiScale";
        public const string MinimizeToTrayOnCloseKey = "MinimizeToTrayOnClose";
        public const string HasSeenTrayMinimizeTipKey = "HasSeenTrayMinimizeTip";
        public const string OpenExternalMediaInFullScreenKey = "OpenExternalMediaInFullScreen";
        public const string AppLanguageKey = "AppLanguage";
        public const string CloseOnEscapeKey = "CloseOnEscape";

        /// <summary>
        /// This path is computed on each access; both EnsureLoaded and Save create the folder again
        /// if it is missing.
        /// </summary>
        public static string LocalDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrisarixPlayer");

        private static string FilePath => Path.Combine(LocalDataFolder, "settings.json");

        /// <summary>
        /// SyncRoot serializes loading and writing. _loaded becomes true after the first load
        /// attempt, whether or not that attempt succeeded.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<string, object> ValuesInner = new();
        private static bool _loaded;

        /// <summary>
        /// Every typed property goes through this getter, including setters that assign through the
        /// indexer. So the file is loaded before the first write, and entries already on disk are
        /// kept when Save rewrites it.
        /// </summary>
        public static IDictionary<string, object> Values
        {
            get
            {
                EnsureLoaded();
                return ValuesInner;
            }
        }

        public static ExternalOpenLayout ExternalOpenLayout
        {
            get
            {
                EnsureLoaded();
                // The setter stores the enum name as text; a stored value that does not parse as a
                // member falls back to ListVisible.
                if (Values.TryGetValue(ExternalOpenLayoutKey, out var o))
                {
                    if (Enum.TryParse<ExternalOpenLayout>(o?.ToString(), out var v))
                        return v;
                }
                return ExternalOpenLayout.ListVisible;
            }
            set
            {
                Values[ExternalOpenLayoutKey] = value.ToString();
                Save();
            }
        }

        public static double UiScale
        {
            get
            {
                EnsureLoaded();
                if (Values.TryGetValue(UiScaleKey, out var o))
                {
                    // A raw JSON number is deserialized as double, while the setter stores
                    // invariant-culture text, so both forms are accepted. Anything outside
                    // 0.5–2.5, such as 3, yields 1.
                    if (o is double d && d >= 0.5 && d <= 2.5)
                        return d;
                    if (double.TryParse(o?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p) &&
                        p >= 0.5 && p <= 2.5)
                        return p;
                }
                return 1;
            }
            set
            {
                // Invariant culture keeps "." as the decimal separator, so 1.25 reads back the
                // same under any system locale.
                Values[UiScaleKey] = value.ToString(CultureInfo.InvariantCulture);
                Save();
            }
        }

        public static bool MinimizeToTrayOnClose
        {
            get
            {
                EnsureLoaded();
                if (Values.TryGetValue(MinimizeToTrayOnCloseKey, out var o))
                    return o?.ToString() != "False";
                return true;
            }
            set
            {
                Values[MinimizeToTrayOnCloseKey] = value.ToString();
                Save();
            }
        }

        public static bool HasSeenTrayMinimizeTip
        {
            get
            {
                EnsureLoaded();
                if (Values.TryGetValue(HasSeenTrayMinimizeTipKey, out var o))
                    return o?.ToString() == "True";
                return false;
            }
            set
            {
                Values[HasSeenTrayMinimizeTipKey] = value.ToString();
                Save();
            }
        }

        public static bool OpenExternalMediaInFullScreen
        {
            get
            {
                EnsureLoaded();
                if (Values.TryGetValue(OpenExternalMediaInFullScreenKey, out var o))
                    return o?.ToString() == "True";
                return false;
            }
            set
            {
                Values[OpenExternalMediaInFullScreenKey] = value.ToString();
                Save();
            }
        }

        /// <summary>WinUI culture tag, or <b>default</b> to follow the OS / package language.</summary>
        public static string AppLanguage
        {
            get
            {
                EnsureLoaded();
                // Only a non-empty string counts; null, an empty string or a non-string entry all
                // return "default".
                if (Values.TryGetValue(AppLanguageKey, out var o) && o is string s && !string.IsNullOrEmpty(s))
                    return s;
                return "default";
            }
            set
            {
                Values[AppLanguageKey] = value;
                Save();
            }
        }

        public static bool CloseOnEscape
        {
            get
            {
                EnsureLoaded();
                if (Values.TryGetValue(CloseOnEscapeKey, out var o))
                    return o?.ToString() == "True";
                return false;
            }
            set
            {
                Values[CloseOnEscapeKey] = value.ToString();
                Save();
            }
        }

        public const string ShowNavigationLoopOsdKey = "ShowNavigationLoopOsd";
        public const string AutoplayKey = "PlaybackAutoplay";
        public const string MediaScopeKey = "PlaybackMediaScope";
        public const string ImageSlideshowSecondsKey = "ImageSlideshowSeconds";

        /// <summary>Show the "Looped to first/last …" brief overlay when navigation wraps around.</summary>
        public static bool ShowNavigationLoopOsd
        {
            get
            {
                EnsureLoaded();
                if (Values.TryGetValue(ShowNavigationLoopOsdKey, out var o))
                    return o?.ToString() != "False";
                return true;
            }
            set
            {
                Values[ShowNavigationLoopOsdKey] = value ? "True" : "False";
                Save();
            }
        }

        /// <summary>Play a new video as soon as it opens (auto). Off leaves it paused; pressing space
        /// starts it. Applies to videos only — images keep their slideshow behavior.</summary>
        public static bool Autoplay
        {
            get
            {
                EnsureLoaded();
                // A missing key means autoplay is on; once a value is stored, only "True" enables
                // it.
                return !Values.TryGetValue(AutoplayKey, out var o) || o?.ToString() == "True";
            }
            set
            {
                Values[AutoplayKey] = value ? "True" : "False";
                Save();
            }
        }

        /// <summary>
        /// These numbers are what MediaScope saves, so renumbering the members would change what
        /// existing settings files mean.
        /// </summary>
        public enum PlaybackScope { WholeList = 0, SameType = 1, AudioVideo = 2 }

        /// <summary>
        /// What next/previous media (video/image/audio) iterate over, in the folder/search the
        /// requested type is part of:
        ///   WholeList  — stay in the list, skip items of other types
        ///   SameType   — within that type's column only
        ///   AudioVideo — all video + audio, across both columns
        /// </summary>
        public static PlaybackScope MediaScope
        {
            get
            {
                EnsureLoaded();
                // The scope is stored as its number, and out-of-range numbers are clamped: 7
                // becomes AudioVideo and -1 becomes WholeList.
                if (Values.TryGetValue(MediaScopeKey, out var o) &&
                    int.TryParse(o?.ToString(), out var v))
                    return (PlaybackScope)Math.Clamp(v, 0, 2);
                return PlaybackScope.WholeList;
            }
            set
            {
                Values[MediaScopeKey] = ((int)value).ToString();
                Save();
            }
        }

        /// <summary>Seconds an image stays before advancing while next/previous browse media.
        /// 0 disables auto-advance (images stay until you move on manually).</summary>
        public static int ImageSlideshowSeconds
        {
            get
            {
                EnsureLoaded();
                // The value is clamped on read as well as on write, so a hand-edited 900 reads as
                // 600; a non-number falls back to 5 seconds.
                if (Values.TryGetValue(ImageSlideshowSecondsKey, out var o) &&
                    int.TryParse(o?.ToString(), out var v))
                    return Math.Clamp(v, 0, 600);
                return 5;
            }
            set
            {
                Values[ImageSlideshowSecondsKey] = Math.Clamp(value, 0, 600).ToString();
                Save();
            }
        }

        public const string StartWithWindowsKey = "StartWithWindows";

        /// <summary>Whether Windows auto-launches the app at sign-in. Read from
        /// WinStartupService; persisted here as the last-known state.</summary>
        public static bool StartWithWindows
        {
            // The getter asks the startup service on every read and ignores the stored key, so it
            // reflects the system's state even if the file disagrees.
            get => Services.WinStartupService.IsStartWithWindowsEnabled();
            set
            {
                // The stored key is only a record of the last choice; the service call makes the
                // actual change, and the file is saved after it.
                Values[StartWithWindowsKey] = value ? "True" : "False";
                Services.WinStartupService.SetStartWithWindows(value);
                Save();
            }
        }

        public static event Action MusicPlayerBackgroundChanged;
        public const string MusicPlayerBackgroundPathKey = "MusicPlayerBackgroundPath";

        // ──────────────────────── Playback history ────────────────────────

        public const string HistoryEnabledKey = "HistoryEnabled";
        public const string HistoryMaxEntriesKey = "HistoryMaxEntries";

        /// <summary>Record played videos/images/music. On by default.</summary>
        public static bool HistoryEnabled
        {
            get { EnsureLoaded(); if (Values.TryGetValue(HistoryEnabledKey, out var v)) return v?.ToString() == "True"; return true; }
            // HistorySettingsChanged fires after the new value is stored and saved, so handlers
            // that read the setting back see the new value.
            set { Values[HistoryEnabledKey] = value ? "True" : "False"; Save(); HistorySettingsChanged?.Invoke(); }
        }

        /// <summary>How many recent items the history panel shows (1..100).</summary>
        public static int HistoryMaxEntries
        {
            // A missing or non-numeric value gives 50. Stored numbers are clamped to 1–100 on read
            // as well as on write.
            get { EnsureLoaded(); return Values.TryGetValue(HistoryMaxEntriesKey, out var v) && int.TryParse(v?.ToString(), out var n) ? Math.Clamp(n, 1, 100) : 50; }
            set { Values[HistoryMaxEntriesKey] = Math.Clamp(value, 1, 100).ToString(); Save(); HistorySettingsChanged?.Invoke(); }
        }

        public static event Action HistorySettingsChanged;

        /// <summary>Shared app-wide switch to invert the mouse wheel actions.</summary>
        public const string InvertWheelActionsKey = "InvertWheelActions";
        public static bool InvertWheelActions
        {
            get
            {
                EnsureLoaded();
                if (Values.TryGetValue(InvertWheelActionsKey, out var o))
                    return o?.ToString() == "True";
                return false;
            }
            set
            {
                Values[InvertWheelActionsKey] = value ? "True" : "False";
                Save();
            }
        }
        public static string MusicPlayerBackgroundPath
        {
            get
            {
                EnsureLoaded();
                // Returns null when no background has been set.
                return Values.TryGetValue(MusicPlayerBackgroundPathKey, out var o) ? o?.ToString() : null;
            }
            set
            {
                // Null or empty input removes the key instead of storing an empty string.
                // MusicPlayerBackgroundChanged is raised only after the file is saved.
                if (string.IsNullOrEmpty(value))
                    Values.Remove(MusicPlayerBackgroundPathKey);
                else
                    Values[MusicPlayerBackgroundPathKey] = value;

                Save();
                MusicPlayerBackgroundChanged?.Invoke();
            }
        }

        private static void EnsureLoaded()
        {
            // This is a double check: the unlocked test skips the lock on later calls, and the
            // test inside the lock stops a second waiting thread from loading again.
            if (_loaded) return;
            lock (SyncRoot)
            {
                if (_loaded) return;
                try
                {
                    Directory.CreateDirectory(LocalDataFolder);
                    // With no file, the dictionary stays empty and every getter returns its
                    // default.
                    if (File.Exists(FilePath))
                    {
                        var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath));
                        // A file holding JSON null deserializes to null and is ignored. Otherwise
                        // the loaded entries replace whatever is in memory.
                        if (dict != null)
                        {
                            ValuesInner.Clear();
                            foreach (var kvp in dict)
                                ValuesInner[kvp.Key] = kvp.Value;
                        }
                    }
                }
                catch { }
                // This is set even after a read or parse failure, whose exception is swallowed, so
                // a damaged file is not retried and getters return defaults until a setter
                // rewrites it.
                _loaded = true;
            }
        }

        public static void Save()
        {
            lock (SyncRoot)
            {
                try
                {
                    Directory.CreateDirectory(LocalDataFolder);
                    // The whole dictionary is rewritten on every save. Write errors are ignored,
                    // so the change then lasts only in memory for this session.
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(ValuesInner));
                }
                catch { }
            }
        }

        private const string VolumeKey = "Volume";
        private const string MusicVolumeKey = "MusicVolume";

        /// <summary>Last saved master volume percentage (0–125), or null if never saved.</summary>
        public static int? ReadVolume()
        {
            // A value set this session is an int, while one reloaded from JSON arrives as a long.
            // The text branch handles a number saved as a string, so "80" gives 80.
            if (Values.TryGetValue(VolumeKey, out var o) && o != null)
            {
                if (o is long l)
                    return (int)l;
                if (o is int i)
                    return i;
                if (double.TryParse(o.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d))
                    return (int)d;
            }

            return null;
        }

        public static void SaveVolume(int volume)
        {
            // The volume is stored as an int rather than text, which is why the reader accepts
            // several numeric types.
            Values[VolumeKey] = volume;
            Save();
        }

        private const string ImageFitModeKey = "ImageFitMode";

        /// <summary>0 = Uniform, 1 = UniformToFill, 2 = Fill, 9 = None (original). Default: None.</summary>
        public static int ImageFitMode
        {
            get
            {
                // There is no range check, so any stored integer is returned unchanged; a missing
                // or non-numeric value gives 9.
                if (Values.TryGetValue(ImageFitModeKey, out var o) &&
                    int.TryParse(o?.ToString(), out int v))
                    return v;
                return 9;
            }
            set
            {
                // The mode is stored as an int, but the getter parses through ToString, so both an
                // int and its text read back the same.
                Values[ImageFitModeKey] = value;
                Save();
            }
        }

        private const string MusicRepeatModeKey = "MusicRepeatMode";

        /// <summary>0 = NoRepeat, 1 = RepeatOne, 2 = RepeatList.</summary>
        public static int MusicRepeatMode
        {
            get
            {
                // As with ImageFitMode, the stored integer is passed through unchecked; a missing
                // or non-numeric value means 0.
                if (Values.TryGetValue(MusicRepeatModeKey, out var o) &&
                    int.TryParse(o?.ToString(), out int v))
                    return v;
                return 0;
            }
            set
            {
                Values[MusicRepeatModeKey] = value;
                Save();
            }
        }

        public static event Action RepeatModeChanged;

        /// <summary>
        /// Setting MusicRepeatMode does not raise RepeatModeChanged by itself; callers raise it
        /// through this method when listeners should be told.
        /// </summary>
        public static void NotifyRepeatModeChanged() => RepeatModeChanged?.Invoke();

        private const string PrioritizeCustomOrderKey = "PrioritizeCustomOrder";

        /// <summary>
        /// When true, a manually-dragged position wins over the group sort. Defaults to true.
        /// </summary>
        public static bool PrioritizeCustomOrder
        {
            get
            {
                // The value is stored as a bool, and after a reload it reads as a bool or as
                // "True"/"False" text, both of which bool.TryParse accepts. Anything else gives
                // true.
                if (Values.TryGetValue(PrioritizeCustomOrderKey, out var o) &&
                    bool.TryParse(o?.ToString(), out bool v))
                    return v;
                return true;
            }
            set
            {
                Values[PrioritizeCustomOrderKey] = value;
                Save();
            }
        }

        public const string ShowTrackingListIndicatorKey = "ShowTrackingListIndicator";
        public static bool ShowTrackingListIndicator
        {
            get
            {
                EnsureLoaded();
                // Defaults to shown; only the exact text "False" hides the indicator.
                if (Values.TryGetValue(ShowTrackingListIndicatorKey, out var o))
                    return o?.ToString() != "False";
                return true;
            }
            set
            {
                Values[ShowTrackingListIndicatorKey] = value ? "True" : "False";
                Save();
            }
        }

        public const string ShowTrackingListTintKey = "ShowTrackingListTint";
        public static bool ShowTrackingListTint
        {
            get
            {
                EnsureLoaded();
                // Same rule as the indicator: only "False" turns the tint off.
                if (Values.TryGetValue(ShowTrackingListTintKey, out var o))
                    return o?.ToString() != "False";
                return true;
            }
            set
            {
                Values[ShowTrackingListTintKey] = value ? "True" : "False";
                Save();
            }
        }

        public static int? ReadMusicVolume()
        {
            // Reads the music volume the same way ReadVolume reads the master volume, accepting an
            // int, a long or numeric text.
            if (Values.TryGetValue(MusicVolumeKey, out var o) && o != null)
            {
                if (o is long l)
                    return (int)l;
                if (o is int i)
                    return i;
                if (double.TryParse(o.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d))
                    return (int)d;
            }

            return null;
        }

        public static void SaveMusicVolume(int volume)
        {
            Values[MusicVolumeKey] = volume;
            Save();
        }

        public const string VrInitialModeKey = "VrInitialMode";
        public const string VrCurvatureEnabledKey = "VrCurvatureEnabled";
        public const string VrCurvatureAmountKey = "VrCurvatureAmount";

        /// <summary>
        /// Initial mode when opening VR: "2D" (flat screen) or "180"/"360"/"VR180" etc.
        /// Defaults to "2D".
        /// </summary>
        public static string VrInitialMode
        {
            get
            {
                EnsureLoaded();
                // Any non-null stored value is returned as text without being checked against
                // known modes.
                if (Values.TryGetValue(VrInitialModeKey, out var o) && o != null)
                    return o.ToString();
                return "2D";
            }
            set
            {
                // A null assignment is saved as "2D", the same value the getter returns when the
                // key is missing.
                Values[VrInitialModeKey] = value ?? "2D";
                Save();
            }
        }

        public static bool VrCurvatureEnabled
        {
            get
            {
                EnsureLoaded();
                if (Values.TryGetValue(VrCurvatureEnabledKey, out var o) &&
                    bool.TryParse(o?.ToString(), out bool v))
                    return v;
                return false;
            }
            set
            {
                // Stored as a bool and read back through bool.TryParse on its text, so
                // "True"/"False" written by hand also work.
                Values[VrCurvatureEnabledKey] = value;
                Save();
            }
        }

        /// <summary>
        /// 2D mode spherical curvature strength, 0.0 = flat, 1.0 = full curve.
        /// </summary>
        public static double VrCurvatureAmount
        {
            get
            {
                EnsureLoaded();
                // No clamp is applied, so a stored value outside 0–1 is passed through; text that
                // does not parse gives 0.0, which is flat.
                if (Values.TryGetValue(VrCurvatureAmountKey, out var o) &&
                    double.TryParse(o?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    return v;
                return 0.0;
            }
            set
            {
                Values[VrCurvatureAmountKey] = value.ToString(CultureInfo.InvariantCulture);
                Save();
            }
        }

        /// <summary>The same settings as an object (<c>AppSettings.Instance.VrCurvatureAmount</c>), for code that reads them through an instance.</summary>
        public static SettingsInstance Instance { get; } = new SettingsInstance();

        /// <summary>Reads and writes the static settings above; holds no state of its own.</summary>
        public sealed class SettingsInstance
        {
            /// <summary>The interface language (<see cref="AppSettings.AppLanguage"/>).</summary>
            public string Language { get => AppLanguage; set => AppLanguage = value; }

            /// <summary>The folder that holds settings.json and the other settings files (made when missing).</summary>
            public string SettingsFolder => Directory.CreateDirectory(LocalDataFolder).FullName;

            /// <summary>
            /// Each forwarding member uses the static getter and setter, so a write through the
            /// instance is saved to disk at once.
            /// </summary>
            public bool VrCurvatureEnabled { get => AppSettings.VrCurvatureEnabled; set => AppSettings.VrCurvatureEnabled = value; }
            public double VrCurvatureAmount { get => AppSettings.VrCurvatureAmount; set => AppSettings.VrCurvatureAmount = value; }
            public string VrInitialMode { get => AppSettings.VrInitialMode; set => AppSettings.VrInitialMode = value; }

            /// <summary>
            /// Writes the same shared dictionary as the static Save.
            /// </summary>
            public void Save() => AppSettings.Save();
        }

        /// <summary>Maps linear slider percentage (0–125) to LibVLC volume (0–125); below 100 uses a cube root curve.</summary>
        public static int SliderToLibvlcVolume(int slider)
        {
            // Input outside 0–125 is clamped first. Up to 100, the cube root lifts low settings:
            // slider 50 gives 100 × 0.794 ≈ 79, and slider 8 gives 43. Above 100 the value passes
            // through, so 110 stays 110.
            slider = Math.Clamp(slider, 0, 125);
            return slider <= 100
                ? (int)Math.Round(100.0 * Math.Cbrt(slider / 100.0))
                : slider;
        }

        /// <summary>Inverse of <see cref="SliderToLibvlcVolume"/>.</summary>
        public static int LibvlcToSliderVolume(int libvlcVolume)
        {
            libvlcVolume = Math.Clamp(libvlcVolume, 0, 125);
            // Cubing reverses the curve: 79 gives 100 × 0.493 ≈ 49, so rounding can make a round
            // trip from 50 land one point lower.
            return libvlcVolume <= 100
                ? (int)Math.Round(100.0 * Math.Pow(libvlcVolume / 100.0, 3.0))
                : libvlcVolume;
        }
    }
}
