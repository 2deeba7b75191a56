/*
 * Writes per-user registry entries that let Windows open media files with the running executable
 * and list it under Default Apps. RegisterCapabilities lays down the three ProgIDs, the
 * OpenWithProgids values and the Capabilities tree. RegisterFileAssociations adds class defaults
 * on top and reports the extensions still owned by another program, while RegisterAllCapabilities
 * skips all writes when IsRegistrationCurrent finds them already matching. Ownership is read from
 * the UserChoice ProgId first and from the class default second. CleanupLegacyAssociations deletes
 * entries under the LegacyName key and prefix, and each successful write path ends by notifying
 * the shell so Explorer reloads associations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using VallaTix.Services;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Registers the program for its media types for the current user (HKCU\Software\Classes):
    /// one ProgID per media kind, OpenWithProgids entries, and Capabilities plus a
    /// RegisteredApplications entry so the program is listed in Windows' Default Apps.
    /// Windows 10/11 let only the user choose a default app, so types that could not be
    /// made default are handed back for the user to finish in Settings.
    /// </summary>
    public static class FileAssociationHelper
    {
        /// <summary>
        /// Names the Software\&lt;key&gt;\Capabilities path, the RegisteredApplications value and
        /// the Settings deep link. Changing it leaves entries written under the previous key
        /// behind.
        /// </summary>
        private const string AppKeyName = "PrisarixPlayer";
        private const string AppDisplayName = "Prisarix Player";
        private const string AppDescription = "Plays videos, music and pictures.";
        private const string CapabilitiesPath = @"Software\" + AppKeyName + @"\Capabilities";
        private const string RegisteredApplicationsPath = @"Software\RegisteredApplications";
        private const string ClassesPath = @"Software\Classes";
        private const string FileExtsPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts";

        /// <summary>
        /// Each ProgID is the app key plus a kind suffix. ProgIdFor picks one per extension, and
        /// ownership checks accept any of the three.
        /// </summary>
        private const string VideoProgId = AppKeyName + ".Video";
        private const string AudioProgId = AppKeyName + ".Audio";
        private const string ImageProgId = AppKeyName + ".Image";
        private static readonly string[] ProgIds = { VideoProgId, AudioProgId, ImageProgId };

        /// <summary>The program's former name; its entries are removed by <see cref="CleanupLegacyAssociations"/>.</summary>
        private const string LegacyName = "VallaTix";

        /// <summary>
        /// Registers the program for <paramref name="extensions"/> and tries to make it their
        /// default. Extensions that stay owned by another program are added to
        /// <paramref name="pending"/>. Unless <paramref name="silentOpen"/> is set, the Default
        /// Apps page is opened when some are pending. False when the registration failed.
        /// </summary>
        public static bool RegisterFileAssociations(IEnumerable<string> extensions, string label, List<string> pending, bool silentOpen)
        {
            try
            {
                // Trims, lower-cases and dot-prefixes each entry, drops blank ones and removes
                // case-insensitive duplicates, so " MP4", "mp4" and ".mp4" all become a single
                // ".mp4".
                var normalized = (extensions ?? Enumerable.Empty<string>())
                    .Select(Normalize)
                    .Where(e => e != null)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Written first so the ProgIDs that the class defaults below point at already
                // exist.
                RegisterCapabilities(normalized);

                using (var classes = Registry.CurrentUser.CreateSubKey(ClassesPath))
                {
                    foreach (var ext in normalized)
                    {
                        // Types that already open with this program are neither rewritten nor
                        // reported as pending.
                        if (IsOwnedByPrisarix(ext)) continue;
                        // Without a UserChoice the user's class default decides: point it at us.
                        if (GetUserChoiceProgId(ext) == null)
                        {
                            // Sets the per-user class default of the extension to the ProgID of
                            // its kind. When a UserChoice exists, this value is left untouched.
                            using var extKey = classes.CreateSubKey(ext);
                            extKey.SetValue(string.Empty, ProgIdFor(ext));
                        }
                        // Checked again after the write. An extension held by a foreign UserChoice
                        // stays pending, while one that only needed the class default drops out.
                        if (!IsOwnedByPrisarix(ext))
                            pending?.Add(ext);
                    }
                }

                // The shell is notified once for the whole batch rather than once per extension.
                NotifyAssociationsChanged();
                // pending?.Count counts the whole list, including any entries the caller put there
                // before this call.
                StartupDiagnostics.Log($"FileAssociationHelper: registered {normalized.Count} types ({label}), pending {pending?.Count ?? 0}");

                if (!silentOpen && pending != null && pending.Count > 0)
                {
                    // A failure to open Settings is only logged; the method still returns true
                    // because the registry writes already succeeded.
                    try { LaunchAppAssociationUI(); }
                    catch (Exception ex) { StartupDiagnostics.Log("FileAssociationHelper: opening Default Apps failed", ex); }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any registry error, or a missing process path thrown by RegisterCapabilities,
                // ends here. Writes made before the failure are not rolled back.
                StartupDiagnostics.Log($"FileAssociationHelper: registering '{label}' failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Registers the ProgIDs, OpenWithProgids and Default Apps capabilities for every
        /// supported type, without changing any default.
        /// </summary>
        public static void RegisterAllCapabilities()
        {
            // Covers every supported type, so the ProgIDs and capabilities of all three kinds are
            // written in one pass.
            var extensions = FileHelper.AllMediaFileTypes.Select(Normalize).ToList();
            // Start-up check: when nothing differs, it skips both the registry writes and the
            // shell notification.
            if (IsRegistrationCurrent(extensions)) return;
            RegisterCapabilities(extensions);
            NotifyAssociationsChanged();
        }

        /// <summary>
        /// True when the ProgIDs already point at this executable and the capabilities list
        /// every extension, so start-up has nothing to write.
        /// </summary>
        private static bool IsRegistrationCurrent(IReadOnlyCollection<string> extensions)
        {
            // The same command string that WriteProgId writes, e.g. "C:\Apps\App.exe" "%1". An
            // executable at a new path fails this match, which triggers a rewrite.
            var expected = $"\"{Environment.ProcessPath}\" \"%1\"";
            foreach (var progId in ProgIds)
            {
                using var command = Registry.CurrentUser.OpenSubKey(ClassesPath + @"\" + progId + @"\shell\open\command");
                if (!string.Equals(command?.GetValue(string.Empty) as string, expected, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            // The RegisteredApplications value must point at this program's Capabilities path.
            using (var registered = Registry.CurrentUser.OpenSubKey(RegisteredApplicationsPath))
                if (!string.Equals(registered?.GetValue(AppKeyName) as string, CapabilitiesPath, StringComparison.OrdinalIgnoreCase))
                    return false;
            using var assoc = Registry.CurrentUser.OpenSubKey(CapabilitiesPath + @"\FileAssociations");
            if (assoc == null) return false;
            // Only the given extensions are checked, so extra values under FileAssociations do not
            // make the registration stale. An empty list passes once the ProgIDs and the
            // registration match.
            return extensions.All(ext => string.Equals(assoc.GetValue(ext) as string, ProgIdFor(ext), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Opens Windows' Default Apps settings at the program's page.</summary>
        public static void LaunchAppAssociationUI()
        {
            // UseShellExecute hands the ms-settings: URI to the shell instead of trying to start
            // it as a file. registeredAppUser selects the app by its RegisteredApplications value
            // name.
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=" + AppKeyName)
            {
                UseShellExecute = true
            });
        }

        /// <summary>True when the extension opens with this program for the current user.</summary>
        public static bool IsOwnedByPrisarix(string extension)
        {
            var ext = Normalize(extension);
            if (ext == null) return false;

            // UserChoice wins. The per-user class default under HKCU is read only when no
            // UserChoice ProgId exists.
            var progId = GetUserChoiceProgId(ext);
            if (progId == null)
            {
                using var extKey = Registry.CurrentUser.OpenSubKey(ClassesPath + @"\" + ext);
                progId = extKey?.GetValue(string.Empty) as string;
            }
            if (string.IsNullOrEmpty(progId)) return false;

            // Besides the three ProgIDs, Applications\<exe name> also counts as owned. An empty
            // process path leaves only the three ProgIDs.
            var exeName = Path.GetFileName(Environment.ProcessPath ?? string.Empty);
            return ProgIds.Contains(progId, StringComparer.OrdinalIgnoreCase)
                || (exeName.Length > 0 && string.Equals(progId, @"Applications\" + exeName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes what the program registered under its former name "VallaTix": its ProgIDs
        /// (HKCU\Software\Classes\VallaTix.*), their OpenWithProgids values and class defaults,
        /// Applications\VallaTix.exe, Software\VallaTix\Capabilities and the RegisteredApplications value.
        /// </summary>
        public static void CleanupLegacyAssociations()
        {
            bool changed = false;
            // Opened writable so subkeys and values can be deleted. A missing Classes key skips
            // the whole class cleanup.
            using (var classes = Registry.CurrentUser.OpenSubKey(ClassesPath, writable: true))
            {
                if (classes != null)
                {
                    // Deletes every top-level class whose name is the legacy prefix followed by a
                    // dot, such as its .Video class.
                    foreach (var name in classes.GetSubKeyNames())
                    {
                        if (name.StartsWith(LegacyName + ".", StringComparison.OrdinalIgnoreCase))
                        {
                            classes.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
                            changed = true;
                        }
                    }
                    using (var apps = classes.OpenSubKey("Applications", writable: true))
                    {
                        if (apps != null && apps.GetSubKeyNames().Contains(LegacyName + ".exe", StringComparer.OrdinalIgnoreCase))
                        {
                            apps.DeleteSubKeyTree(LegacyName + ".exe", throwOnMissingSubKey: false);
                            changed = true;
                        }
                    }

                    // Only extensions from AllMediaFileTypes are scanned, so legacy defaults on
                    // any other extension stay in place.
                    foreach (var ext in FileHelper.AllMediaFileTypes)
                    {
                        using var extKey = classes.OpenSubKey(ext, writable: true);
                        if (extKey == null) continue;
                        // The class default is removed only when it names a legacy ProgID; a
                        // default that points at another program stays.
                        if (IsLegacyProgId(extKey.GetValue(string.Empty) as string))
                        {
                            extKey.DeleteValue(string.Empty, throwOnMissingValue: false);
                            changed = true;
                        }
                        using var openWith = extKey.OpenSubKey("OpenWithProgids", writable: true);
                        if (openWith == null) continue;
                        // Value names under OpenWithProgids are ProgIDs, so each one with the
                        // legacy prefix is deleted.
                        foreach (var value in openWith.GetValueNames().Where(IsLegacyProgId))
                        {
                            openWith.DeleteValue(value, throwOnMissingValue: false);
                            changed = true;
                        }
                    }
                }
            }

            using (var registered = Registry.CurrentUser.OpenSubKey(RegisteredApplicationsPath, writable: true))
            {
                if (registered?.GetValue(LegacyName) != null)
                {
                    registered.DeleteValue(LegacyName, throwOnMissingValue: false);
                    changed = true;
                }
            }

            // The legacy Software key is deleted only when removing Capabilities left it with no
            // subkeys and no values, and only after its handle is disposed.
            bool legacyAppEmpty = false;
            using (var legacyApp = Registry.CurrentUser.OpenSubKey(@"Software\" + LegacyName, writable: true))
            {
                if (legacyApp != null && legacyApp.GetSubKeyNames().Contains("Capabilities", StringComparer.OrdinalIgnoreCase))
                {
                    legacyApp.DeleteSubKeyTree("Capabilities", throwOnMissingSubKey: false);
                    legacyAppEmpty = legacyApp.SubKeyCount == 0 && legacyApp.ValueCount == 0;
                    changed = true;
                }
            }
            if (legacyAppEmpty)
                Registry.CurrentUser.DeleteSubKey(@"Software\" + LegacyName, throwOnMissingSubKey: false);

            // Notifies and logs only when something was removed, so repeated calls on an already
            // cleaned registry do nothing visible.
            if (changed)
            {
                NotifyAssociationsChanged();
                StartupDiagnostics.Log("FileAssociationHelper: legacy VallaTix associations removed");
            }
        }

        private static bool IsLegacyProgId(string progId)
            => !string.IsNullOrEmpty(progId)
               && progId.StartsWith(LegacyName + ".", StringComparison.OrdinalIgnoreCase);

        /// <summary>Writes the ProgIDs, OpenWithProgids values and Default Apps capabilities for the extensions.</summary>
        private static void RegisterCapabilities(IReadOnlyCollection<string> extensions)
        {
            // The executable path goes into every command and icon value. Without it, nothing is
            // written and the caller's catch handles the exception.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) throw new InvalidOperationException("No executable path");

            var hkcu = Registry.CurrentUser;
            using (var classes = hkcu.CreateSubKey(ClassesPath))
            {
                WriteProgId(classes, VideoProgId, AppDisplayName + " video", exe);
                WriteProgId(classes, AudioProgId, AppDisplayName + " audio", exe);
                WriteProgId(classes, ImageProgId, AppDisplayName + " image", exe);

                foreach (var ext in extensions)
                {
                    using var openWith = classes.CreateSubKey(ext + @"\OpenWithProgids");
                    // An empty REG_NONE value named after the ProgID is how OpenWithProgids lists
                    // a handler; the data itself is unused.
                    openWith.SetValue(ProgIdFor(ext), Array.Empty<byte>(), RegistryValueKind.None);
                }
            }

            // Capabilities hold the name, description, icon and per-extension ProgID that Default
            // Apps shows for the program.
            using (var caps = hkcu.CreateSubKey(CapabilitiesPath))
            {
                caps.SetValue("ApplicationName", AppDisplayName);
                caps.SetValue("ApplicationDescription", AppDescription);
                caps.SetValue("ApplicationIcon", $"\"{exe}\",0");
                using var assoc = caps.CreateSubKey("FileAssociations");
                foreach (var ext in extensions)
                    assoc.SetValue(ext, ProgIdFor(ext));
            }

            // The value name is the app key and its data is the Capabilities path.
            // IsRegistrationCurrent and the Settings link both depend on this pair.
            using (var registered = hkcu.CreateSubKey(RegisteredApplicationsPath))
                registered.SetValue(AppKeyName, CapabilitiesPath);
        }

        private static void WriteProgId(RegistryKey classes, string progId, string description, string exe)
        {
            using var key = classes.CreateSubKey(progId);
            key.SetValue(string.Empty, description);
            key.SetValue("FriendlyTypeName", description);
            using (var icon = key.CreateSubKey("DefaultIcon"))
                icon.SetValue(string.Empty, $"\"{exe}\",0");
            // %1 is quoted so that a path containing spaces arrives as one argument.
            using (var command = key.CreateSubKey(@"shell\open\command"))
                command.SetValue(string.Empty, $"\"{exe}\" \"%1\"");
        }

        /// <summary>The ProgID that Windows' own choice for the extension names, or null.</summary>
        private static string GetUserChoiceProgId(string ext)
        {
            // Reads FileExts\<ext>\UserChoice\ProgId. A missing key or an empty value yields null.
            using var choice = Registry.CurrentUser.OpenSubKey(FileExtsPath + @"\" + ext + @"\UserChoice");
            var progId = choice?.GetValue("ProgId") as string;
            return string.IsNullOrEmpty(progId) ? null : progId;
        }

        private static string ProgIdFor(string ext)
        {
            // The audio and image checks run first, so anything that neither accepts, unknown
            // extensions included, maps to the video ProgID.
            if (FileHelper.IsAudioPath(ext)) return AudioProgId;
            if (FileHelper.IsImagePath(ext)) return ImageProgId;
            return VideoProgId;
        }

        private static string Normalize(string extension)
        {
            // Blank or whitespace-only input gives null, which callers treat as no extension.
            if (string.IsNullOrWhiteSpace(extension)) return null;
            // For example, " .MP3 " becomes ".mp3" and "flac" becomes ".flac".
            var ext = extension.Trim().ToLowerInvariant();
            return ext.StartsWith(".", StringComparison.Ordinal) ? ext : "." + ext;
        }

        /// <summary>
        /// Shell event for changed file associations. With SHCNF_IDLIST and both items zero, the
        /// event carries no item.
        /// </summary>
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const int SHCNF_IDLIST = 0;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>Tells Explorer that associations changed so icons and menus refresh.</summary>
        private static void NotifyAssociationsChanged()
        {
            // A failed call into shell32 is logged and swallowed, so a refresh problem does not
            // fail the registration.
            try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero); }
            catch (Exception ex) { StartupDiagnostics.Log("FileAssociationHelper: SHChangeNotify failed", ex); }
        }
    }
}
