// Stand-in for the part that the WinUI XAML compiler generates from 002_Helpers/src/Views/HomePage.xaml (no XAML compiler runs on Linux; on Windows this folder is not compiled).
namespace VallaTix.Views
{
    public sealed partial class HomePage
    {
        internal global::VallaTix.Controls.TrainView TrainLibrary;
        internal global::VallaTix.Controls.TrainView TrainHistory;
        internal global::VallaTix.Controls.TrainView TrainFavorites;
        internal global::VallaTix.Controls.TrainView TrainRated;

        public void InitializeComponent()
        {
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///002_Helpers/src/Views/HomePage.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            TrainLibrary = FindName("TrainLibrary") as global::VallaTix.Controls.TrainView;
            TrainHistory = FindName("TrainHistory") as global::VallaTix.Controls.TrainView;
            TrainFavorites = FindName("TrainFavorites") as global::VallaTix.Controls.TrainView;
            TrainRated = FindName("TrainRated") as global::VallaTix.Controls.TrainView;
        }
    }
}
