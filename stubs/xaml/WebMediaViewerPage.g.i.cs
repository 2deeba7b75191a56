// Stand-in for the part that the WinUI XAML compiler generates from 002_Helpers/src/Views/WebMediaViewerPage.xaml (no XAML compiler runs on Linux; on Windows this folder is not compiled).
namespace VallaTix.Views
{
    public sealed partial class WebMediaViewerPage
    {
        internal global::Microsoft.UI.Xaml.Controls.WebView2 ViewerWeb;

        public void InitializeComponent()
        {
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///002_Helpers/src/Views/WebMediaViewerPage.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            ViewerWeb = FindName("ViewerWeb") as global::Microsoft.UI.Xaml.Controls.WebView2;
        }

        // The code-behind declares IComponentConnector, whose members the generated part holds; FindName above
        // connects the one named element, so these connect nothing.
        void global::Microsoft.UI.Xaml.Markup.IComponentConnector.Connect(int connectionId, object target) { }
        global::Microsoft.UI.Xaml.Markup.IComponentConnector global::Microsoft.UI.Xaml.Markup.IComponentConnector.GetBindingConnector(int connectionId, object target) => null;
    }
}
