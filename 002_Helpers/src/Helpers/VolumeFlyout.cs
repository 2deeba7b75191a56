/*
 * Builds a volume control around an existing player button from caller-supplied delegates, so one
 * class serves any player without holding its state. The constructor builds the flyout's mute
 * button, slider and percent label and hooks the button's click, wheel and right click. Every
 * change goes through SetVolume or ToggleMute, which write through the delegates and then call
 * Update to read the player back, so the display shows what the player reports rather than what
 * was asked. Update moves the slider itself, and the _updating flag keeps that from being taken as
 * a user change.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using VallaTix.Views;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The volume control of a player's volume button: a click opens a flyout with a mute
    /// button and a slider, the wheel over the button steps the volume, and a right click
    /// (or the flyout's "more" button) opens the full <see cref="VolumeDialog"/>.
    /// </summary>
    public sealed class VolumeFlyout
    {
        private const int WheelStep = 5;
        /// <summary>
        /// Upper bound of every volume here; a smaller caller maximum can only lower it.
        /// </summary>
        private const int FullMax = 125;

        private readonly Button _button;
        private readonly Func<int> _get;
        private readonly Action<int> _set;
        /// <summary>
        /// Optional: when null, mute reads as false and the mute button can only act through
        /// _onMuteClick.
        /// </summary>
        private readonly Func<bool>? _isMuted;
        private readonly Action<bool>? _setMuted;
        private readonly Func<int>? _defaultMax;
        private readonly Func<VolumeDialogContext>? _context;
        private readonly Action? _onMuteClick;

        private readonly Flyout _flyout;
        private readonly Slider _slider;
        private readonly TextBlock _percent;
        private readonly FontIcon _muteIcon;
        private readonly Button _muteButton;
        /// <summary>
        /// Set while Update moves the slider, so the ValueChanged it raises is not written back to
        /// the player.
        /// </summary>
        private bool _updating;

        private VolumeFlyout(Button button, Func<int> get, Action<int> set, Func<bool>? isMuted, Action<bool>? setMuted,
            Func<int>? defaultMax, Func<VolumeDialogContext>? context, Action? onMuteClick)
        {
            _button = button;
            _get = get;
            _set = set;
            _isMuted = isMuted;
            _setMuted = setMuted;
            _defaultMax = defaultMax;
            _context = context;
            _onMuteClick = onMuteClick;

            _muteIcon = new FontIcon { FontSize = 16, Glyph = "\uE767" };
            _muteButton = new Button { Content = _muteIcon, Padding = new Thickness(8, 6, 8, 6) };
            ToolTipService.SetToolTip(_muteButton, "MuteUnMute".GetLocalized("Mute / unmute"));
            _muteButton.Click += (_, _) => ToggleMute();

            _slider = new Slider
            {
                Minimum = 0,
                Maximum = FullMax,
                StepFrequency = 1,
                Width = 180,
                VerticalAlignment = VerticalAlignment.Center
            };
            _slider.ValueChanged += Slider_ValueChanged;

            _percent = new TextBlock { MinWidth = 44, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(_muteButton);
            row.Children.Add(_slider);
            row.Children.Add(_percent);

            var more = new HyperlinkButton
            {
                Content = "VolumeMoreOptions".GetLocalized("More volume options"),
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(4, 2, 4, 2)
            };
            more.Click += (_, _) => OpenDialog();

            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(row);
            panel.Children.Add(more);

            _flyout = new Flyout { Content = panel, Placement = FlyoutPlacementMode.Top };
            // Reads the player again on each opening, since its volume may have changed elsewhere
            // since the last Update.
            _flyout.Opening += (_, _) => Update();

            _button.Flyout = _flyout;
            _button.PointerWheelChanged += Button_PointerWheelChanged;
            _button.RightTapped += Button_RightTapped;
        }

        /// <summary>
        /// Wires the volume control to <paramref name="button"/>. <paramref name="get"/> and
        /// <paramref name="set"/> read and write the player's volume (slider percent, 0–125);
        /// <paramref name="defaultMax"/> gives the slider's top (100 for web items);
        /// <paramref name="context"/> builds what the full volume dialog edits;
        /// <paramref name="onMuteClick"/> replaces the plain toggle through <paramref name="setMuted"/>.
        /// </summary>
        public static VolumeFlyout? Attach(Button button, Func<int> get, Action<int> set,
            Func<bool>? isMuted = null, Action<bool>? setMuted = null, Func<int>? defaultMax = null,
            Func<VolumeDialogContext>? context = null, Action? onMuteClick = null)
        {
            // Null means nothing was wired; without get and set there is nothing to show or
            // change.
            if (button is null || get is null || set is null) return null;
            var flyout = new VolumeFlyout(button, get, set, isMuted, setMuted, defaultMax, context, onMuteClick);
            // Fills the slider and icon at once, before the flyout is first opened.
            flyout.Update();
            return flyout;
        }

        /// <summary>Shows the player's current volume, slider range and mute state again.</summary>
        public void Update()
        {
            _updating = true;
            try
            {
                // A missing or failing maximum gives 125; the clamp keeps the slider range at
                // least 0–1.
                int max = Math.Clamp(SafeGet(_defaultMax, FullMax), 1, FullMax);
                // A volume above the maximum is shown at the top: with a maximum of 100 and a read
                // of 120, the slider and label show 100.
                int volume = Math.Clamp(SafeGet(_get, 0), 0, max);
                bool muted = IsMuted;

                _slider.Maximum = max;
                _slider.Value = volume;
                _percent.Text = volume + "%";
                // The icon shows mute for a muted player or a volume of 0, else one of three icons
                // split at 33 and 66.
                _muteIcon.Glyph = muted || volume == 0
                    ? "\uE74F"
                    : volume < 33 ? "\uE992" : volume < 66 ? "\uE993" : "\uE767";
            }
            catch
            {
            }
            finally
            {
                // In finally so an exception cannot leave the slider ignoring the user.
                _updating = false;
            }
        }

        private bool IsMuted
        {
            get
            {
                try { return _isMuted?.Invoke() ?? false; }
                catch { return false; }
            }
        }

        private static int SafeGet(Func<int>? read, int fallback)
        {
            // A null delegate or one that throws gives the fallback.
            try { return read?.Invoke() ?? fallback; }
            catch { return fallback; }
        }

        private void Slider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_updating) return;
            // The slider's double is rounded to the whole percent the player takes.
            SetVolume((int)Math.Round(e.NewValue));
        }

        private void SetVolume(int volume)
        {
            // Clamped again here because the wheel path can step past either end: 98 plus 5 under
            // a maximum of 100 becomes 100, and 3 minus 5 becomes 0.
            int max = Math.Clamp(SafeGet(_defaultMax, FullMax), 1, FullMax);
            volume = Math.Clamp(volume, 0, max);
            try
            {
                // Moving the volume up while muted unmutes, as the volume dialog does.
                if (volume > 0 && IsMuted) _setMuted?.Invoke(false);
                _set(volume);
            }
            catch
            {
            }
            // Reads back what the player kept, which may differ from the value just set.
            Update();
        }

        private void ToggleMute()
        {
            try
            {
                // A caller's own mute action takes the place of the plain toggle.
                if (_onMuteClick is not null) _onMuteClick();
                else _setMuted?.Invoke(!IsMuted);
            }
            catch
            {
            }
            Update();
        }

        private void Button_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
        {
            // Only the sign of the wheel delta counts, so each notch moves the volume by
            // WheelStep.
            int delta = e.GetCurrentPoint(_button).Properties.MouseWheelDelta;
            if (delta == 0) return;
            // Marked handled so the wheel does not also scroll the surrounding view.
            e.Handled = true;
            // A failed read starts the step from 0.
            SetVolume(SafeGet(_get, 0) + (delta > 0 ? WheelStep : -WheelStep));
        }

        private void Button_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            e.Handled = true;
            OpenDialog();
        }

        private void OpenDialog()
        {
            // The flyout is closed first so it does not stay open behind the dialog.
            try { _flyout.Hide(); } catch { }
            VolumeDialogContext? ctx = null;
            try { ctx = _context?.Invoke(); } catch { }
            // When no context is given or building it fails, the dialog gets the mute delegates
            // alone; OnChanged refreshes this flyout after its changes.
            VolumeDialog.Show(ctx ?? new VolumeDialogContext
            {
                IsMuted = _isMuted,
                SetMuted = _setMuted,
                ToggleMute = _onMuteClick,
                OnChanged = Update
            });
        }
    }
}
