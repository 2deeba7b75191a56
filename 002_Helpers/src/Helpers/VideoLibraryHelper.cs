using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Search;

namespace VallaTix.Helpers;

/// <summary>
/// Helper class for managing access to the local Videos library folder in WinUI3.
/// </summary>
public static class VideoLibraryHelper
{
    /// <summary>
    /// Gets the best local Videos folder available to the app.
    /// Prefers the Videos library; falls back to My Videos when the library
    /// is unavailable.
    /// </summary>
    public static async Task<StorageFolder?> GetVideosLibraryAsync()
    {
        try
        {
            var library = KnownFolders.VideosLibrary;
            if (library != null)
            {
                // Acts as an access probe. It throws when the library is unavailable, which sends
                // control to the fallback; the result itself is unused.
                await library.GetIndexedStateAsync();
                return library;
            }
        }
        catch
        {
            // KnownFolders.VideosLibrary can be unavailable in isolated or
            // restricted user contexts. Fall back to My Videos below.
        }

        try
        {
            // Any failure yields null, so callers must handle having no folder.
            return await StorageFolder.GetFolderFromPathAsync(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        }
        catch
        {
            // No local Videos folder could be inspected.
            return null;
        }
    }
}
