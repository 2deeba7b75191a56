// Stand-in for the part that the WinUI XAML compiler generates from 002_Helpers/src/DataTemplates/PlaylistTemplate.xaml (no XAML compiler runs on Linux; on Windows this folder is not compiled).
namespace VallaTix.DataTemplates
{
    public sealed partial class PlaylistTemplate
    {
        internal global::Microsoft.UI.Xaml.Controls.Image ListThumbnailImage;
        internal global::Microsoft.UI.Xaml.Controls.Image GridThumbnailImage;

        // The x:Bind object: x:Bind values are not evaluated on Linux, so Update/StopTracking re-read nothing.
        private PlaylistTemplate_Bindings Bindings = new PlaylistTemplate_Bindings();
        private sealed class PlaylistTemplate_Bindings
        {
            public void Update() { }
            public void StopTracking() { }
        }

        public void InitializeComponent()
        {
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///002_Helpers/src/DataTemplates/PlaylistTemplate.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            ListThumbnailImage = FindName("ListThumbnailImage") as global::Microsoft.UI.Xaml.Controls.Image;
            GridThumbnailImage = FindName("GridThumbnailImage") as global::Microsoft.UI.Xaml.Controls.Image;
        }
    }
}
