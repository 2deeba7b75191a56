using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using VallaTix.Database;
using VallaTix.Models;
using VallaTix.Services;

namespace VallaTix.Helpers;

/// <summary>
/// Gathers a library's user-added folders and builds the <see cref="Folder"/>
/// models the shared file-browser template renders.
/// </summary>
public static class LibraryFolderHelper
{
    /// <summary>Load all saved folders for a kind.</summary>
    public static async Task<List<Folder>> GetFoldersAsync(string kind)
    {
        // Order follows the saved entries; unreachable folders still come back, marked
        // unavailable, so the user can see and fix them.
        var list = new List<Folder>();
        var saved = await DbHelper.GetLibraryFolders(kind);
        foreach (var data in saved)
        {
            var folder = await BuildFolderAsync(data);
            if (folder != null) list.Add(folder);
        }
        return list;
    }

    /// <summary>
    /// Resolve a persisted entry to a Folder. Prefer the FutureAccessList token;
    /// fall back to the bare path, and finally to a marker so an unreachable
    /// folder still shows instead of vanishing.
    /// </summary>
    public static async Task<Folder> BuildFolderAsync(LibraryFolderData data)
    {
        // An entry saved without a token goes straight to the path lookup. A token that no longer
        // resolves also falls through rather than failing.
        if (!string.IsNullOrEmpty(data.Token))
        {
            try
            {
                var storageFolder = await Windows.Storage.AccessCache
                    .StorageApplicationPermissions.FutureAccessList.GetFolderAsync(data.Token);
                return new Folder
                {
                    MyStorageFolder = storageFolder,
                    PersistedPath = data.Path,
                    IncludeVideo = data.IncludeVideo,
                    IncludeImage = data.IncludeImage,
                    IncludeMusic = data.IncludeMusic,
                };
            }
            catch { /* lost access — fall through to the bare path */ }
        }

        try
        {
            var storageFolder = await Windows.Storage.StorageFolder
                .GetFolderFromPathAsync(data.Path);
            return new Folder
            {
                MyStorageFolder = storageFolder,
                PersistedPath = data.Path,
                IncludeVideo = data.IncludeVideo,
                IncludeImage = data.IncludeImage,
                IncludeMusic = data.IncludeMusic,
            };
        }
        catch
        {
            // Callers must handle a null MyStorageFolder here; the path is kept so the entry can
            // still be shown, removed or relocated.
            return new Folder
            {
                MyStorageFolder = null,
                PersistedPath = data.Path,
                IsUnavailable = true,
                IncludeVideo = data.IncludeVideo,
                IncludeImage = data.IncludeImage,
                IncludeMusic = data.IncludeMusic,
            };
        }
    }

    /// <summary>
    /// Pick a folder for a kind, try to obtain a FutureAccessList token for it,
    /// and store the token with the path.
    /// </summary>
    public static async Task<bool> AddFolderAsync(string kind)
    {
        try
        {
            // The picker is owned by the main window, so it needs that window's native handle.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(WindowHelper.MainWindow);
            var path = FolderDialogHelper.PickFolder(hwnd, null);   // null on cancel

            if (string.IsNullOrEmpty(path)) return false;

            // If the picked path can't be opened this throws, nothing is stored and the method
            // returns false.
            var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(path);
            string token = null;
            try
            {
                token = Windows.Storage.AccessCache.StorageApplicationPermissions
                    .FutureAccessList.Add(folder);
            }
            catch { /* no token — the bare path is still stored */ }

            // The path stored is the one the storage folder reports, not the raw picker string.
            return await DbHelper.AddLibraryFolder(folder.Path, folder.DisplayName, kind, token);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("Folder picker failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Remove a folder from a library. Also releases the FutureAccess token
    /// so we don't leak the permission list.
    /// </summary>
    public static async Task RemoveFolderAsync(Folder folder, string kind)
    {
        // The token lookup below matches by exact, case-sensitive equality, so KeyPath must equal
        // the stored path.
        var path = folder?.KeyPath;
        if (string.IsNullOrEmpty(path)) return;
        var saved = await DbHelper.GetLibraryFolders(kind);
        var entry = saved.FirstOrDefault(d => d.Path == path);   // read before the row goes, for its token
        await DbHelper.RemoveLibraryFolder(path, kind);
        if (entry != null && !string.IsNullOrEmpty(entry.Token))
            try { Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.Remove(entry.Token); }
            catch { /* entry already gone */ }
    }

    /// <summary>
    /// Repoint a registered root after its folder moved on disk. Persists the new
    /// path, refreshes the access token and marks the root for rescan. Returns
    /// whether it succeeded and the count of remapped video rows.
    /// </summary>
    public static async Task<(bool Success, int VideoFilesRemapped)> RelocateFolderAsync(
        string oldPath, string newPath, string kind)
    {
        if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
            return (false, 0);

        // Trailing separators are dropped, so D:\Movies\ is stored as D:\Movies.
        newPath = newPath.Trim().TrimEnd('\\', '/');
        if (!System.IO.Directory.Exists(newPath))
            return (false, 0);                                   // can't hand-wave a missing path

        try
        {
            // Fallback display name if the storage lookup below fails.
            string displayName = new System.IO.DirectoryInfo(newPath).Name;
            string token = null;
            try
            {
                var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(newPath);
                if (!string.IsNullOrWhiteSpace(folder?.DisplayName)) displayName = folder.DisplayName;
                token = Windows.Storage.AccessCache.StorageApplicationPermissions
                    .FutureAccessList.Add(folder);
            }
            catch { /* no token — bare path still persists (matches AddFolderAsync) */ }

            var result = await DbHelper.RelocateLibraryFolderAsync(oldPath, newPath, displayName, kind, token);
            if (result.Success)
            {
                // Only a persisted move triggers a rescan of the new root.
                LibraryCache.Current.MarkRootForRescan(newPath);
            }
            return result;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("Relocate library folder failed", ex);
            return (false, 0);
        }
    }

    /// <summary>
    /// The "owning" registered video library root for a path (the longest root prefix),
    /// or null when none matches.
    /// </summary>
    public static async Task<string> ResolveRootPathAsync(string path)
    {
        // Only video-kind roots are considered.
        var roots = await DbHelper.GetLibraryFolders("Video");

        string best = null;
        foreach (var r in roots)
        {
            if (path.StartsWith(r.Path, StringComparison.OrdinalIgnoreCase))
            {
                // The longest match wins so a nested root owns its files: with roots D:\Media and
                // D:\Media\Films, D:\Media\Films\a.mkv resolves to D:\Media\Films.
                if (best == null || r.Path.Length > best.Length) best = r.Path;
            }
        }

        return best;
    }

    /// <summary>
    /// Categories for the Cleanup "missing" group, per video path: "Library" when the
    /// file is in the loaded library cache, plus its playlist name(s). Favorites map to
    /// the favorites name, star-rating playlists to the rated title, others keep their name.
    /// </summary>
    public static async Task<Dictionary<string, List<string>>> ResolveMissingCategoriesAsync(IEnumerable<string> paths)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Null input counts as empty; blank paths and case-only duplicates are dropped before the
        // query.
        var pathList = (paths ?? Enumerable.Empty<string>())
            .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (pathList.Count == 0) return result;

        // One query for all paths rather than one per path.
        var memberships = await DbHelper.GetPlaylistMembershipsForPathsAsync(pathList);
        var libraryName = "Shell_Library.Content".GetLocalized("Library");

        foreach (var p in pathList)
        {
            var cats = new List<string>();
            // Trims and drops case-insensitive repeats, so several star-rating playlists add the
            // rated title once.
            void Add(string v)
            {
                if (string.IsNullOrWhiteSpace(v)) return;
                v = v.Trim();
                if (!cats.Contains(v, StringComparer.OrdinalIgnoreCase)) cats.Add(v);
            }

            try
            {
                // Before the cache loads, no path gets the library category.
                if (LibraryCache.Current.IsLoaded && LibraryCache.Current.GetVideoByPath(p) != null)
                    Add(libraryName);
            }
            catch { /* cache lookup is best-effort — playlist categories below still apply */ }

            if (memberships.TryGetValue(p, out var names))
            {
                foreach (var name in names)
                {
                    // Favorites is tested before star rating, so a name matching both maps to the
                    // favorites name.
                    if (PlaylistDefaults.IsFavorites(name)) Add(PlaylistDefaults.FavoritesName);
                    else if (PlaylistDefaults.StarRatingOf(name) > 0) Add(VallaTix.ViewModels.PlaylistViewModel.RatedTitle);
                    else Add(name);
                }
            }

            // Every distinct path gets an entry, even with no categories.
            result[p] = cats;
        }

        return result;
    }
}
