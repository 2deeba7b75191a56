using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using VallaTix.Models;
using VallaTix.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Shell action "Play in Music": plays tracks/media in the Music player without entering Music mode.
    /// The current queue is preserved: if it already contains content, the user is asked
    /// whether to replace it or append the new items.
    /// </summary>
    internal static class MusicQueueLauncher
    {
        /// <summary>
        /// Keeps only the items that can be queued in the Music player, in the given order.
        /// </summary>
        public static List<Video> CollectQueueable(IEnumerable<Video>? items)
        {
            return items?.Where(MusicPlayerService.IsQueueable).ToList() ?? new List<Video>();
        }

        /// <summary>
        /// Builds queue entries from file paths or web URLs.
        /// Uses cached metadata when available and falls back to path-only entries.
        /// </summary>
        public static List<Video> BuildFromPaths(IEnumerable<string?>? paths)
        {
            var list = new List<Video>();
            if (paths == null)
                return list;

            foreach (var path in paths)
            {
                if (string.IsNullOrEmpty(path))
                    continue;

                if (!WebMediaResolver.IsWebUrl(path) &&
                    !FileHelper.IsAudioPath(path) &&
                    !FileHelper.IsVideoPath(path))
                    continue;

                list.Add(LibraryCache.Current.GetVideoByPath(path) ?? new Video(path, null, null));
            }

            return list;
        }

        /// <summary>
        /// Plays the selection in Music. If the queue already has content, asks: "Add to queue" / "Replace queue".
        /// Primary: append to the queue.
        /// Secondary: replace the queue.
        /// </summary>
        public static async Task PlayOrAddAsync(IEnumerable<Video>? items, string? listLabel, XamlRoot xamlRoot)
        {
            var queueable = CollectQueueable(items);
            if (queueable.Count == 0)
                return;

            var svc = MusicPlayerService.Current;
            if (svc.Queue.Count == 0)
            {
                svc.PlayQueue(queueable, 0);
                return;
            }

            var fmt = "AddItemsToMusicQueuePrompt".GetLocalized("The current queue contains {0} tracks.\nHow do you want to add the items from '{1}'?");
            var dialog = new ContentDialog
            {
                Title = "PlayInMusic".GetLocalized("Play in Music"),
                Content = string.Format(fmt, svc.Queue.Count, listLabel ?? ""),
                PrimaryButtonText = "AddToQueueButton".GetLocalized("Add to queue"),
                SecondaryButtonText = "ReplaceQueueButton".GetLocalized("Replace queue"),
                CloseButtonText = "CancelButton".GetLocalized("Cancel")
            };
            dialog.XamlRoot = xamlRoot;
            DialogHelper.Apply(dialog);

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
                svc.AppendToQueue(queueable);       // Add to queue
            else if (result == ContentDialogResult.Secondary)
                svc.PlayQueue(queueable, 0);        // Replace queue
        }
    }
}
