using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using VallaTix.Helpers;
using VallaTix.Views;
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace VallaTix.Models
{
    public partial class Folder : ObservableObject, IVideoFolder
    {
        // Color for a folder we cannot reach (unplugged drive, deleted, ...): the path
        // and subtitle are tinted instead of drawing a badge.
        private static readonly Brush UnavailableBrush =
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xE0, 0x6C, 0x7E));
        private static readonly Brush PathBrushNormal =
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xEC, 0xEE, 0xF8));
        private static readonly Brush SubtitleBrushNormal =
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x8E, 0x9B, 0xB8));

        [ObservableProperty]
        private bool isUnavailable;
        [ObservableProperty]
        private ImageSource? thumbnail;

        /// <summary>
        /// Null while the folder cannot be opened.
        /// </summary>
        public string? Title { get { return MyStorageFolder?.DisplayName; } }
        public StorageFolder? MyStorageFolder { get; set; }
        public Folder THIS { get { return this; } }

        /// <summary>
        /// Always-present path source. MyStorageFolder is null for a folder we
        /// cannot open, so PersistedPath keeps the path string the folder was
        /// added with and the path can be shown for every entry;
        /// MyStorageFolder.Path wins when available.
        /// </summary>
        public string PersistedPath { get; set; }

        /// <summary>
        /// The live path wins while the folder can be opened; otherwise the path it was added with
        /// is shown.
        /// </summary>
        public string DisplayPath { get { return MyStorageFolder?.Path ?? PersistedPath; } }

        public string Subtitle
        {
            // An unavailable folder shows the localized notice; otherwise the display name, or the
            // stored path when the folder could not be opened.
            get { return IsUnavailable ? ResourceExtensions.GetLocalized("Settings_LibraryFolderUnavailable", "Folder not available") : (MyStorageFolder?.DisplayName ?? PersistedPath); }
        }

        /// <summary>
        /// A folder we cannot reach keeps its name legible: the path text turns red
        /// while the folder stays in the list.
        /// </summary>
        public Brush PathBrush { get { return IsUnavailable ? UnavailableBrush : PathBrushNormal; } }

        public Brush SubtitleBrush { get { return IsUnavailable ? UnavailableBrush : SubtitleBrushNormal; } }

        /// <summary>
        /// The order is the reverse of DisplayPath: the stored path comes first, so the key stays
        /// the same whether or not the folder can be opened right now.
        /// </summary>
        public string? KeyPath { get { return PersistedPath ?? MyStorageFolder?.Path; } }

        /// <summary>True while the folder can be reached on disk now (checked on each read).</summary>
        public bool PathIsAccessible { get { return !IsUnavailable && !string.IsNullOrEmpty(DisplayPath) && System.IO.Directory.Exists(DisplayPath); } }

        /// <summary>
        /// Subtitle, PathBrush and SubtitleBrush are computed from IsUnavailable and raise no
        /// change of their own, so bindings would keep the old text and colors without these calls.
        /// </summary>
        partial void OnIsUnavailableChanged(bool value)
        {
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(PathBrush));
            OnPropertyChanged(nameof(SubtitleBrush));
        }

        /// <summary>
        /// New folders start with all three media kinds included.
        /// </summary>
        [ObservableProperty]
        private bool includeVideo = true;

        [ObservableProperty]
        private bool includeImage = true;

        [ObservableProperty]
        private bool includeMusic = true;
    }
}
