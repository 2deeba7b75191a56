// Stand-in for the part that the WinUI XAML compiler generates from 002_Helpers/src/DataTemplates/ExcludedFileTemplate.xaml (no XAML compiler runs on Linux; on Windows this folder is not compiled).
namespace VallaTix.DataTemplates
{
    public sealed partial class ExcludedFileTemplate
    {
        public void InitializeComponent()
        {
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///002_Helpers/src/DataTemplates/ExcludedFileTemplate.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }
    }
}
