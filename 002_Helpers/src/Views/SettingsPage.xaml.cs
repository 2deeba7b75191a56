using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using VallaTix.Controls;
using VallaTix.Services;
using VallaTix.Helpers;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.AccessCache;
using WinRT.Interop;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Windows.System;
using Microsoft.VisualBasic.FileIO;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Xaml.Input;
using TagLib;
using System.Text.Json;
using VallaTix.Views.Library;

namespace VallaTix.Views
{
    public sealed partial class SettingsPage : Page
    {
        private bool _missingWebReady = false;
        private bool _missingWebConfigured = false;
        private CoreWebView2? _missingCoreWebView2;
        private double _missingWebContentHeight = 0;
        private bool _spotifyStateChecked = false;
        private string? _pendingMissingFilterSection;
        
        public ListViewItem? CurrentDraggedItem => LibraryManager.CurrentDraggedItem;
        public VideoSummary? CurrentDraggedRecord => LibraryManager.CurrentDraggedRecord;
        private DispatcherTimer? _settingsToastTimer;
    }
}
