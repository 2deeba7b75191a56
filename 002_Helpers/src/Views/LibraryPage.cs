/*
 * Builds the library page in code around a FluentGridView. Item source, grouping flag and loading
 * state are copied from LibraryViewModel whenever its PropertyChanged fires. In the other
 * direction, sort changes, typed search text, the type filter box and the group toggle call into
 * the view model, and a click opens the item with the view model's current list. In grouped mode,
 * realising a group's last shown item asks that group for more, and right-tapping a folder group's
 * header opens a folder menu.
 */
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using VallaTix.Controls;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.ViewModels;

namespace VallaTix.Views;

/// <summary>
/// The library: the media of <see cref="LibraryViewModel"/> in a <see cref="FluentGridView"/>, one
/// <see cref="DataTemplates.VideoTemplate"/> card each. The grid's sort menu, search box, a group-by-folder
/// toggle and a type filter drive the view model; a click opens the item as a Home rail does.
/// Built in code (no XAML).
/// </summary>
// Reached only from code (Frame.Navigate, XamlReader templates): the attribute gives it XAML type info.
[Microsoft.UI.Xaml.Data.Bindable]
public sealed partial class LibraryPage : Page
{
    /// <summary>
    /// Parsed by XamlReader.Load when the grid is built; {Binding} hands each item itself to the
    /// card's MyVideo.
    /// </summary>
    private const string ItemTemplateXaml =
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:templates=\"using:VallaTix.DataTemplates\">" +
        "<templates:VideoTemplate MyVideo=\"{Binding}\" />" +
        "</DataTemplate>";

    private const string GroupHeaderTemplateXaml =
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
        "<TextBlock Text=\"{Binding Header}\" FontWeight=\"SemiBold\" TextTrimming=\"CharacterEllipsis\" />" +
        "</DataTemplate>";

    private FluentGridView LibraryGrid;
    private ToggleButton GroupToggle;
    private ComboBox TypeFilterBox;

    public LibraryViewModel ViewModel { get; } = new();

    public LibraryPage()
    {
        InitializeComponent();
        // Kept across navigations: the view model stays subscribed to the shared library cache.
        NavigationCacheMode = NavigationCacheMode.Required;
        Loaded += (s, e) => ViewModel.LoadedCommand.Execute(null);
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Runs the handler once for each mirrored property so the grid starts in step before any
        // change event fires; it writes to LibraryGrid and GroupToggle, so InitializeComponent
        // must run first.
        foreach (var name in new[] { nameof(LibraryViewModel.SourcePrivate), nameof(LibraryViewModel.IsGrouped), nameof(LibraryViewModel.LibraryLoading) })
            ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Creates the controls that the constructor then syncs. In the filter box, Max(0, …) maps a
    /// cleared selection (index -1) to the first filter. Only search text typed by the user reaches
    /// ApplySearch. The header handler is removed before it is added because a header container can
    /// be handed back for reuse, so each container keeps one subscription.
    /// </summary>
    private void InitializeComponent()
    {
        GroupToggle = new ToggleButton { Content = new FontIcon { Glyph = "\uE8B7", FontSize = 14 }, VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(GroupToggle, "Library_GroupByFolder".GetLocalized("Group by folder"));
        GroupToggle.Click += (s, e) => ViewModel.IsGrouped = GroupToggle.IsChecked == true;

        // In the order of LibraryTypeFilter.
        TypeFilterBox = new ComboBox { VerticalAlignment = VerticalAlignment.Center, SelectedIndex = 0 };
        foreach (var (key, fallback) in new[] { ("Library_FilterAll", "All"), ("MediaTypeVideos", "Videos"), ("MediaTypeImages", "Images"), ("MediaTypeAudio", "Music") })
            TypeFilterBox.Items.Add(key.GetLocalized(fallback));
        TypeFilterBox.SelectedIndex = (int)ViewModel.TypeFilter;
        TypeFilterBox.SelectionChanged += (s, e) => ViewModel.TypeFilter = (LibraryTypeFilter)System.Math.Max(0, TypeFilterBox.SelectedIndex);

        LibraryGrid = new FluentGridView
        {
            MyTitle = ViewModel.Title,
            ShowSortControls = true,
            ShowViewToggle = true,
            ShowRestoreViewButton = true,
            ShowThumbnailSizeControl = true,
            MyItemTemplate = (DataTemplate)XamlReader.Load(ItemTemplateXaml),
            GroupedItemTemplate = (DataTemplate)XamlReader.Load(GroupHeaderTemplateXaml),
            GroupedItemsSource = ViewModel.Groups,
            MyCustomViewControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { TypeFilterBox, GroupToggle } },
        };
        LibraryGrid.SortChanged += (s, e) => ViewModel.ApplySort(e.Mode, e.Direction);
        LibraryGrid.SearchBox.TextChanged += (s, e) =>
        {
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput) ViewModel.ApplySearch(s.Text);
        };
        LibraryGrid.MyGridView.IsItemClickEnabled = true;
        LibraryGrid.MyGridView.ItemClick += (s, e) =>
            _ = TrainView.OpenVideoAsync(e.ClickedItem, () => ViewModel.SourcePrivate.OfType<Video>(), ViewModel.Title);
        LibraryGrid.MyGridView.ContainerContentChanging += (s, e) =>
        {
            // A group holds its first items (VideoGroup.InitialChunk); reaching its last one loads more.
            if (!ViewModel.IsGrouped) return;
            var group = ViewModel.Groups.FirstOrDefault(g => g.HasMore && g.Videos.Count > 0 && ReferenceEquals(g.Videos[^1], e.Item));
            group?.LoadMore();
        };
        // A folder group's header opens the folder menu (open, exclude, select, VR).
        LibraryGrid.MyGridView.ChoosingGroupHeaderContainer += (s, e) =>
        {
            e.GroupHeaderContainer ??= new GridViewHeaderItem();
            e.GroupHeaderContainer.Tag = e.Group;
            e.GroupHeaderContainer.RightTapped -= GroupHeader_RightTapped;
            e.GroupHeaderContainer.RightTapped += GroupHeader_RightTapped;
        };
        Content = LibraryGrid;
    }

    private void GroupHeader_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Only a group whose header names an existing directory gets the menu; any other group
        // leaves the event unhandled.
        if (sender is not FrameworkElement header || header.Tag is not VideoGroup group || !System.IO.Directory.Exists(group.Header)) return;
        MediaContextMenu.BuildFolderMenu(group.Header, group, XamlRoot).ShowAt(header, e.GetPosition(header));
        e.Handled = true;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Paints the cached list before Loaded runs LoadedAsync.
        ViewModel.SeedFromCache();
    }

    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(LibraryViewModel.SourcePrivate):
                LibraryGrid.MyItemsSource = ViewModel.SourcePrivate;
                LibraryGrid.ItemsCount = ViewModel.SourcePrivate.Count;
                break;
            // Re-reads the count from SourcePrivate, so a change that raises only ShowNoItems
            // still updates ItemsCount.
            case nameof(LibraryViewModel.ShowNoItems):
                LibraryGrid.ItemsCount = ViewModel.SourcePrivate.Count;
                break;
            case nameof(LibraryViewModel.IsGrouped):
                LibraryGrid.IsGrouped = ViewModel.IsGrouped;
                GroupToggle.IsChecked = ViewModel.IsGrouped;
                break;
            case nameof(LibraryViewModel.LibraryLoading):
                LibraryGrid.IsLoading = ViewModel.LibraryLoading;
                break;
        }
    }
}
