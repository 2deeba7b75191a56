/*
 * A user control that shows one excluded video, asks it to load its thumbnail, and lets the user
 * lift the exclusion. Thumbnail loading is queued on the control's dispatcher when the video
 * changes and again when the control loads. The button and the right-click menu both pass the
 * video's path, as a file, to MediaContextMenu.UnExcludePathAsync.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using VallaTix.Models;
using Windows.Storage.Streams;


using VallaTix.Helpers;
using Microsoft.UI.Xaml.Media;

namespace VallaTix.DataTemplates;

public sealed partial class ExcludedFileTemplate : UserControl
{
    public static readonly DependencyProperty MyVideoProperty =
        DependencyProperty.Register(nameof(MyVideo), typeof(Video), typeof(ExcludedFileTemplate),
            new PropertyMetadata(null, OnMyVideoChanged));

    public ExcludedFileTemplate() => InitializeComponent();

    public Video? MyVideo
    {
        get => (Video?)GetValue(MyVideoProperty);
        set => SetValue(MyVideoProperty, value);
    }

    static void OnMyVideoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Stops when the new value is null, so clearing MyVideo queues nothing.
        if (d is not ExcludedFileTemplate template || template.MyVideo is not Video video) return;
        template.DispatcherQueue.TryEnqueue(() => video.EnsureThumbnailAsync());
    }

    void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Both this handler and OnMyVideoChanged can queue a thumbnail request for the same video.
        if (MyVideo is Video video)
            DispatcherQueue.TryEnqueue(() => video.EnsureThumbnailAsync());
    }

    void UnExcludeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(MyVideo?.Path))
            MediaContextMenu.UnExcludePathAsync(MyVideo.Path, isDirectory: false);
    }

    void UserControl_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(MyVideo?.Path)) return;

        // Uses Segoe Fluent Icons unless the app resources hold a FontFamily under
        // SymbolThemeFontFamily.
        FontFamily iconFontFamily = new("Segoe Fluent Icons");
        if (Application.Current?.Resources.TryGetValue("SymbolThemeFontFamily", out var resourceFontFamily) == true && resourceFontFamily is FontFamily fontFamily)
            iconFontFamily = fontFamily;

        var unexcludeItem = new MenuFlyoutItem
        {
            Text = "UnExclude".GetLocalized(),
            Icon = new FontIcon { Glyph = "\uE711", FontFamily = iconFontFamily }
        };
        unexcludeItem.Click += (s, args) => MediaContextMenu.UnExcludePathAsync(MyVideo.Path, isDirectory: false);

        var flyout = new MenuFlyout { Items = { unexcludeItem } };
        // Opens the menu at the tap point relative to this control; marking the event handled
        // stops it from bubbling further.
        flyout.ShowAt(this, e.GetPosition(this));
        e.Handled = true;
    }
}
