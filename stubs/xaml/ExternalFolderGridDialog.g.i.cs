// Stand-in for the part that the WinUI XAML compiler generates from 002_Helpers/src/Views/ExternalFolderGridDialog.xaml (no XAML compiler runs on Linux; on Windows this folder is not compiled).
namespace VallaTix.Views
{
    public sealed partial class ExternalFolderGridDialog
    {
        internal global::Microsoft.UI.Xaml.Controls.Grid RootContentGrid;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock FooterHintTextBlock;
        internal global::VallaTix.Controls.AdaptiveGridView ItemsGrid;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock SelectAllButtonText;
        internal global::Microsoft.UI.Xaml.Controls.Border SelectionBadge;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock SelectionSummaryText;
        internal global::Microsoft.UI.Xaml.Controls.Button BatchActionsButton;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock BatchActionsButtonText;
        internal global::Microsoft.UI.Xaml.Controls.AutoSuggestBox SearchBox;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock SortButtonText;
        internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem SortByNameAscItem;
        internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem SortByNameDescItem;
        internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem SortByDateDescItem;
        internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem SortByDateAscItem;
        internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem SortByTypeItem;

        public void InitializeComponent()
        {
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///002_Helpers/src/Views/ExternalFolderGridDialog.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            RootContentGrid = FindName("RootContentGrid") as global::Microsoft.UI.Xaml.Controls.Grid;
            FooterHintTextBlock = FindName("FooterHintTextBlock") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            ItemsGrid = FindName("ItemsGrid") as global::VallaTix.Controls.AdaptiveGridView;
            SelectAllButtonText = FindName("SelectAllButtonText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            SelectionBadge = FindName("SelectionBadge") as global::Microsoft.UI.Xaml.Controls.Border;
            SelectionSummaryText = FindName("SelectionSummaryText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            BatchActionsButton = FindName("BatchActionsButton") as global::Microsoft.UI.Xaml.Controls.Button;
            BatchActionsButtonText = FindName("BatchActionsButtonText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            SearchBox = FindName("SearchBox") as global::Microsoft.UI.Xaml.Controls.AutoSuggestBox;
            SortButtonText = FindName("SortButtonText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            SortByNameAscItem = FindName("SortByNameAscItem") as global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
            SortByNameDescItem = FindName("SortByNameDescItem") as global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
            SortByDateDescItem = FindName("SortByDateDescItem") as global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
            SortByDateAscItem = FindName("SortByDateAscItem") as global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
            SortByTypeItem = FindName("SortByTypeItem") as global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
        }
    }
}
