/*
 * Shows one playlist row for a FluentPlaybackItem and keeps its thumbnail images and favorite flag
 * in step with the wrapped Video. Setting MyVideo initializes the view model, hooks the Video's
 * PropertyChanged, queues a thumbnail load and looks up favorite status. Later thumbnail changes
 * are pushed straight into the grid and list Image controls. Loaded re-registers for
 * PlaylistBarLayout changes and refreshes bindings, and Unloaded detaches them again.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using VallaTix.DataTemplates.ViewModels;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace VallaTix.DataTemplates
{
    // Reached only from code (Frame.Navigate, XamlReader templates): the attribute gives it XAML type info.
    [Microsoft.UI.Xaml.Data.Bindable]
    public sealed partial class PlaylistTemplate : UserControl
    {
        public static readonly DependencyProperty MyVideoProperty =
            DependencyProperty.Register(
                nameof(MyVideo),
                typeof(FluentPlaybackItem),
                typeof(PlaylistTemplate),
                new PropertyMetadata(null, OnMyVideoChanged));

        public PlaylistTemplateViewModel ViewModel { get; } = new PlaylistTemplateViewModel();
        /// <summary>
        /// Remembers which Video's PropertyChanged is hooked, so a new assignment can detach the
        /// old handler before attaching the new one.
        /// </summary>
        private Video? _subscribedVideo;

        public PlaylistTemplate()
        {
            InitializeComponent();

            // Repaint when this row's own cover art changes.
            CoverArtResolver.Watch(this, window => ((PlaylistTemplate)window).MyVideo?.MyVideo,
                window => ((PlaylistTemplate)window).ApplyCoverVisual());
        }

        // ---------- Cover art ----------

        /// <summary>
        /// Push MyVideo's current thumbnail into the template's two Image controls,
        /// bypassing x:Bind.
        /// </summary>
        internal void ApplyCoverVisual()
        {
            if (!IsLoaded) return; // the Loaded handler refreshes the bindings once (re)realized

            // A null item, video or thumbnail sets both images to null, clearing any picture left
            // from an earlier video.
            var thumb = MyVideo?.MyVideo?.Thumbnail;
            if (GridThumbnailImage != null) GridThumbnailImage.Source = thumb;
            if (ListThumbnailImage != null) ListThumbnailImage.Source = thumb;
        }

        public FluentPlaybackItem? MyVideo
        {
            get => (FluentPlaybackItem?)GetValue(MyVideoProperty);
            set => SetValue(MyVideoProperty, value);
        }

        private static void OnMyVideoChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // An item with no Video returns here, leaving the previous subscription and images as
            // they were.
            if (d is not PlaylistTemplate template || template.MyVideo?.MyVideo == null)
                return;

            template.ViewModel.Initialize();
            template.SubscribeToVideo(template.MyVideo.MyVideo);

            // Make sure the thumbnail gets loaded.
            var video = template.MyVideo.MyVideo;
            // The thumbnail request is queued on this control's dispatcher, and its task is not
            // awaited.
            template.DispatcherQueue.TryEnqueue(() => video.EnsureThumbnailAsync());

            // Load favorite status for PlaylistTemplate
            LoadFavoriteStateAsync(template.MyVideo.MyVideo);
        }

        private void SubscribeToVideo(Video video)
        {
            // Assigning the same instance again returns early, so the handler is never attached
            // twice and never runs twice per change.
            if (ReferenceEquals(_subscribedVideo, video)) return;
            if (_subscribedVideo != null)
                _subscribedVideo.PropertyChanged -= OnVideoPropertyChanged;
            _subscribedVideo = video;
            if (_subscribedVideo != null)
                _subscribedVideo.PropertyChanged += OnVideoPropertyChanged;
        }

        private void OnVideoPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only Thumbnail changes matter, and the repaint is queued so the Image controls are
            // updated on this control's dispatcher.
            if (e.PropertyName == "Thumbnail")
                DispatcherQueue?.TryEnqueue(ApplyCoverVisual);
        }

        // Shared across every row; cleared whenever playlist contents change.
        private static readonly ConcurrentDictionary<string, bool> _favoriteCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Clearing the cache on any playlist change makes the next lookup for every row go back to
        /// the database.
        /// </summary>
        static PlaylistTemplate() =>
            MediaContextMenu.PlaylistItemsChanged += _ => _favoriteCache.Clear();

        private static async void LoadFavoriteStateAsync(Video video)
        {
            try
            {
                // A cached value set by any row is reused, and keys ignore case, so "A.mp4" and
                // "a.mp4" share one entry.
                if (string.IsNullOrEmpty(video?.Path)) return;
                if (_favoriteCache.TryGetValue(video.Path, out var cached))
                {
                    video.IsFavorite = cached;
                    return;
                }

                var playlists = await DbHelper.GetPlaylistsForVideo(video.Path);
                // A video counts as favorite when any playlist that contains it passes
                // PlaylistDefaults.IsFavorites.
                var isFavorite = playlists.Any(PlaylistDefaults.IsFavorites);
                // Two rows with the same uncached path can both query the database, and the later
                // result simply overwrites the entry.
                _favoriteCache[video.Path] = isFavorite;
                video.IsFavorite = isFavorite;
            }
            catch
            {
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps exactly one subscription even if Loaded fires twice
            // with no Unloaded in between.
            PlaylistBarLayout.Changed -= OnPlaylistBarLayoutChanged;
            PlaylistBarLayout.Changed += OnPlaylistBarLayoutChanged;

            ViewModel.Initialize();

            // Request the thumbnail again when the row is (re)loaded.
            if (MyVideo?.MyVideo is { } video)
                DispatcherQueue.TryEnqueue(() => video.EnsureThumbnailAsync());

            // Force binding evaluation in case the DataTemplate container was created
            // before this control's bindings were wired.
            Bindings?.Update();
        }

        private void OnPlaylistBarLayoutChanged()
        {
            // On a layout change the view model is initialized again on the UI queue.
            DispatcherQueue?.TryEnqueue(() => ViewModel.Initialize());
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            PlaylistBarLayout.Changed -= OnPlaylistBarLayoutChanged;
            // Tracking stops while the row is detached, and the Bindings.Update call in Loaded
            // brings the values up to date again.
            Bindings?.StopTracking();
        }

        private async void UserControl_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            if (MyVideo?.MyVideo == null) return;

            var menu = await MediaContextMenu.BuildVideoMenuAsync(MyVideo.MyVideo, false, false, null);
            menu.ShowAt(this, e.GetPosition(this));
            // Marking the event handled keeps the right-tap from also reaching parent elements.
            e.Handled = true;
        }
    }
}
