using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;

namespace VallaTix.ViewModels
{
    /// <summary>
    /// The play history as a list of <see cref="Video"/> items (the History rail of Home and
    /// the History page): the paths of <see cref="HistoryStore"/>, newest first, without the
    /// excluded ones; library items are the library's own <see cref="Video"/> objects.
    /// </summary>
    public partial class HomeHistoryViewModel : ObservableObject
    {
        private const int MaxCachedVideos = 500;

        // Items of paths that are not in the library (web URLs, files elsewhere), shared by
        // every list so a path keeps one object (and its loaded thumbnail) across refills.
        private static readonly Dictionary<string, Video> CachedVideos = new(StringComparer.OrdinalIgnoreCase);

        private int _historyFillVersion;

        [ObservableProperty]
        private bool historyLoading;

        /// <summary>The history items, newest first.</summary>
        public ObservableCollection<Video> HistorySourcePrivate { get; } = new();

        /// <summary>
        /// Refills <see cref="HistorySourcePrivate"/> with the newest <paramref name="maxItems"/>
        /// history paths that are not excluded (nothing while history is turned off). The list
        /// is left alone when it already holds those paths in that order.
        /// </summary>
        public async Task FillHistoryAsync(int maxItems)
        {
            int version = ++_historyFillVersion;
            HistoryLoading = true;
            try
            {
                var paths = new List<string>();
                if (AppSettings.HistoryEnabled && maxItems > 0)
                {
                    var exclusions = await DbHelper.GetExcludedPaths();
                    foreach (var p in HistoryStore.GetPaths())
                    {
                        if (paths.Count >= maxItems) break;
                        if (string.IsNullOrWhiteSpace(p) || ExclusionFilter.IsPathExcluded(p, exclusions)) continue;
                        paths.Add(p);
                    }
                }

                // A newer fill started while this one awaited: it owns the list.
                if (version != _historyFillVersion || SamePaths(HistorySourcePrivate, paths)) return;

                HistorySourcePrivate.Clear();
                foreach (var p in paths)
                {
                    try
                    {
                        HistorySourcePrivate.Add(LibraryCache.Current.GetVideoByPath(p) ?? GetCachedVideo(p));
                    }
                    catch (Exception ex)
                    {
                        StartupDiagnostics.Log("HomeHistoryViewModel: history item " + p + " failed", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("HomeHistoryViewModel.FillHistoryAsync failed", ex);
            }
            finally
            {
                if (version == _historyFillVersion) HistoryLoading = false;
            }
        }

        /// <summary>True when <paramref name="target"/> holds exactly <paramref name="paths"/>, in that order.</summary>
        protected static bool SamePaths(IList<Video> target, IList<string> paths)
        {
            if (target == null || paths == null) return target == null && paths == null;
            if (target.Count != paths.Count) return false;
            for (int i = 0; i < paths.Count; i++)
            {
                if (!string.Equals(target[i]?.Path, paths[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The item for a path that is not in the library: made once, then reused.
        /// </summary>
        protected static Video GetCachedVideo(string path)
        {
            lock (CachedVideos)
            {
                if (CachedVideos.TryGetValue(path, out var video)) return video;
                if (CachedVideos.Count >= MaxCachedVideos) CachedVideos.Clear();
                video = new Video(path, null, null);
                CachedVideos[path] = video;
                return video;
            }
        }
    }
}
