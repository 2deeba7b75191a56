/*
 * Shows one reusable toast popup over the main window's content. Show first moves itself onto the
 * UI thread through WindowHelper's dispatcher queue. EnsurePopup then builds or reuses a popup
 * with hit testing off, whose full-size grid holds the pill near the bottom edge. A
 * DispatcherTimer keeps the pill up for VisibleTime, then a storyboard fades its opacity to zero
 * over FadeTime and closes the popup when the fade completes. The UI objects are static and are
 * rebuilt only when the window's XamlRoot is a different object, and XamlRoot.Changed keeps the
 * host grid the size of the root.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using VallaTix.Helpers;

namespace VallaTix.Services;

/// <summary>
/// A short in-app notification over the main window: a dark pill near the bottom edge that
/// fades out after a few seconds. A new message replaces the one on screen.
/// </summary>
public static class ToastService
{
    /// <summary>
    /// A toast stays about 2500 + 350 = 2850 ms in all: the timer fires after VisibleTime, then the
    /// fade runs for FadeTime before the popup closes.
    /// </summary>
    private static readonly TimeSpan VisibleTime = TimeSpan.FromMilliseconds(2500);
    private static readonly TimeSpan FadeTime = TimeSpan.FromMilliseconds(350);

    /// <summary>
    /// All of these are built together by EnsurePopup and touched only on the UI thread; Show uses
    /// them with ! because EnsurePopup has set every one of them by then.
    /// </summary>
    private static Popup? _popup;
    private static Grid? _host;
    private static Border? _toast;
    private static TextBlock? _text;
    private static DispatcherTimer? _hideTimer;
    private static Storyboard? _fade;
    /// <summary>
    /// The root the current popup was built for, compared by reference to decide whether the popup
    /// must be rebuilt.
    /// </summary>
    private static XamlRoot? _xamlRoot;

    /// <summary>Shows <paramref name="message"/>; safe to call from any thread.</summary>
    public static void Show(string message)
    {
        // Blank messages are dropped, and so is every message sent before SetMainWindow has
        // recorded a dispatcher queue.
        if (string.IsNullOrWhiteSpace(message)) return;
        var queue = WindowHelper.DispatcherQueue;
        if (queue == null) return;
        if (!queue.HasThreadAccess)
        {
            // Runs Show again on the UI thread; the lambda captures the message.
            queue.TryEnqueue(() => Show(message));
            return;
        }

        try
        {
            var root = (WindowHelper.MainWindow?.Content as FrameworkElement)?.XamlRoot;
            // When the window has no content, or content that is not a FrameworkElement, there is
            // nowhere to show the toast and the message is dropped.
            if (root == null) return;
            EnsurePopup(root);

            _text!.Text = message;
            // Restarting the timer gives a replacing message the full VisibleTime again.
            _hideTimer!.Stop();
            // Stopping the fade also drops its held end value, so the pill is opaque again.
            _fade!.Stop();
            _toast!.Opacity = 1;
            _popup!.IsOpen = true;
            _hideTimer.Start();
        }
        catch
        {
        }
    }

    private static void EnsurePopup(XamlRoot root)
    {
        if (_popup != null && ReferenceEquals(_xamlRoot, root))
        {
            SizeToRoot();
            return;
        }

        // The window's content was replaced: drop the toast built for the old root.
        _hideTimer?.Stop();
        _fade?.Stop();
        if (_xamlRoot != null) _xamlRoot.Changed -= OnXamlRootChanged;
        if (_popup != null) _popup.IsOpen = false;

        _text = new TextBlock
        {
            Foreground = new SolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new FontIcon { Glyph = "\uE946", FontSize = 16, Foreground = new SolidColorBrush(Colors.White) });
        panel.Children.Add(_text);

        _toast = new Border
        {
            Child = panel,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0x00, 0x00, 0x00)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 16, 96),
        };
        // The host grid is sized to the root by SizeToRoot, so the pill's bottom alignment and
        // 96-pixel bottom margin are measured from the window's bottom edge.
        _host = new Grid { IsHitTestVisible = false };
        _host.Children.Add(_toast);

        _popup = new Popup { Child = _host, XamlRoot = root, IsHitTestVisible = false };
        _xamlRoot = root;
        _xamlRoot.Changed += OnXamlRootChanged;
        SizeToRoot();

        var fadeOut = new DoubleAnimation { To = 0, Duration = new Duration(FadeTime) };
        Storyboard.SetTarget(fadeOut, _toast);
        Storyboard.SetTargetProperty(fadeOut, "Opacity");
        _fade = new Storyboard();
        _fade.Children.Add(fadeOut);
        // The popup closes only once the fade has run to its end, not when the timer ticks.
        _fade.Completed += (s, e) =>
        {
            if (_popup != null) _popup.IsOpen = false;
        };

        _hideTimer = new DispatcherTimer { Interval = VisibleTime };
        _hideTimer.Tick += (s, e) =>
        {
            // The timer is stopped on its first tick, so each Show leads to a single fade.
            _hideTimer.Stop();
            _fade.Begin();
        };
    }

    private static void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => SizeToRoot();

    /// <summary>
    /// Runs on every root change, such as a window resize, so the host stays as large as the root.
    /// </summary>
    private static void SizeToRoot()
    {
        if (_host == null || _xamlRoot == null) return;
        _host.Width = _xamlRoot.Size.Width;
        _host.Height = _xamlRoot.Size.Height;
    }
}
