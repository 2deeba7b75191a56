using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using VallaTix.Services;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The one WebView2 environment every WebView2 control of the program shares, so they all run
    /// in one browser process with the profile in WEBVIEW2_USER_DATA_FOLDER (set in Program.Main).
    /// </summary>
    public static class WebView2EnvironmentProvider
    {
        private static Task<CoreWebView2Environment> _environment;

        /// <summary>
        /// The shared environment, created on the first call (on the UI thread); null when WebView2
        /// is not available. A failed creation is retried on the next call.
        /// </summary>
        public static Task<CoreWebView2Environment> GetOrCreateAsync()
        {
            var task = _environment;
            if (task == null || (task.IsCompleted && task.Result == null))
                _environment = task = CreateAsync();
            return task;
        }

        private static async Task<CoreWebView2Environment> CreateAsync()
        {
            try
            {
                var userDataFolder = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
                if (string.IsNullOrEmpty(userDataFolder))
                    userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "PrisarixPlayer", "EBWebView");
                Directory.CreateDirectory(userDataFolder);
                return await CoreWebView2Environment.CreateWithOptionsAsync(string.Empty, userDataFolder, new CoreWebView2EnvironmentOptions());
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("WebView2 environment could not be created", ex);
                return null;
            }
        }
    }
}
