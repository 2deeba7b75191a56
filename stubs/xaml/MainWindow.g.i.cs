// Stand-in for the part that the WinUI XAML compiler generates from 002_Helpers/src/PrisarixPlayer/App/MainWindow.xaml (no XAML compiler runs on Linux; on Windows this folder is not compiled).
namespace VallaTix
{
    public sealed partial class MainWindow
    {
        internal global::Microsoft.UI.Xaml.Controls.Grid RootWindowGrid;
        internal global::Microsoft.UI.Xaml.Controls.Canvas RootScaleCanvas;
        internal global::VallaTix.Views.ShellPage RootShellPage;

        public void InitializeComponent()
        {
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///002_Helpers/src/PrisarixPlayer/App/MainWindow.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            RootWindowGrid = ((global::Microsoft.UI.Xaml.FrameworkElement)Content).FindName("RootWindowGrid") as global::Microsoft.UI.Xaml.Controls.Grid;
            RootScaleCanvas = ((global::Microsoft.UI.Xaml.FrameworkElement)Content).FindName("RootScaleCanvas") as global::Microsoft.UI.Xaml.Controls.Canvas;
            RootShellPage = ((global::Microsoft.UI.Xaml.FrameworkElement)Content).FindName("RootShellPage") as global::VallaTix.Views.ShellPage;
        }
    }
}
