// Stand-in for the part that the WinUI XAML compiler generates from 002_Helpers/src/Views/VolumeDialog.xaml (no XAML compiler runs on Linux; on Windows this folder is not compiled).
namespace VallaTix.Views
{
    public sealed partial class VolumeDialog
    {
        internal global::Microsoft.UI.Xaml.Controls.TextBlock MediaTitle;
        internal global::Microsoft.UI.Xaml.Controls.Border MuteButton;
        internal global::Microsoft.UI.Xaml.Controls.FontIcon MuteIcon;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock MuteText;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock MediaLabel;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock AppPercent;
        internal global::Microsoft.UI.Xaml.Controls.Slider AppSlider;
        internal global::Microsoft.UI.Xaml.Controls.ToggleSwitch UseOwnSwitch;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock CustomLabel;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock ItemPercent;
        internal global::Microsoft.UI.Xaml.Controls.Slider ItemSlider;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock WindowsLabel;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock WindowsPercent;
        internal global::Microsoft.UI.Xaml.Controls.Slider WindowsSlider;
        internal global::Microsoft.UI.Xaml.Controls.TextBlock MasterNote;

        public void InitializeComponent()
        {
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///002_Helpers/src/Views/VolumeDialog.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            MediaTitle = FindName("MediaTitle") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            MuteButton = FindName("MuteButton") as global::Microsoft.UI.Xaml.Controls.Border;
            MuteIcon = FindName("MuteIcon") as global::Microsoft.UI.Xaml.Controls.FontIcon;
            MuteText = FindName("MuteText") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            MediaLabel = FindName("MediaLabel") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            AppPercent = FindName("AppPercent") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            AppSlider = FindName("AppSlider") as global::Microsoft.UI.Xaml.Controls.Slider;
            UseOwnSwitch = FindName("UseOwnSwitch") as global::Microsoft.UI.Xaml.Controls.ToggleSwitch;
            CustomLabel = FindName("CustomLabel") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            ItemPercent = FindName("ItemPercent") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            ItemSlider = FindName("ItemSlider") as global::Microsoft.UI.Xaml.Controls.Slider;
            WindowsLabel = FindName("WindowsLabel") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            WindowsPercent = FindName("WindowsPercent") as global::Microsoft.UI.Xaml.Controls.TextBlock;
            WindowsSlider = FindName("WindowsSlider") as global::Microsoft.UI.Xaml.Controls.Slider;
            MasterNote = FindName("MasterNote") as global::Microsoft.UI.Xaml.Controls.TextBlock;
        }
    }
}
