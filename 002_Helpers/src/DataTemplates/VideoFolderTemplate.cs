/*
 * Builds a card for one library folder in code and keeps it in step with its Folder model and with
 * the page's folder collection. While the card is loaded it listens to the folder's
 * PropertyChanged and the collection's CollectionChanged, and both handlers redraw on the UI
 * thread through ApplyFolder and UpdateMoveButtons. The three toggles write the include flags to
 * the database and start a library refresh. The move and relocate buttons pass the work to the
 * settings page and its view model, and remove raises LibraryFolderRemoved before dropping the
 * folder from the shared collection. Hooks are made on Loaded and released on Unloaded, so a card
 * out of the tree stops listening to its old folder.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using VallaTix.Views;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace VallaTix.DataTemplates
{
    /// <summary>
    /// A library folder in the Settings library list: thumbnail, name and path (tinted when the folder
    /// cannot be reached), which media kinds it adds, reorder, relocate and remove. Its XAML is not in
    /// the sources, so it is built in code. Remove raises <see cref="LibraryFolderRemoved"/>; the page
    /// takes the folder out of the database.
    /// </summary>
    // Reached only from code (Frame.Navigate, XamlReader templates): the attribute gives it XAML type info.
    [Microsoft.UI.Xaml.Data.Bindable]
    public sealed partial class VideoFolderTemplate : UserControl
    {
        /// <summary>
        /// A new collection is hooked only if the card is loaded; in either case the move buttons
        /// are recomputed against it at once.
        /// </summary>
        public static readonly DependencyProperty LibraryFoldersPrivateProperty =
            DependencyProperty.Register(nameof(LibraryFoldersPrivate), typeof(ObservableCollection<IVideoFolder>),
                typeof(VideoFolderTemplate), new PropertyMetadata(null, (d, e) => ((VideoFolderTemplate)d).OnFoldersChanged(e)));

        /// <summary>
        /// Each new folder re-hooks PropertyChanged when loaded and redraws the whole card.
        /// </summary>
        public static readonly DependencyProperty MyFolderProperty =
            DependencyProperty.Register(nameof(MyFolder), typeof(Folder), typeof(VideoFolderTemplate),
                new PropertyMetadata(null, (d, e) => ((VideoFolderTemplate)d).OnMyFolderChanged()));

        /// <summary>
        /// Switching the flag rebuilds the grid's rows or columns immediately through ApplyLayout.
        /// </summary>
        public static readonly DependencyProperty ForceListViewProperty =
            DependencyProperty.Register(nameof(ForceListView), typeof(bool), typeof(VideoFolderTemplate),
                new PropertyMetadata(false, (d, e) => ((VideoFolderTemplate)d).ApplyLayout()));

        /// <summary>
        /// Sent with every include-flag update, together with the folder's KeyPath, to select what
        /// the database changes.
        /// </summary>
        private const string FolderKind = "Video";

        /// <summary>
        /// Static, so every folder card shares one brush instance.
        /// </summary>
        private static readonly SolidColorBrush CardBackground =
            new(Windows.UI.Color.FromArgb(0x33, 0x20, 0x29, 0x45));

        /// <summary>
        /// Holds the thumbnail, info and button parts; ApplyLayout moves them between rows and
        /// columns without recreating them.
        /// </summary>
        private Grid LayoutRoot;
        private Grid ThumbnailArea;
        private Image ThumbnailImage;
        private StackPanel InfoPanel;
        private TextBlock TitleText;
        private TextBlock PathText;
        private TextBlock SubtitleText;
        private StackPanel ButtonsPanel;
        /// <summary>
        /// The three toggles mirror the folder's include flags, and a click on any of them saves
        /// all three together.
        /// </summary>
        private ToggleButton IncludeVideoButton;
        private ToggleButton IncludeImageButton;
        private ToggleButton IncludeMusicButton;
        private Button MoveUpButton;
        private Button MoveDownButton;
        private Button RelocateButton;
        private Button RemoveButton;

        /// <summary>
        /// The folder whose PropertyChanged is currently hooked, kept apart from MyFolder so the
        /// handler is removed from the right object after MyFolder has changed.
        /// </summary>
        private Folder? _subscribedFolder;
        /// <summary>
        /// The collection whose CollectionChanged is currently hooked, for the same reason.
        /// </summary>
        private ObservableCollection<IVideoFolder>? _subscribedFolders;
        /// <summary>
        /// Set while ApplyFolder loads the folder's values into the toggles, so
        /// SaveIncludeFlagsAsync does nothing during that window and never writes those values
        /// straight back.
        /// </summary>
        private bool _applyingFolder;

        /// <summary>Raised when the user removes the folder from the library.</summary>
        public event EventHandler<LibraryFolderRemovedEventArgs>? LibraryFolderRemoved;

        /// <summary>The page's list of library folders: places this one in the order (move up/down) and loses it on removal.</summary>
        public ObservableCollection<IVideoFolder> LibraryFoldersPrivate
        {
            get => (ObservableCollection<IVideoFolder>)GetValue(LibraryFoldersPrivateProperty);
            set => SetValue(LibraryFoldersPrivateProperty, value);
        }

        public Folder MyFolder
        {
            get => (Folder)GetValue(MyFolderProperty);
            set => SetValue(MyFolderProperty, value);
        }

        /// <summary>Shows the folder as a row (small thumbnail, text, buttons) instead of a tile.</summary>
        public bool ForceListView
        {
            get => (bool)GetValue(ForceListViewProperty);
            set => SetValue(ForceListViewProperty, value);
        }

        /// <summary>Removes <see cref="MyFolder"/> from the library.</summary>
        public ICommand FolderRemoveCommand { get; }

        /// <summary>
        /// The command must exist before InitializeComponent, because InitializeComponent assigns
        /// it to RemoveButton; in the other order the button would get null.
        /// </summary>
        public VideoFolderTemplate()
        {
            FolderRemoveCommand = new RelayCommand(RemoveFolder);
            InitializeComponent();
            // The change callbacks hook only when IsLoaded, so anything set while the card was
            // detached is hooked here, and the card is redrawn.
            Loaded += (s, e) =>
            {
                SubscribeFolder(MyFolder);
                SubscribeFolders(LibraryFoldersPrivate);
                ApplyFolder();
            };
            // Unhooks both so the folder and the collection stop calling into a card that has left
            // the tree.
            Unloaded += (s, e) =>
            {
                SubscribeFolder(null);
                SubscribeFolders(null);
            };
        }

        /// <summary>
        /// The placeholder FontIcon sits under ThumbnailImage in the same cell and shows through
        /// while the image has no source. Localization and layout run last because they need every
        /// control created.
        /// </summary>
        private void InitializeComponent()
        {
            ThumbnailImage = new Image { Stretch = Stretch.UniformToFill };
            ThumbnailArea = new Grid { CornerRadius = new CornerRadius(6) };
            ThumbnailArea.Children.Add(new FontIcon
            {
                Glyph = "\uE8B7",
                FontSize = 28,
                Opacity = 0.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            ThumbnailArea.Children.Add(ThumbnailImage);

            TitleText = new TextBlock { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            PathText = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            SubtitleText = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            InfoPanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            InfoPanel.Children.Add(TitleText);
            InfoPanel.Children.Add(PathText);
            InfoPanel.Children.Add(SubtitleText);

            IncludeVideoButton = NewToggle("\uE714");
            IncludeImageButton = NewToggle("\uEB9F");
            IncludeMusicButton = NewToggle("\uE8D6");
            MoveUpButton = NewButton("\uE74A", (s, e) => _ = MoveAsync(-1));
            MoveDownButton = NewButton("\uE74B", (s, e) => _ = MoveAsync(1));
            RelocateButton = NewButton("\uE8DE", (s, e) => _ = RelocateAsync());
            RemoveButton = NewButton("\uE74D", null);
            RemoveButton.Command = FolderRemoveCommand;

            ButtonsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            foreach (var button in new ButtonBase[] { IncludeVideoButton, IncludeImageButton, IncludeMusicButton, MoveUpButton, MoveDownButton, RelocateButton, RemoveButton })
                ButtonsPanel.Children.Add(button);

            LayoutRoot = new Grid { Padding = new Thickness(8), ColumnSpacing = 12, RowSpacing = 6 };
            LayoutRoot.Children.Add(ThumbnailArea);
            LayoutRoot.Children.Add(InfoPanel);
            LayoutRoot.Children.Add(ButtonsPanel);

            Content = new Border
            {
                Margin = new Thickness(4),
                Background = CardBackground,
                CornerRadius = new CornerRadius(8),
                Child = LayoutRoot
            };
            ApplyLocalization();
            ApplyLayout();
        }

        private ToggleButton NewToggle(string glyph)
        {
            var toggle = new ToggleButton { Content = new FontIcon { Glyph = glyph, FontSize = 14 }, Padding = new Thickness(6), MinWidth = 0 };
            // Every toggle shares this handler, which reads all three toggles, so one click saves
            // the whole set.
            toggle.Click += (s, e) => _ = SaveIncludeFlagsAsync();
            return toggle;
        }

        /// <summary>
        /// click is null for a button driven by a Command instead, as RemoveButton is.
        /// </summary>
        private static Button NewButton(string glyph, RoutedEventHandler? click)
        {
            var button = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 14 }, Padding = new Thickness(6), MinWidth = 0 };
            if (click != null)
                button.Click += click;
            return button;
        }

        private void ApplyLocalization()
        {
            ToolTipService.SetToolTip(IncludeVideoButton, "Settings_LibraryFolder_IncludeVideo".GetLocalized("Add videos from this folder"));
            ToolTipService.SetToolTip(IncludeImageButton, "Settings_LibraryFolder_IncludeImage".GetLocalized("Add images from this folder"));
            ToolTipService.SetToolTip(IncludeMusicButton, "Settings_LibraryFolder_IncludeMusic".GetLocalized("Add music from this folder"));
            ToolTipService.SetToolTip(MoveUpButton, "Settings_LibraryFolder_MoveUp".GetLocalized("Move up"));
            ToolTipService.SetToolTip(MoveDownButton, "Settings_LibraryFolder_MoveDown".GetLocalized("Move down"));
            ToolTipService.SetToolTip(RelocateButton, "Nav_Relocate".GetLocalized("Relocate folder"));
            ToolTipService.SetToolTip(RemoveButton, "ExcludeRemoveFromLibrary".GetLocalized("Remove from library"));
        }

        /// <summary>Lays the parts out as a tile (thumbnail above the text) or, with <see cref="ForceListView"/>, as a row.</summary>
        private void ApplyLayout()
        {
            // Returns early if the tree is not built yet.
            if (LayoutRoot == null) return;
            // Clearing both collections first lets either branch run after the other without
            // leftover rows or columns.
            LayoutRoot.RowDefinitions.Clear();
            LayoutRoot.ColumnDefinitions.Clear();

            // Row layout: an auto-sized 72x48 thumbnail, the text in the star column, and the
            // buttons in an auto column at the right.
            if (ForceListView)
            {
                LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ThumbnailArea.Width = 72;
                ThumbnailArea.Height = 48;
                Place(ThumbnailArea, 0, 0);
                Place(InfoPanel, 0, 1);
                Place(ButtonsPanel, 0, 2);
                ButtonsPanel.HorizontalAlignment = HorizontalAlignment.Right;
            }
            else
            {
                LayoutRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                LayoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                LayoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // NaN is XAML's Auto; it clears the fixed 72x48 set by the row layout so the
                // thumbnail fills the star row, with at least 90 pixels of height.
                ThumbnailArea.Width = double.NaN;
                ThumbnailArea.Height = double.NaN;
                ThumbnailArea.MinHeight = 90;
                Place(ThumbnailArea, 0, 0);
                Place(InfoPanel, 1, 0);
                Place(ButtonsPanel, 2, 0);
                ButtonsPanel.HorizontalAlignment = HorizontalAlignment.Left;
            }
        }

        private static void Place(FrameworkElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
        }

        /// <summary>
        /// When not loaded, the folder is left unhooked for Loaded to hook, but the card is always
        /// redrawn.
        /// </summary>
        private void OnMyFolderChanged()
        {
            SubscribeFolder(IsLoaded ? MyFolder : null);
            ApplyFolder();
        }

        private void OnFoldersChanged(DependencyPropertyChangedEventArgs e)
        {
            // The collection is hooked only when loaded; the move buttons are updated either way.
            SubscribeFolders(IsLoaded ? e.NewValue as ObservableCollection<IVideoFolder> : null);
            UpdateMoveButtons();
        }

        private void SubscribeFolder(Folder? folder)
        {
            // Returns when the same object is passed again, so the handler is never added twice;
            // otherwise the old folder is unhooked before the new one is hooked.
            if (ReferenceEquals(_subscribedFolder, folder)) return;
            if (_subscribedFolder != null)
                _subscribedFolder.PropertyChanged -= Folder_PropertyChanged;
            _subscribedFolder = folder;
            if (_subscribedFolder != null)
                _subscribedFolder.PropertyChanged += Folder_PropertyChanged;
        }

        private void SubscribeFolders(ObservableCollection<IVideoFolder>? folders)
        {
            if (ReferenceEquals(_subscribedFolders, folders)) return;
            if (_subscribedFolders != null)
                _subscribedFolders.CollectionChanged -= Folders_CollectionChanged;
            _subscribedFolders = folders;
            if (_subscribedFolders != null)
                _subscribedFolders.CollectionChanged += Folders_CollectionChanged;
        }

        /// <summary>
        /// PropertyChanged may be raised off the UI thread, and controls may be touched only on it,
        /// so in that case the redraw is queued on the card's DispatcherQueue. Any property change
        /// redraws the whole card.
        /// </summary>
        private void Folder_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (DispatcherQueue.HasThreadAccess)
                ApplyFolder();
            else
                DispatcherQueue.TryEnqueue(ApplyFolder);
        }

        /// <summary>
        /// Same thread rule for collection changes, which only affect the move buttons.
        /// </summary>
        private void Folders_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (DispatcherQueue.HasThreadAccess)
                UpdateMoveButtons();
            else
                DispatcherQueue.TryEnqueue(UpdateMoveButtons);
        }

        /// <summary>Shows the folder's thumbnail, name, path and state.</summary>
        private void ApplyFolder()
        {
            // Read once so every field below comes from the same folder.
            var folder = MyFolder;
            _applyingFolder = true;
            try
            {
                ThumbnailImage.Source = folder?.Thumbnail;
                // Without a Title, the last segment of DisplayPath is used. Trailing separators
                // are trimmed first, because GetFileName of a path that ends in one is empty:
                // "D:\Videos\" becomes "D:\Videos" and then "Videos". With no folder the title is
                // empty.
                TitleText.Text = folder?.Title ?? System.IO.Path.GetFileName(folder?.DisplayPath?.TrimEnd('\\', '/') ?? string.Empty);
                PathText.Text = folder?.DisplayPath ?? string.Empty;
                PathText.Foreground = folder?.PathBrush;
                // The subtitle is filled and shown only while the folder is unavailable.
                SubtitleText.Text = folder?.IsUnavailable == true ? folder.Subtitle : string.Empty;
                SubtitleText.Foreground = folder?.SubtitleBrush;
                SubtitleText.Visibility = folder?.IsUnavailable == true ? Visibility.Visible : Visibility.Collapsed;
                ToolTipService.SetToolTip(this, folder?.DisplayPath);

                // With no folder the toggles show checked, and the loop below disables them.
                IncludeVideoButton.IsChecked = folder?.IncludeVideo ?? true;
                IncludeImageButton.IsChecked = folder?.IncludeImage ?? true;
                IncludeMusicButton.IsChecked = folder?.IncludeMusic ?? true;
                // Every action except moving requires a folder; the move buttons follow the list
                // position in UpdateMoveButtons.
                foreach (var button in new Control[] { IncludeVideoButton, IncludeImageButton, IncludeMusicButton, RelocateButton, RemoveButton })
                    button.IsEnabled = folder != null;
            }
            finally
            {
                // Cleared in finally so that a throwing setter cannot leave saves blocked for
                // good.
                _applyingFolder = false;
            }
            UpdateMoveButtons();
        }

        private void UpdateMoveButtons()
        {
            var folders = LibraryFoldersPrivate;
            var folder = MyFolder;
            // -1 when there is no list, no folder, or the folder is not in the list. With three
            // folders, index 0 enables only down, index 1 enables both, and index 2 enables only
            // up.
            int index = folders != null && folder != null ? folders.IndexOf(folder) : -1;
            MoveUpButton.IsEnabled = index > 0;
            // The null-forgiving access is reached only when index >= 0, which requires folders to
            // be non-null because && short-circuits.
            MoveDownButton.IsEnabled = index >= 0 && index < folders!.Count - 1;
            // Both move buttons are hidden when the list holds zero or one folder.
            var reorder = folders != null && folders.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            MoveUpButton.Visibility = reorder;
            MoveDownButton.Visibility = reorder;
        }

        private void RemoveFolder()
        {
            var folder = MyFolder;
            if (folder == null) return;
            // The event carries the folder before it is removed from the shared collection.
            LibraryFolderRemoved?.Invoke(this, new LibraryFolderRemovedEventArgs { MyFolder = folder });
            // The card leaves the list at once; the page refills it once the database is updated.
            LibraryFoldersPrivate?.Remove(folder);
        }

        /// <summary>Saves which media kinds the folder adds to the library, then rescans the library.</summary>
        private async Task SaveIncludeFlagsAsync()
        {
            var folder = MyFolder;
            // Without a KeyPath there is no database key to update, so the toggles change nothing.
            if (folder == null || _applyingFolder || string.IsNullOrEmpty(folder.KeyPath)) return;
            // The model takes the new flags before the database call, so if the save throws the
            // model keeps them and the failure is only logged.
            folder.IncludeVideo = IncludeVideoButton.IsChecked == true;
            folder.IncludeImage = IncludeImageButton.IsChecked == true;
            folder.IncludeMusic = IncludeMusicButton.IsChecked == true;
            try
            {
                await DbHelper.UpdateLibraryFolderIncludeFlags(folder.KeyPath, FolderKind,
                    folder.IncludeVideo, folder.IncludeImage, folder.IncludeMusic);
                // The refresh is started without being awaited; with no current LibraryCache, none
                // runs.
                _ = LibraryCache.Current?.RefreshAsync();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("VideoFolderTemplate: saving the folder's media kinds failed", ex);
            }
        }

        /// <summary>
        /// A negative direction moves the folder up, and any other value moves it down; the
        /// reordering itself is done by the settings view model.
        /// </summary>
        private async Task MoveAsync(int direction)
        {
            var folder = MyFolder;
            var viewModel = SettingsPage.Current?.ViewModel;
            // Does nothing when there is no folder or no current settings page.
            if (folder == null || viewModel == null) return;
            try
            {
                if (direction < 0)
                    await viewModel.MoveFolderUpAsync(folder);
                else
                    await viewModel.MoveFolderDownAsync(folder);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("VideoFolderTemplate: moving the folder failed", ex);
            }
        }

        private async Task RelocateAsync()
        {
            var folder = MyFolder;
            var page = SettingsPage.Current;
            if (folder == null || page == null) return;
            // Passes the folder to the settings page's relocate prompt and awaits it.
            await page.PromptRelocateLibraryFolderAsync(folder);
        }
    }
}
