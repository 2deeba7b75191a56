// Stand-in for the part that the WinUI XAML compiler generates from 002_Helpers/src/Views/VrCinemaPage.xaml (no XAML compiler runs on Linux; on Windows this folder is not compiled).
namespace VallaTix.Views
{
    public sealed partial class VrCinemaPage
    {
        internal global::Microsoft.UI.Xaml.Controls.Image VrBackgroundImage;
        internal global::Microsoft.UI.Xaml.Media.ScaleTransform VrBgScale;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock VrTopTitleText;
        internal global::Microsoft.UI.Xaml.Controls.Button VrClearBackgroundButton;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock VrCardTitleText;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock VrCardSubtitleText;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock VrConnectButtonText;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock VrDemoGalleryButtonText;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock VrExploreLibraryButtonText;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock VrSelectFilesButtonText;

        public void InitializeComponent()
        {
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///002_Helpers/src/Views/VrCinemaPage.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            VrBackgroundImage = FindName("VrBackgroundImage") as global::Microsoft.UI.Xaml.Controls.Image;
            VrBgScale = FindName("VrBgScale") as global::Microsoft.UI.Xaml.Media.ScaleTransform;
            VrTopTitleText = FindName("VrTopTitleText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            VrClearBackgroundButton = FindName("VrClearBackgroundButton") as global::Microsoft.UI.Xaml.Controls.Button;
            VrCardTitleText = FindName("VrCardTitleText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            VrCardSubtitleText = FindName("VrCardSubtitleText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            VrConnectButtonText = FindName("VrConnectButtonText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            VrDemoGalleryButtonText = FindName("VrDemoGalleryButtonText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            VrExploreLibraryButtonText = FindName("VrExploreLibraryButtonText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            VrSelectFilesButtonText = FindName("VrSelectFilesButtonText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
        }
    }
}
