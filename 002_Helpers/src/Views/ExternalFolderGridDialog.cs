/*
 * Shows a caller-supplied set of media items in a modal grid with search, sort, check-box
 * multi-select, Shift range selection and batch or per-item context menus. A click without Shift
 * closes the dialog and passes the item to a callback. ShowAsync is the entry point: it hides any
 * open instance, builds a new one and fills it through InitializeVideos. ApplyFilterAndSort then
 * projects the master list _allVideos into _filteredVideos, which the grid displays. Selection
 * counts come from the master list, while select-all, range selection and ordering act on the
 * filtered list. Loaded attaches static, key and resize handlers, and Unloaded detaches them along
 * with each held item's PropertyChanged handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using VallaTix.Database;
using VallaTix.Models;
using VallaTix.Helpers;

namespace VallaTix.Views
{
    /// <summary>
    /// General-purpose modal picker: shows all media in (optionally) a directory
    /// (or a temporary list) in a grid with search, sort and multi-select.
    /// Used for external folders and temporary lists. Click an item to play it.
    /// </summary>
    public sealed partial class ExternalFolderGridDialog : ContentDialog
    {
        /// <summary>
        /// Points at the loaded instance so the public On... methods can be reached from outside.
        /// Unloaded clears it only if it still refers to this instance, so an older dialog
        /// unloading late cannot clear a newer one.
        /// </summary>
        public static ExternalFolderGridDialog? Current { get; private set; }

        /// <summary>
        /// Master list of every item given to the dialog, whatever the current search hides;
        /// selection counts and path lookups for delete, rename and duplicate checks use it.
        /// </summary>
        private readonly List<Video> _allVideos = new();
        /// <summary>
        /// Bound view that ApplyFilterAndSort rebuilds wholesale; deletions remove from it
        /// directly, which keeps the current order without a re-sort.
        /// </summary>
        private readonly ObservableCollection<Video> _filteredVideos = new();

        /// <summary>
        /// Invoked with the clicked item after the dialog hides; when null, a plain click only
        /// closes the dialog.
        /// </summary>
        private Action<Video>? _onItemSelected;
        private string? _folderPath;
        /// <summary>
        /// Set by InitializeVideos to the item whose path matches activeVideoPath;
        /// ScrollToActiveItem brings it into view once the dialog loads.
        /// </summary>
        private Video? _activeVideo;

        private string _currentSearch = string.Empty;
        private DialogSortMode _currentSort = DialogSortMode.NameAsc;
        /// <summary>
        /// Anchor for Shift range selection, set by both check-box clicks and Shift item clicks; a
        /// range is applied only while the anchor is still in the filtered list.
        /// </summary>
        private Video? _lastClickedVideo;

        private enum DialogSortMode { NameAsc, NameDesc, DateDesc, DateAsc, Type }

        public ExternalFolderGridDialog()
        {
            InitializeComponent();
            ApplyAcrylicStyles();
            // Binding the ObservableCollection once means the Clear and Add calls in
            // ApplyFilterAndSort update the grid without rebinding.
            ItemsGrid.ItemsSource = _filteredVideos;

            // Subscriptions live in Loaded rather than here so each one has a matching removal in
            // Unloaded.
            Loaded += ExternalFolderGridDialog_Loaded;
            Unloaded += ExternalFolderGridDialog_Unloaded;
        }

        private void ApplyAcrylicStyles()
        {
            DialogHelper.Apply(this, isLarge: true);

            // The theme brush is used when present and is a Brush; otherwise a fixed translucent
            // colour is used.
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("FlyoutPresenterBackground", out var bgRes) && bgRes is Brush bg)
                this.Background = bg;
            else
                this.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xEB, 0x0E, 0x14, 0x24));

            this.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x78, 0x64, 0x88, 0xBF));
            this.BorderThickness = new Thickness(1);
            this.CornerRadius = new CornerRadius(14);
        }

        private void ExternalFolderGridDialog_Loaded(object sender, RoutedEventArgs e)
        {
            Current = this;
            ApplyLocalization();
            UpdateHeaderInfo();
            UpdateSelectionSummary();
            UpdateDialogSize();
            ScrollToActiveItem();

            // Each subscription is removed before it is added, so a repeated Loaded event cannot
            // register the handler twice and run it twice per event.
            MediaContextMenu.MediaDeleted -= OnMediaDeletedHandler;
            MediaContextMenu.MediaDeleted += OnMediaDeletedHandler;

            MediaContextMenu.ExclusionsChanged -= OnExclusionsChangedHandler;
            MediaContextMenu.ExclusionsChanged += OnExclusionsChangedHandler;

            // Passing true for handledEventsToo lets PageUp and PageDown reach the handler even
            // after a child control has already marked the key handled.
            this.AddHandler(PreviewKeyDownEvent, new KeyEventHandler(ExternalFolderGridDialog_PreviewKeyDown), true);

            // When XamlRoot is not yet set, no resize tracking is attached and the size from
            // UpdateDialogSize stays fixed.
            if (this.XamlRoot != null)
            {
                this.XamlRoot.Changed -= XamlRoot_Changed;
                this.XamlRoot.Changed += XamlRoot_Changed;
            }

            CoverArtResolver.CoverChanged -= OnCoverArtChangedHandler;
            CoverArtResolver.CoverChanged += OnCoverArtChangedHandler;
        }

        /// <summary>
        /// The notification is queued onto the dialog's dispatcher before any item is touched. Only
        /// the first item in the filtered list with a case-insensitively equal path is refreshed,
        /// so items hidden by the current search are not refreshed.
        /// </summary>
        private void OnCoverArtChangedHandler(string path)
        {
            _ = DispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    foreach (var video in _filteredVideos)
                    {
                        if (string.Equals(video.Path, path, StringComparison.OrdinalIgnoreCase))
                        {
                            _ = video.RefreshCoverAsync();
                            break;
                        }
                    }
                }
                catch (Exception ex) { Services.StartupDiagnostics.Log("ExternalFolderGridDialog cover refresh failed", ex); }
            });
        }

        private void ApplyLocalization()
        {
            // Each string is looked up by key with English default text passed alongside; the null
            // checks guard the named elements before they are written.
            this.CloseButtonText = "CloseButton".GetLocalized("Close");
            if (SelectAllButtonText != null) SelectAllButtonText.Text = "SelectAll".GetLocalized("Select all");
            if (BatchActionsButtonText != null) BatchActionsButtonText.Text = "BatchActionsDots".GetLocalized("Batch actions...");
            if (SearchBox != null) SearchBox.PlaceholderText = "SearchFilePlaceholder".GetLocalized("Search file...");
            if (SortButtonText != null) SortButtonText.Text = "SortButtonLabel".GetLocalized("Sort");
            if (SortByNameAscItem != null) SortByNameAscItem.Text = "SortByNameAsc".GetLocalized("Name (A - Z)");
            if (SortByNameDescItem != null) SortByNameDescItem.Text = "SortByNameDesc".GetLocalized("Name (Z - A)");
            if (SortByDateDescItem != null) SortByDateDescItem.Text = "SortByDateDesc".GetLocalized("Newest first");
            if (SortByDateAscItem != null) SortByDateAscItem.Text = "SortByDateAsc".GetLocalized("Oldest first");
            if (SortByTypeItem != null) SortByTypeItem.Text = "SortByType".GetLocalized("Media type");
            if (FooterHintTextBlock != null) FooterHintTextBlock.Text = "ExternalFolderHint".GetLocalized("Click any item to play it in the viewer, or check boxes to apply batch actions.");
            // The badge is found by name in the visual tree rather than through a generated field,
            // so nothing is written when it is absent.
            if (this.FindDescendantByName("TemporaryListBadgeText") is TextBlock listBadgeText)
            {
                listBadgeText.Text = "TemporaryList".GetLocalized("Temporary list");
            }
        }

        /// <summary>
        /// Keeps the dialog proportional when the window is resized.
        /// </summary>
        private void XamlRoot_Changed(Microsoft.UI.Xaml.XamlRoot sender, Microsoft.UI.Xaml.XamlRootChangedEventArgs args)
        {
            UpdateDialogSize();
        }

        private void UpdateDialogSize()
        {
            if (this.XamlRoot != null)
            {
                double windowWidth = this.XamlRoot.Size.Width;
                double windowHeight = this.XamlRoot.Size.Height;

                // A zero size, as before the first layout, is skipped so the dialog is not given
                // the minimum clamp values by mistake.
                if (windowWidth > 0 && windowHeight > 0)
                {
                    // 78% of the window, clamped to 680–1250 wide and 460–820 high. A 1000-pixel
                    // width gives 780; 2000 gives 1560, capped to 1250; 600 gives 468, raised to
                    // 680. A 500-pixel height gives 390, raised to 460.
                    var dialogWidth = Math.Max(680.0, Math.Min(1250.0, windowWidth * 0.78));
                    var dialogHeight = Math.Max(460.0, Math.Min(820.0, windowHeight * 0.78));

                    // The content grid and the dialog itself both receive the size.
                    RootContentGrid.Width = dialogWidth;
                    RootContentGrid.Height = dialogHeight;
                    this.Width = dialogWidth;
                    this.Height = dialogHeight;
                }
            }
        }

        private void ExternalFolderGridDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Current == this)
                Current = null;

            MediaContextMenu.MediaDeleted -= OnMediaDeletedHandler;
            MediaContextMenu.ExclusionsChanged -= OnExclusionsChangedHandler;
            CoverArtResolver.CoverChanged -= OnCoverArtChangedHandler;

            // A new delegate for the same method on the same instance compares equal, so
            // RemoveHandler finds the one added in Loaded.
            this.RemoveHandler(PreviewKeyDownEvent, new KeyEventHandler(ExternalFolderGridDialog_PreviewKeyDown));
            if (this.XamlRoot != null)
            {
                this.XamlRoot.Changed -= XamlRoot_Changed;
            }
            // Items deleted earlier were already detached when they were removed, so only the
            // items still held need detaching here.
            foreach (var video in _allVideos)
            {
                video.PropertyChanged -= Video_PropertyChanged;
            }
        }

        private void OnMediaDeletedHandler(string path)
        {
            // The deletion is queued onto the dispatcher before the lists are changed.
            _ = DispatcherQueue?.TryEnqueue(() => OnExternalFileDeleted(path));
        }

        /// <summary>
        /// Reads the exclusion list from the database, then removes matching items on the UI
        /// thread. An item matches when its path equals an excluded path, or starts with the path
        /// of an excluded directory, both compared case-insensitively. An empty or null list
        /// changes nothing.
        /// </summary>
        private async void OnExclusionsChangedHandler()
        {
            try
            {
                var excludedPaths = await DbHelper.GetExcludedPaths();
                if (excludedPaths != null && excludedPaths.Count > 0)
                {
                    var excludedSet = new HashSet<string>(excludedPaths.Select(ep => ep.Path), StringComparer.OrdinalIgnoreCase);
                    _ = DispatcherQueue?.TryEnqueue(() =>
                    {
                        var toRemove = _allVideos.Where(v => 
                            excludedSet.Contains(v.Path) || 
                            excludedPaths.Any(ep => ep.IsDirectory && v.Path != null && v.Path.StartsWith(ep.Path, StringComparison.OrdinalIgnoreCase))
                        ).Select(v => v.Path).Where(p => p != null).ToList();
                        
                        if (toRemove.Count > 0)
                        {
                            // Removal goes through the same path as deletions, so handlers are
                            // detached and the summary refreshes.
                            OnExternalFilesDeleted(toRemove);
                        }
                    });
                }
            }
            catch { }
        }

        private void ExternalFolderGridDialog_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Keys typed into the search box keep their normal text behaviour.
            if (e.OriginalSource is TextBox) return;

            if (e.Key == Windows.System.VirtualKey.PageDown || e.Key == Windows.System.VirtualKey.PageUp)
            {
                // Takes the visible ScrollViewer with the largest scrollable height; if none can
                // scroll, it falls back to the first ScrollViewer inside ItemsGrid.
                var mainScrollViewer = this.FindDescendants<ScrollViewer>()
                    .Where(sv => sv.Visibility == Visibility.Visible && 
                                 sv.ActualHeight > 0 && 
                                 sv.ScrollableHeight > 0)
                    .OrderByDescending(sv => sv.ScrollableHeight)
                    .FirstOrDefault();

                if (mainScrollViewer == null)
                {
                    mainScrollViewer = FindScrollViewer(ItemsGrid);
                }

                if (mainScrollViewer != null)
                {
                    // Forcing layout first makes ViewportHeight and ScrollableHeight current
                    // before the distance is computed.
                    mainScrollViewer.UpdateLayout();
                    // A page is 85% of the viewport, or 300 when the viewport height is unknown.
                    // With a 600 viewport and offset 1000, PageDown targets 1510, which is then
                    // clamped to the range 0 to ScrollableHeight.
                    var pageDist = mainScrollViewer.ViewportHeight > 0 ? mainScrollViewer.ViewportHeight * 0.85 : 300;
                    var newOffset = e.Key == Windows.System.VirtualKey.PageDown
                        ? mainScrollViewer.VerticalOffset + pageDist
                        : mainScrollViewer.VerticalOffset - pageDist;
                    
                    newOffset = Math.Clamp(newOffset, 0, mainScrollViewer.ScrollableHeight);
                    mainScrollViewer.ChangeView(null, newOffset, null, false);
                    // The key is marked handled only when a scroll was issued, so it otherwise
                    // keeps routing.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer found, including the starting
        /// element itself.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject? dep)
        {
            if (dep == null) return null;
            if (dep is ScrollViewer sv) return sv;
            int count = VisualTreeHelper.GetChildrenCount(dep);
            for (int i = 0; i < count; i++)
            {
                var result = FindScrollViewer(VisualTreeHelper.GetChild(dep, i));
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Paths already held, compared case-insensitively, are ignored. A new item starts
        /// unselected, is not marked active, and is placed by the current search and sort.
        /// </summary>
        public void OnExternalFileAdded(Video video)
        {
            if (video == null || string.IsNullOrEmpty(video.Path)) return;

            if (_allVideos.Any(v => string.Equals(v.Path, video.Path, StringComparison.OrdinalIgnoreCase)))
                return;

            video.IsSelected = false;
            
            video.PropertyChanged -= Video_PropertyChanged;
            video.PropertyChanged += Video_PropertyChanged;

            _allVideos.Add(video);
            // The thumbnail load is started without waiting for it to finish.
            video.EnsureThumbnailAsync();

            ApplyFilterAndSort();
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Removes only the first item whose path matches case-insensitively; the remaining order
        /// is kept, so no re-sort is needed.
        /// </summary>
        public void OnExternalFileDeleted(string path)
        {
            if (string.IsNullOrEmpty(path)) return;

            var toRemove = _allVideos.FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
            if (toRemove != null)
            {
                toRemove.PropertyChanged -= Video_PropertyChanged;
                _allVideos.Remove(toRemove);
                _filteredVideos.Remove(toRemove);
                UpdateSelectionSummary();
            }
        }

        /// <summary>
        /// A null sequence is ignored; the set makes each lookup case-insensitive, and every held
        /// item with a listed path is detached and removed.
        /// </summary>
        public void OnExternalFilesDeleted(IEnumerable<string> paths)
        {
            if (paths == null) return;
            
            var pathSet = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            var toRemove = _allVideos.Where(v => pathSet.Contains(v.Path)).ToList();
            foreach (var video in toRemove)
            {
                video.PropertyChanged -= Video_PropertyChanged;
                _allVideos.Remove(video);
                _filteredVideos.Remove(video);
            }
            UpdateSelectionSummary();
        }

        /// <summary>
        /// After the path update the item is re-filtered and re-sorted, because search matches on
        /// Path and Title and the sort order can depend on them.
        /// </summary>
        public void OnExternalFileRenamed(string oldPath, string newPath)
        {
            if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath)) return;

            var video = _allVideos.FirstOrDefault(v => string.Equals(v.Path, oldPath, StringComparison.OrdinalIgnoreCase));
            if (video != null)
            {
                video.UpdatePath(newPath);
                ApplyFilterAndSort();
                UpdateSelectionSummary();
            }
        }

        /// <summary>
        /// Returns without showing anything when items is null or no XamlRoot is found. The main
        /// window's root is preferred over the one passed in, and any open instance is hidden first
        /// so only one dialog is shown. The task completes when the dialog closes.
        /// </summary>
        public static async Task ShowAsync(
            IEnumerable<Video> items,
            string folderPath,
            Microsoft.UI.Xaml.XamlRoot xamlRoot,
            Action<Video>? onItemSelected = null,
            string? activeVideoPath = null)
        {
            if (items == null) return;

            try
            {
                if (Current != null)
                {
                    Current.Hide();
                    Current = null;
                }

                var root = Helpers.WindowHelper.MainWindow?.Content?.XamlRoot ?? xamlRoot;
                if (root == null) return;

                // The object initializer can set private fields because it runs inside the class.
                var dialog = new ExternalFolderGridDialog
                {
                    XamlRoot = root,
                    _folderPath = folderPath,
                    _onItemSelected = onItemSelected
                };

                // Items are loaded before showing so that the Loaded handler already sees the
                // header data and _activeVideo.
                dialog.InitializeVideos(items, activeVideoPath);

                await dialog.ShowAsync();
            }
            catch { }
        }

        /// <summary>
        /// Null entries are skipped and every item is unselected. IsActiveItem is true only for an
        /// item whose path matches; if several match, the last one becomes _activeVideo. Each
        /// item's PropertyChanged handler is removed before it is added so it is never attached
        /// twice.
        /// </summary>
        public void InitializeVideos(IEnumerable<Video> items, string? activeVideoPath = null)
        {
            _allVideos.Clear();

            Video? active = null;
            foreach (var video in items)
            {
                if (video == null) continue;
                
                video.IsSelected = false;
                var isActive = !string.IsNullOrEmpty(activeVideoPath) &&
                               string.Equals(video.Path, activeVideoPath, StringComparison.OrdinalIgnoreCase);
                video.IsActiveItem = isActive;
                if (isActive) active = video;

                video.PropertyChanged -= Video_PropertyChanged;
                video.PropertyChanged += Video_PropertyChanged;

                _allVideos.Add(video);
                _ = video.EnsureThumbnailAsync();
            }

            _activeVideo = active;

            ApplyFilterAndSort();
            UpdateHeaderInfo();
            UpdateSelectionSummary();
        }

        private void ScrollToActiveItem()
        {
            if (_activeVideo == null) return;

            // Queuing and then yielding lets the grid realise its items before the scroll is
            // attempted.
            _ = DispatcherQueue?.TryEnqueue(async () =>
            {
                await Task.Yield();
                try
                {
                    ItemsGrid.UpdateLayout();
                    ItemsGrid.ScrollIntoView(_activeVideo, ScrollIntoViewAlignment.Default);
                }
                catch { }
            });
        }

        /// <summary>
        /// Every change to IsSelected, from any source, queues a refresh of the selection summary
        /// on the dispatcher.
        /// </summary>
        private void Video_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Video.IsSelected))
            {
                if (e.PropertyName == nameof(Video.IsSelected) || e.PropertyName == nameof(Video.IsActiveItem))
                {
                    _ = DispatcherQueue?.TryEnqueue(UpdateSelectionSummary);
                }
            }
        }

        /// <summary>
        /// The title is the localized label plus the folder's last path segment, so
        /// "C:\Videos\Trips" gives "... - Trips". A path ending in a separator has an empty file
        /// name, which leaves the label alone.
        /// </summary>
        private void UpdateHeaderInfo()
        {
            var title = "DirectoryItemsTitle".GetLocalized("Directory items");
            var folderName = !string.IsNullOrEmpty(_folderPath) ? System.IO.Path.GetFileName(_folderPath) : string.Empty;
            if (!string.IsNullOrEmpty(folderName))
            {
                title = $"{title} - {folderName}";
            }

            if (this.FindDescendantByName("HeaderTitleTextBlock") is TextBlock titleBlock)
            {
                titleBlock.Text = title;
            }

            if (this.FindDescendantByName("HeaderPathTextBlock") is TextBlock pathBlock)
            {
                pathBlock.Text = _folderPath ?? string.Empty;
                ToolTipService.SetToolTip(pathBlock, _folderPath ?? string.Empty);
            }

            if (this.FindDescendantByName("TemporaryListBadgeText") is TextBlock listBadgeText)
            {
                listBadgeText.Text = "TemporaryList".GetLocalized("Temporary list");
            }
        }

        private void ApplyFilterAndSort()
        {
            IEnumerable<Video> filtered = _allVideos;

            // A whitespace-only search shows everything; otherwise an item matches when its Title
            // or Path contains the text, ignoring case.
            if (!string.IsNullOrWhiteSpace(_currentSearch))
            {
                filtered = filtered.Where(v =>
                    (v.Title?.Contains(_currentSearch, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (v.Path?.Contains(_currentSearch, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            // Type order puts images first (0), then videos (1), then everything else (2), and
            // orders each group by Title with the default comparer.
            filtered = _currentSort switch
            {
                DialogSortMode.NameAsc => filtered.OrderBy(v => v.Title, StringComparer.CurrentCultureIgnoreCase),
                DialogSortMode.NameDesc => filtered.OrderByDescending(v => v.Title, StringComparer.CurrentCultureIgnoreCase),
                DialogSortMode.DateDesc => filtered.OrderByDescending(v => v.LastWriteUtc),
                DialogSortMode.DateAsc => filtered.OrderBy(v => v.LastWriteUtc),
                DialogSortMode.Type => filtered.OrderBy(v => v.IsImage ? 0 : (v.IsVideo ? 1 : 2)).ThenBy(v => v.Title),
                _ => filtered
            };

            // Clearing and re-adding makes the grid redraw in the new order; selection lives on
            // the items themselves, so it survives the rebuild.
            _filteredVideos.Clear();
            foreach (var v in filtered)
            {
                _filteredVideos.Add(v);
            }
        }

        private List<Video> GetSelectedVideos()
        {
            return _allVideos.Where(v => v.IsSelected).ToList();
        }

        /// <summary>
        /// Counts come from the full list, including items hidden by search, while the select-all
        /// label reflects only the visible ones. For example, with 3 of 10 selected and a search
        /// showing just two selected items, the text reads "3 of 10 selected" and the button shows
        /// "Deselect all".
        /// </summary>
        public void UpdateSelectionSummary()
        {
            var selectedCount = _allVideos.Count(v => v.IsSelected);
            var totalCount = _allVideos.Count;

            var countFormat = "SelectedCountFormat".GetLocalized("{0} of {1} selected");
            SelectionSummaryText.Text = string.Format(countFormat, selectedCount, totalCount);

            SelectionBadge.Background = selectedCount > 0
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(0x3C, 0xFF, 0x2D, 0x88))
                : new SolidColorBrush(Windows.UI.Color.FromArgb(0x28, 0x20, 0x29, 0x45));

            SelectionBadge.BorderBrush = selectedCount > 0
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(0xC8, 0xFF, 0x2D, 0x88))
                : new SolidColorBrush(Windows.UI.Color.FromArgb(0x50, 0x4A, 0x5B, 0x85));

            SelectionSummaryText.Foreground = selectedCount > 0
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF))
                : new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xA9, 0xB4, 0xD6));

            // Batch actions are enabled only while at least one item, visible or hidden, is
            // selected.
            BatchActionsButton.IsEnabled = selectedCount > 0;

            var allSelected = _filteredVideos.Count > 0 && _filteredVideos.All(v => v.IsSelected);
            SelectAllButtonText.Text = allSelected ? "DeselectAll".GetLocalized("Deselect all") : "SelectAll".GetLocalized("Select all");
        }

        /// <summary>
        /// If any visible item is unchecked, every visible item is checked; if all are already
        /// checked, all are unchecked. With 5 visible and 5 selected, checkAll is false. Hidden
        /// items are never changed.
        /// </summary>
        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            var totalCount = _filteredVideos.Count;
            var selectedCount = _filteredVideos.Count(v => v.IsSelected);
            var checkAll = selectedCount < totalCount;

            foreach (var v in _filteredVideos)
            {
                v.IsSelected = checkAll;
            }

            UpdateSelectionSummary();
        }

        /// <summary>
        /// Does nothing when nothing is selected; the batch flyout is anchored to the button that
        /// raised the click.
        /// </summary>
        private async void BatchActionsButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedVideos();
            if (selected.Count == 0) return;

            var flyout = await MediaContextMenu.BuildBatchMenuAsync(selected, null, this.XamlRoot);
            if (flyout != null && sender is FrameworkElement element)
            {
                flyout.ShowAt(element);
            }
        }

        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            // The text is trimmed, so surrounding spaces do not affect matching.
            _currentSearch = sender.Text?.Trim() ?? string.Empty;
            ApplyFilterAndSort();
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Each sort handler stores the mode, shows its label on the sort button and reorders the
        /// list; selection counts do not change, so the summary is not refreshed.
        /// </summary>
        private void SortByNameAsc_Click(object sender, RoutedEventArgs e)
        {
            _currentSort = DialogSortMode.NameAsc;
            SortButtonText.Text = "SortByNameAsc".GetLocalized("Name (A - Z)");
            ApplyFilterAndSort();
        }

        private void SortByNameDesc_Click(object sender, RoutedEventArgs e)
        {
            _currentSort = DialogSortMode.NameDesc;
            SortButtonText.Text = "SortByNameDesc".GetLocalized("Name (Z - A)");
            ApplyFilterAndSort();
        }

        private void SortByDateDesc_Click(object sender, RoutedEventArgs e)
        {
            _currentSort = DialogSortMode.DateDesc;
            SortButtonText.Text = "SortByDateDesc".GetLocalized("Newest first");
            ApplyFilterAndSort();
        }

        private void SortByDateAsc_Click(object sender, RoutedEventArgs e)
        {
            _currentSort = DialogSortMode.DateAsc;
            SortButtonText.Text = "SortByDateAsc".GetLocalized("Oldest first");
            ApplyFilterAndSort();
        }

        private void SortByType_Click(object sender, RoutedEventArgs e)
        {
            _currentSort = DialogSortMode.Type;
            SortButtonText.Text = "SortByType".GetLocalized("Media type");
            ApplyFilterAndSort();
        }

        /// <summary>
        /// With Shift held and an anchor different from the clicked item, every item between the
        /// two positions in the filtered list takes the clicked item's current IsSelected value.
        /// For example, with the anchor at index 2 and a click at index 5, indices 2 through 5 get
        /// that value.
        /// </summary>
        private void ItemCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                if (element.DataContext is Video v)
                {
                    var isShiftDown = (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;

                    if (isShiftDown && _lastClickedVideo != null && _lastClickedVideo != v)
                    {
                        var list = _filteredVideos.ToList();
                        int startIdx = list.IndexOf(_lastClickedVideo);
                        int endIdx = list.IndexOf(v);

                        if (startIdx >= 0 && endIdx >= 0)
                        {
                            int lo = Math.Min(startIdx, endIdx);
                            int hi = Math.Max(startIdx, endIdx);
                            bool selectState = v.IsSelected;

                            for (int i = lo; i <= hi; i++)
                            {
                                list[i].IsSelected = selectState;
                            }
                        }
                    }
                    // The anchor moves on every check-box click, with or without Shift.
                    _lastClickedVideo = v;
                }
            }
            UpdateSelectionSummary();
        }

        /// <summary>
        /// With Shift held, a range from the anchor is always selected, or the single item is
        /// toggled when there is no usable anchor, and the dialog stays open. Without Shift, the
        /// dialog hides and then the callback receives the item.
        /// </summary>
        private void ItemsGrid_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is Video video)
            {
                var isShiftDown = (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;

                if (isShiftDown)
                {
                    if (_lastClickedVideo != null && _lastClickedVideo != video)
                    {
                        var list = _filteredVideos.ToList();
                        int startIdx = list.IndexOf(_lastClickedVideo);
                        int endIdx = list.IndexOf(video);

                        if (startIdx >= 0 && endIdx >= 0)
                        {
                            int lo = Math.Min(startIdx, endIdx);
                            int hi = Math.Max(startIdx, endIdx);
                            for (int i = lo; i <= hi; i++)
                            {
                                list[i].IsSelected = true;
                            }
                        }
                    }
                    else
                    {
                        video.IsSelected = !video.IsSelected;
                    }
                    
                    _lastClickedVideo = video;
                    UpdateSelectionSummary();
                    return;
                }

                this.Hide();
                _onItemSelected?.Invoke(video);
            }
        }

        /// <summary>
        /// The event is marked handled before the await so it does not bubble. A batch menu appears
        /// when the tapped item belongs to a selection of more than one item; otherwise the
        /// single-item menu is shown at the pointer.
        /// </summary>
        private async void Card_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is Video video)
            {
                e.Handled = true;

                var selected = GetSelectedVideos();
                if (selected.Count > 1 && video.IsSelected)
                {
                    var flyout = await MediaContextMenu.BuildBatchMenuAsync(selected, null, this.XamlRoot);
                    flyout?.ShowAt(fe, e.GetPosition(fe));
                }
                else
                {
                    var flyout = await MediaContextMenu.BuildVideoMenuAsync(video, false, false, null);
                    flyout?.ShowAt(fe, e.GetPosition(fe));
                }
            }
        }
    }
}
