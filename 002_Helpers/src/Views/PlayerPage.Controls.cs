/*
 * Handles the player's input and feedback: transport buttons, keyboard and wheel shortcuts, volume
 * and mute, full screen, short on-screen notices and a colour picker that samples the picture
 * under the pointer. Most handlers act on the shared MediaHelper.MyMediaPlayer and its current
 * VlcPlaybackList. They branch on IsImageMode, where play/pause drives the slideshow timer instead
 * of the player. The position timer calls UpdatePosition, which moves the seek slider under the
 * _updatingSeek guard, so SeekSlider_ValueChanged seeks only on other changes. Volume goes through
 * SetVolume, which stores the value per item or app-wide and then reapplies it. Full-screen
 * changes end in AfterFullScreenChange, which refreshes the playlist panel, the music bar and the
 * video placement.
 */
#nullable enable annotations
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;
using VirtualKey = Windows.System.VirtualKey;

namespace VallaTix.Views
{
    /// <summary>The player's controls: transport, keys and wheel, volume, full screen, notices and the colour picker.</summary>
    public sealed partial class PlayerPage
    {
        // ---------- Transport ----------

        private void UpdatePosition()
        {
            // Runs before the early return so the icon stays current in image mode and with no
            // player.
            UpdatePlayPauseGlyph();
            var vlc = MediaHelper.MyMediaPlayer?.VlcPlayer;
            if (vlc == null || IsImageMode) return;
            // Both values are held at 0 or more, and time is held at no more than length. For
            // example, Length -1 and Time 500 give length 0 and time 0.
            long length = Math.Max(0, vlc.Length);
            long time = Math.Clamp(vlc.Time, 0, Math.Max(0, length));
            // Setting Maximum or Value raises ValueChanged, and this flag makes
            // SeekSlider_ValueChanged ignore those events, so a timer update never seeks the
            // media; the finally clears the flag even if a set throws.
            _updatingSeek = true;
            try
            {
                // Kept at 1 or more so the slider has a non-empty range while the length is 0.
                SeekSlider.Maximum = Math.Max(1, length);
                // While the thumb is held, the timer leaves Value alone so the drag is not pulled
                // back.
                if (!_seekDragging) SeekSlider.Value = time;
            }
            finally
            {
                _updatingSeek = false;
            }
            CurrentTimeText.Text = FileHelper.FormatDurationText(TimeSpan.FromMilliseconds(time));
            DurationText.Text = FileHelper.FormatDurationText(TimeSpan.FromMilliseconds(length));
        }

        private void SeekSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_updatingSeek) return;
            // The slider's unit is milliseconds, the same as vlc.Length and vlc.Time in
            // UpdatePosition.
            PlaybackList?.SeekToMilliseconds((long)e.NewValue);
        }

        private void UpdatePlayPauseGlyph()
        {
            // In image mode the icon reflects the slideshow; otherwise it reflects whether the
            // player is playing, and no player counts as not playing.
            bool running = IsImageMode ? IsImageSlideshowActive : MediaHelper.MyMediaPlayer?.IsPlaying == true;
            PlayPauseIcon.Glyph = running ? GlyphPause : GlyphPlay;
        }

        /// <summary>Plays or pauses; on an image it starts or stops the slideshow.</summary>
        private async Task TogglePlayPauseAsync()
        {
            if (IsImageMode)
            {
                if (IsImageSlideshowActive) StopSlideshow();
                else StartSlideshow();
                return;
            }

            var player = MediaHelper.MyMediaPlayer;
            var list = player?.CurrentPlaybackList;
            if (player == null || list == null) return;
            if (player.IsPlaying)
            {
                player.Pause();
            }
            else
            {
                // Pausing the music here sets up the hand-back in OnNavigatedFrom, which resumes
                // music only when IsPausedByViewer is set.
                MusicPlayerService.Current.PauseForViewer();
                // If the VLC player has no media loaded yet, the pending playback is started
                // instead of resuming the current item.
                if (player.VlcPlayer?.Media is null) await player.StartPendingVlcPlayback();
                else list.ResumeCurrent();
            }
            UpdatePlayPauseGlyph();
        }

        private void StartSlideshow()
        {
            int seconds = AppSettings.ImageSlideshowSeconds;
            // A setting of 0 or less falls back to 5 seconds; each tick moves to the next item in
            // the SameType scope (see the constructor).
            _slideshowTimer.Interval = TimeSpan.FromSeconds(seconds > 0 ? seconds : 5);
            IsImageSlideshowActive = true;
            // The timer fires every interval until StopSlideshow; ShowImage restarts it for each
            // shown image.
            _slideshowTimer.Start();
            UpdatePlayPauseGlyph();
        }

        private void StopSlideshow()
        {
            _slideshowTimer.Stop();
            IsImageSlideshowActive = false;
        }

        /// <summary>
        /// Moves to the previous item. Without a scope the player's own buttons follow the media
        /// selection setting (and shuffle); with one the list is walked in order within it.
        /// </summary>
        public async Task MovePreviousItemAsync(AppSettings.PlaybackScope? scope = null)
        {
            var list = PlaybackList;
            if (list == null || list.Items.Count == 0) return;
            // The index before the move reveals a wrap: stepping back and landing on a higher
            // index means the list passed its start, for example 0 to 9 in a ten-item list.
            int before = list.CurrentItemIndex;
            await list.MovePrevious(MediaPlaybackItemChangedReason.AppRequested, scope, transport: scope == null);
            // Shuffled moves are not in order, so the notice is shown for every scoped move but
            // for button moves only when shuffle is off.
            if ((scope != null || !list.ShuffleEnabled) && before >= 0 && list.CurrentItemIndex > before)
                ShowMediaLoopToast("NavigationLoopedToLast".GetLocalized("Back to the last item"), GlyphLoop);
        }

        /// <inheritdoc cref="MovePreviousItemAsync"/>
        public async Task MoveNextItemAsync(AppSettings.PlaybackScope? scope = null)
        {
            var list = PlaybackList;
            if (list == null || list.Items.Count == 0) return;
            int before = list.CurrentItemIndex;
            await list.MoveNext(MediaPlaybackItemChangedReason.AppRequested, scope, transport: scope == null);
            // The after >= 0 check skips the notice when the list reports no current item;
            // otherwise, for example, stepping forward from 9 to 0 flashes the first-item notice.
            int after = list.CurrentItemIndex;
            if ((scope != null || !list.ShuffleEnabled) && before >= 0 && after >= 0 && after < before)
                ShowMediaLoopToast("NavigationLoopedToFirst".GetLocalized("Back to the first item"), GlyphLoop);
        }

        /// <summary>Space plays; Left/Right (A/D) walk the whole list, Q/E audio and video; F full screen; Up/Down volume.</summary>
        private async void Page_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Keys typed into a text box are left to it, so Space, letters and arrows still edit
            // text.
            if (e.OriginalSource is TextBox) return;
            // Each key maps to a Task-returning action, and the synchronous ones return
            // Task.CompletedTask, so a single await serves all of them.
            Func<Task>? action = e.Key switch
            {
                VirtualKey.Space => TogglePlayPauseAsync,
                VirtualKey.Left or VirtualKey.A => () => MovePreviousItemAsync(AppSettings.PlaybackScope.WholeList),
                VirtualKey.Right or VirtualKey.D => () => MoveNextItemAsync(AppSettings.PlaybackScope.WholeList),
                VirtualKey.Q => () => MovePreviousItemAsync(AppSettings.PlaybackScope.AudioVideo),
                VirtualKey.E => () => MoveNextItemAsync(AppSettings.PlaybackScope.AudioVideo),
                VirtualKey.F or VirtualKey.F11 => () => { ToggleFullScreen(); return Task.CompletedTask; },
                VirtualKey.Up or VirtualKey.Down => () => { ChangeVolume(e.Key == VirtualKey.Up ? 5 : -5); return Task.CompletedTask; },
                _ => null
            };
            if (action == null) return;
            // Handled must be set before the await, because this async void handler returns to the
            // event system at its first await.
            e.Handled = true;
            await action();
        }

        private async void MediaArea_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
        {
            // A positive delta (wheel turned away from the user) goes to the previous item or
            // raises the volume by 5; a negative delta goes to the next item or lowers it.
            int delta = e.GetCurrentPoint(MediaArea).Properties.MouseWheelDelta;
            if (delta == 0) return;
            e.Handled = true;
            bool ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            // The wheel walks the list and Ctrl+wheel sets the volume; the setting swaps them.
            bool navigates = AppSettings.InvertWheelActions ? ctrl : !ctrl;
            if (!navigates)
                ChangeVolume(delta > 0 ? 5 : -5);
            else if (delta > 0)
                await MovePreviousItemAsync(AppSettings.PlaybackScope.WholeList);
            else
                await MoveNextItemAsync(AppSettings.PlaybackScope.WholeList);
        }

        private async void MediaArea_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            var position = e.GetPosition(MediaArea);
            // Kept so the colour picker samples where the pointer last was.
            _lastPointer = position;
            var video = PlaybackList?.CurrentItem?.MyVideo;
            // An item without a library Video gets no menu, and the event stays unhandled.
            if (video == null) return;
            e.Handled = true;
            try
            {
                // Failures are logged here because an exception escaping this async void handler
                // could not be caught by any caller.
                var menu = await MediaContextMenu.BuildVideoMenuAsync(video, isPlayerContext: true);
                menu.ShowAt(MediaArea, position);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("PlayerPage: context menu failed", ex);
            }
        }

        // ---------- Volume ----------

        private void AttachVolumeFlyout()
        {
            // The flyout reads and writes through delegates, so each read sees the current player
            // state. Its ceiling is 100 for web media and 125 otherwise, which matches SetVolume's
            // clamp.
            _volumeFlyout = VolumeFlyout.Attach(
                VolumeButton,
                get: () => MediaHelper.MyMediaPlayer.SliderVolume,
                set: v => SetVolume(Convert.ToInt32(v)),
                isMuted: () => IsMuted,
                setMuted: SetMuted,
                defaultMax: () => IsWebMediaActive ? 100 : 125,
                context: () => new VolumeDialogContext
                {
                    ItemPath = CurrentPath,
                    ItemTitle = TitleText.Text,
                    IsMuted = () => IsMuted,
                    ToggleMute = () => SetMuted(!IsMuted),
                    SetMuted = SetMuted,
                    OnChanged = () =>
                    {
                        // After the dialog changes a setting, the volume for the current path is
                        // reapplied and the icon refreshed.
                        MediaHelper.MyMediaPlayer.ReapplyVolumeForPath(CurrentPath);
                        UpdateVolumeIcon();
                    }
                },
                onMuteClick: () => SetMuted(!IsMuted));
        }

        /// <summary>
        /// True only when a VLC player exists and reports mute; no player counts as not muted.
        /// </summary>
        private static bool IsMuted => MediaHelper.MyMediaPlayer?.VlcPlayer?.Mute == true;

        private void SetMuted(bool muted)
        {
            var vlc = MediaHelper.MyMediaPlayer?.VlcPlayer;
            // With no VLC player, only the icon is refreshed.
            if (vlc != null) vlc.Mute = muted;
            UpdateVolumeIcon();
        }

        /// <summary>Sets the item's own volume when it has one, else the app volume shared with the music player.</summary>
        private void SetVolume(int value)
        {
            // For example, a step of +5 from 123 gives 125, and a step of -5 from 3 gives 0.
            value = Math.Clamp(value, 0, 125);
            var path = CurrentPath;
            // HasCustomVolumeCached chooses the store. The database write is started without being
            // awaited.
            if (!string.IsNullOrEmpty(path) && DbHelper.HasCustomVolumeCached(path))
                _ = DbHelper.SetCustomVolume(path, value);
            else
                MusicPlayerService.Current.ApplySharedVolumeFromOtherSurface(value);
            // Reapplied after either store changes; the icon and any open flyout are then brought
            // up to date.
            MediaHelper.MyMediaPlayer.ReapplyVolumeForPath(path);
            UpdateVolumeIcon();
            _volumeFlyout?.Update();
        }

        /// <summary>
        /// Steps from the slider volume, or from 0 with no player; SetVolume clamps the sum.
        /// </summary>
        private void ChangeVolume(int step) => SetVolume((MediaHelper.MyMediaPlayer?.SliderVolume ?? 0) + step);

        private void UpdateVolumeIcon()
        {
            int volume = MediaHelper.MyMediaPlayer?.SliderVolume ?? 0;
            // Four levels: muted or 0, below 33, below 66, and 66 or more, which also covers 100
            // to 125.
            VolumeIcon.Glyph = IsMuted || volume == 0 ? "\uE74F" : volume < 33 ? "\uE992" : volume < 66 ? "\uE993" : "\uE767";
        }

        // ---------- Full screen ----------

        private void ToggleFullScreen()
        {
            if (IsFullScreen) ExitFullScreen();
            else EnterFullScreen();
        }

        public void EnterFullScreen()
        {
            var appWindow = WindowHelper.MainWindow?.AppWindow;
            // Without a main window, full screen is not entered and IsFullScreen stays false.
            if (appWindow == null) return;
            IsFullScreen = true;
            appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            SetShellChromeVisible(false);
            AfterFullScreenChange();
        }

        public void ExitFullScreen()
        {
            // The flag is cleared first, and the presenter is swapped only when the window is in
            // full screen, so this can be called when it is not.
            IsFullScreen = false;
            var appWindow = WindowHelper.MainWindow?.AppWindow;
            if (appWindow?.Presenter?.Kind == AppWindowPresenterKind.FullScreen)
                appWindow.SetPresenter(AppWindowPresenterKind.Default);
            SetShellChromeVisible(true);
            AfterFullScreenChange();
        }

        private void AfterFullScreenChange()
        {
            FullScreenIcon.Glyph = IsFullScreen ? "\uE73F" : "\uE740";
            UpdatePlaylistPanel();
            ShellPage.Current?.UpdateGlobalBottomMusicBar();
            // Queued at low priority so the layout has settled at the new window size before
            // RefreshVideoPlacement reads MediaArea's size.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, RefreshVideoPlacement);
        }

        private static void SetShellChromeVisible(bool visible)
        {
            var shellViewModel = ShellPage.Current?.ViewModel;
            if (shellViewModel == null) return;
            shellViewModel.IsBackVisible = visible;
            shellViewModel.IsPaneButtonVisible = visible;
            shellViewModel.AppNameHeight = visible ? 52 : 0;
            var navigationView = shellViewModel.NavigationView;
            if (navigationView == null) return;
            if (visible)
            {
                // Any exception from setting IsPaneVisible is swallowed so the remaining chrome
                // still updates.
                try { navigationView.IsPaneVisible = true; } catch { }
                // Entering full screen forced LeftMinimal, so the shell view model's
                // CheckDisplayMode is called to pick the mode again.
                shellViewModel.CheckDisplayMode();
            }
            else
            {
                navigationView.PaneDisplayMode = NavigationViewPaneDisplayMode.LeftMinimal;
                navigationView.IsPaneOpen = false;
                try { navigationView.IsPaneVisible = false; } catch { }
            }
        }

        // ---------- Toast ----------

        /// <summary>Flashes a short notice over the media (the navigation notice setting turns these off).</summary>
        public void ShowMediaLoopToast(string message, string glyph = GlyphLoop)
        {
            if (!AppSettings.ShowNavigationLoopOsd) return;
            ShowToast(message, glyph);
        }

        private void ShowToast(string message, string glyph)
        {
            MediaLoopToastText.Text = message;
            MediaLoopToastIcon.Glyph = glyph;
            MediaLoopToast.Visibility = Visibility.Visible;
            // The timer is created once and reused. Each call restarts it, so a new notice gets a
            // full 2 seconds and the earlier notice's pending hide cannot cut it short.
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
                _toastTimer.Tick += (_, _) =>
                {
                    _toastTimer.Stop();
                    MediaLoopToast.Visibility = Visibility.Collapsed;
                };
            }
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        // ---------- Colour picker ----------

        /// <summary>Turns the pick mode on or off (null flips it): the next click on the picture samples its colour.</summary>
        public void ToggleColorPickerMode(bool? enable)
        {
            bool on = enable ?? !_colorPickerMode;
            // Asking for the current state does nothing, so repeated calls with false, as from
            // navigation, leave the cursor alone.
            if (on == _colorPickerMode) return;
            _colorPickerMode = on;
            ProtectedCursor = InputSystemCursor.Create(on ? InputSystemCursorShape.Cross : InputSystemCursorShape.Arrow);
            if (on)
                ShowToast("ColorPickerHint".GetLocalized("Click the picture to pick a color"), "\uEF3C");
        }

        private async void MediaArea_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            var point = e.GetCurrentPoint(MediaArea);
            _lastPointer = point.Position;
            // Every press records the position, but only a left press in pick mode samples.
            if (!_colorPickerMode || !point.Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            var color = await SampleColorAtLastPointerAsync();
            // Pick mode ends after one sample, whether or not a colour was found.
            ToggleColorPickerMode(false);
            if (color.HasValue) await ShowColorPickerDialogAsync(color.Value);
        }

        /// <summary>The colour of the shown image, or of the current video frame, under the last pointer position; null off the picture.</summary>
        public async Task<Windows.UI.Color?> SampleColorAtLastPointerAsync()
        {
            // No position has been recorded yet, so there is nothing to sample.
            if (_lastPointer is not Point point) return null;
            try
            {
                if (IsImageMode && _shownImagePath != null)
                {
                    // Converts the point from MediaArea coordinates into the image element's own
                    // coordinates, which SamplePictureAsync expects.
                    var onImage = MediaArea.TransformToVisual(ImageViewer).TransformPoint(point);
                    return await SamplePictureAsync(_shownImagePath, onImage, ImageViewer.ActualWidth, ImageViewer.ActualHeight, ImageViewer.Stretch);
                }

                var vlc = MediaHelper.MyMediaPlayer?.VlcPlayer;
                // Audio and web items have no picture to sample.
                if (vlc == null || IsAudioMode || IsWebMediaActive) return null;
                var snapshot = Path.Combine(Path.GetTempPath(), "PrisarixPlayer-color-sample.png");
                // The previous snapshot is removed so a failed snapshot cannot leave an old frame
                // to be read; File.Delete does nothing when the file is absent.
                File.Delete(snapshot);
                // The snapshot runs off the UI thread; a width and height of 0 ask libVLC for the
                // video's own size.
                if (!await Task.Run(() => vlc.TakeSnapshot(0, snapshot, 0, 0)) || !File.Exists(snapshot)) return null;
                // The frame is taken as drawn Uniform across the whole media area, so the pointer
                // in MediaArea coordinates maps straight onto the snapshot.
                return await SamplePictureAsync(snapshot, point, MediaArea.ActualWidth, MediaArea.ActualHeight, Stretch.Uniform);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("PlayerPage: colour sample failed", ex);
                return null;
            }
        }

        /// <summary>Reads the pixel of the picture file under <paramref name="at"/>, the picture being drawn centred in width x height with <paramref name="stretch"/>.</summary>
        private static async Task<Windows.UI.Color?> SamplePictureAsync(string path, Point at, double width, double height, Stretch stretch)
        {
            using var stream = await FileRandomAccessStream.OpenAsync(path, FileAccessMode.Read);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Oriented sizes account for EXIF rotation, matching the pixel data requested below
            // with RespectExifOrientation.
            uint pixelWidth = decoder.OrientedPixelWidth, pixelHeight = decoder.OrientedPixelHeight;
            if (pixelWidth == 0 || pixelHeight == 0 || width <= 0 || height <= 0) return null;

            // These are display units per source pixel on each axis. Uniform takes the smaller and
            // UniformToFill the larger, and other modes keep both axes. For example, a 1000x500
            // image in a 500x500 area with Uniform gives 0.5, a 500x250 picture centred with 125
            // above and below.
            double sx = width / pixelWidth, sy = height / pixelHeight;
            if (stretch == Stretch.Uniform) sx = sy = Math.Min(sx, sy);
            else if (stretch == Stretch.UniformToFill) sx = sy = Math.Max(sx, sy);
            // The centring offset is removed before dividing by the scale. In the example above, a
            // click at (250, 250) gives x = 250/0.5 = 500 and y = (250-125)/0.5 = 250.
            double x = (at.X - (width - pixelWidth * sx) / 2) / sx;
            double y = (at.Y - (height - pixelHeight * sy) / 2) / sy;
            // Points in the letterbox bars, or outside the picture, give null.
            if (x < 0 || y < 0 || x >= pixelWidth || y >= pixelHeight) return null;

            // Bgra8 stores each pixel as blue, green, red and alpha bytes. The empty transform
            // keeps the full size, so rows are pixelWidth pixels long.
            var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, new BitmapTransform(),
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            var pixels = data.DetachPixelData();
            // This is a row-major offset at 4 bytes per pixel. For example, x 500 and y 250 in a
            // 1000-wide image give (250*1000+500)*4 = 1,002,000.
            int i = ((int)y * (int)pixelWidth + (int)x) * 4;
            return Windows.UI.Color.FromArgb(pixels[i + 3], pixels[i + 2], pixels[i + 1], pixels[i]);
        }

        /// <summary>Shows a sampled colour with its hex value, which the primary button copies.</summary>
        public async Task ShowColorPickerDialogAsync(Windows.UI.Color color)
        {
            // Alpha is left out of both the hex and the RGB text.
            string hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            var panel = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            panel.Children.Add(new Border
            {
                Width = 120,
                Height = 120,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)),
                Background = new SolidColorBrush(color),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock { Text = hex, FontSize = 24, FontWeight = FontWeights.SemiBold, IsTextSelectionEnabled = true, HorizontalAlignment = HorizontalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = $"RGB {color.R}, {color.G}, {color.B}", Opacity = 0.8, IsTextSelectionEnabled = true, HorizontalAlignment = HorizontalAlignment.Center });

            var dialog = new ContentDialog
            {
                Title = "ColorPickerTitle".GetLocalized("Color picker"),
                Content = panel,
                PrimaryButtonText = "ColorPickerCopyHex".GetLocalized("Copy"),
                CloseButtonText = "CloseButton".GetLocalized("Close"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };
            DialogHelper.Apply(dialog);
            try
            {
                // Only the primary button copies; closing or dismissing the dialog leaves the
                // clipboard untouched.
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
                var package = new DataPackage();
                package.SetText(hex);
                Clipboard.SetContent(package);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("PlayerPage: colour dialog failed", ex);
            }
        }
    }
}
