using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using VallaTix.Models;

namespace VallaTix.Helpers;

/// <summary>
/// Shared comparison logic for sorting video items.
/// </summary>
public static class VideoSortHelper
{
    /// <summary>
    /// Cache of MediaTypeOrder per video path (case-insensitive keys), so the
    /// file-type checks run once per path instead of on every comparison.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> _mediaTypeOrderCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the media-type order for a video: 0 = Image, 1 = Video, 2 = Audio, 3 = Other.
    /// </summary>
    public static int GetMediaTypeOrder(Video v)
    {
        // A null video or path returns 3 and is not cached.
        if (string.IsNullOrEmpty(v?.Path)) return 3;

        // Entries are never evicted, so the cache grows by one per distinct path. Image is tested
        // first, so a path matching several types gets the lowest order.
        return _mediaTypeOrderCache.GetOrAdd(v.Path, static path =>
        {
            if (FileHelper.IsImagePath(path)) return 0;
            if (FileHelper.IsVideoPath(path)) return 1;
            if (FileHelper.IsAudioPath(path)) return 2;
            return 3;
        });
    }

    /// <summary>
    /// Projects a collection into a sorted list. For modes other than
    /// Name/Date/Type the incoming order is preserved. Direction.Descending
    /// reverses the ordering.
    /// </summary>
    public static List<Video> Order(IEnumerable<Video> source, SortMode mode, SortDirection direction)
    {
        // Unsupported modes keep the source order, reversed for Descending.
        if (mode != SortMode.Name && mode != SortMode.Date && mode != SortMode.Type)
            return (direction == SortDirection.Descending ? source.Reverse() : source).ToList();

        // OrderBy is stable, so items comparing equal keep their source order.
        return source
            .OrderBy(v => v, Comparer<Video>.Create((a, b) => CompareVideos(a, b, mode, direction)))
            .ToList();
    }

    /// <summary>
    /// Compares two videos based on sort mode and direction.
    /// </summary>
    public static int CompareVideos(Video a, Video b, SortMode mode, SortDirection direction)
    {
        int result;

        if (mode == SortMode.Type)
        {
            var oa = GetMediaTypeOrder(a);
            var ob = GetMediaTypeOrder(b);
            result = oa.CompareTo(ob);
            // Title and then path break ties, so distinct paths never compare equal in Type mode.
            if (result == 0)
                result = string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase);
            if (result == 0)
                result = string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            // Name and Date have no tie-break. Equal titles or timestamps rely on the stable
            // OrderBy for their order.
            result = mode switch
            {
                SortMode.Name => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase),
                SortMode.Date => a.LastWriteUtc.CompareTo(b.LastWriteUtc),
                _ => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase),
            };
        }

        // Negation covers the tie-breakers too, so Descending Type also reverses the title and
        // path order.
        return direction == SortDirection.Descending ? -result : result;
    }

    /// <summary>
    /// Binary search for the correct insertion index in a sorted list,
    /// including directory folders. Videos are ordered by CompareVideos;
    /// directories are treated as sorting before the new video.
    /// </summary>
    public static int FindInsertIndex(IReadOnlyList<IVideoFolder> items, Video video, SortMode mode, SortDirection direction)
    {
        int lo = 0, hi = items.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // Non-video items always move lo right, so the list is expected to hold directories
            // before videos. The strict < 0 places a new video after existing equal ones.
            if (items[mid] is Video other &&
                CompareVideos(video, other, mode, direction) < 0)
                hi = mid;
            else
                lo = mid + 1;
        }
        // Equals items.Count when the video sorts after everything.
        return lo;
    }
}
