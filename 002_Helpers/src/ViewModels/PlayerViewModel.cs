#nullable enable annotations
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VallaTix.Helpers;

namespace VallaTix.ViewModels
{
    /// <summary>
    /// The player page's state: the items its playlist panel shows, a copy of the playback
    /// list's items that the page (and the external folder watcher) keep in step with it.
    /// </summary>
    public partial class PlayerViewModel : ObservableObject
    {
        public ObservableCollection<FluentPlaybackItem> Source { get; } = new();

        /// <summary>Replaces the shown items with <paramref name="items"/> unless they are already the same.</summary>
        public void SyncSource(IList<FluentPlaybackItem> items)
        {
            if (items is null)
            {
                Source.Clear();
                return;
            }
            if (Source.Count == items.Count && Source.SequenceEqual(items)) return;
            Source.Clear();
            foreach (var item in items)
                Source.Add(item);
        }
    }
}
