using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using VallaTix.Models;
using Windows.Storage;
using Windows.UI;

namespace VallaTix.Helpers
{
    /// <summary>
    /// One entry of the video player's playlist (<see cref="VlcPlaybackList"/>): the media it plays,
    /// the title shown for it and whether it is the entry playing now.
    /// </summary>
    public class FluentPlaybackItem : ObservableObject
    {
        // Same colours as the selection border of a library tile (Video.SelectionBorderBrush).
        private static SolidColorBrush? _currentBorderBrush;
        private static SolidColorBrush? _otherBorderBrush;

        private bool _isCurrentPlaying;
        private string? _title;

        public FluentPlaybackItem(Video video)
        {
            MyVideo = video;
            _title = video?.Title;
        }

        /// <summary>The library item this entry plays.</summary>
        public Video MyVideo { get; }

        /// <summary>The file of <see cref="MyVideo"/>, once it has been resolved from its path.</summary>
        public StorageFile? VideoFile => MyVideo?.MyVideoFile;

        /// <summary>The path (or web address) this entry plays.</summary>
        public string? FilePath => MyVideo?.Path ?? VideoFile?.Path;

        /// <summary>The title the player shows; the playlist sets it when the entry starts.</summary>
        public string? Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>True for the playlist's current entry; its row gets the highlighted border.</summary>
        public bool IsCurrentPlaying
        {
            get => _isCurrentPlaying;
            set
            {
                if (!SetProperty(ref _isCurrentPlaying, value)) return;
                OnPropertyChanged(nameof(SelectionBorderBrush));
                OnPropertyChanged(nameof(SelectionBorderThickness));
                // The playlist resolves the StorageFile before it marks an entry current.
                OnPropertyChanged(nameof(VideoFile));
            }
        }

        public SolidColorBrush SelectionBorderBrush => IsCurrentPlaying
            ? _currentBorderBrush ??= new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0x2D, 0x88))
            : _otherBorderBrush ??= new SolidColorBrush(Color.FromArgb(0x40, 0x3E, 0x4E, 0x77));

        public Thickness SelectionBorderThickness => IsCurrentPlaying ? new Thickness(2) : new Thickness(1.5);
    }
}
