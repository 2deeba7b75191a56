// Stand-in for the part that the WinUI XAML compiler generates from 002_Helpers/src/PrisarixPlayer/App/App.xaml (no XAML compiler runs on Linux; on Windows this folder is not compiled).
namespace VallaTix
{
    public partial class App
    {
        public void InitializeComponent()
        {
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///002_Helpers/src/PrisarixPlayer/App/App.xaml"));
        }
    }
}
