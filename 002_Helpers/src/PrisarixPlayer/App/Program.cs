using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using VallaTix.Helpers;
using VallaTix.Services;
using System.Linq;
using WinRT;

namespace VallaTix;

public static class Program
{
    // Headless file-association task: registers the selected media types, logs the outcome and returns.
    // It runs before single-instance/XAML startup, so it never touches a running instance.
    private static void RunFileAssociationTask(string[] args)
    {
        try
        {
            string selection = "all";

            foreach (string token in args)
            {
                if (token is not null && token.StartsWith("--assoc=", StringComparison.OrdinalIgnoreCase))
                {
                    selection = token["--assoc=".Length..].Trim().ToLowerInvariant();
                    break;
                }
            }

            List<string> groups = selection.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                           .Select(t => t.Trim())
                                           .Where(t => t.Length > 0)
                                           .ToList();

            List<string> extensions = new();

            if (groups.Count == 0 || groups.Contains("all"))
            {
                AddAll(FileHelper.AllMediaFileTypes);
            }
            else
            {
                if (groups.Contains("video")) AddAll(FileHelper.VideoFileTypes);
                if (groups.Contains("audio")) AddAll(FileHelper.AudioFileTypes);
                if (groups.Contains("image")) AddAll(FileHelper.ImageFileTypes);
            }

            void AddAll(IEnumerable<string> group)
            {
                foreach (string extension in group)
                {
                    if (!extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                    {
                        extensions.Add(extension);
                    }
                }
            }

            string selectionLabel = groups.Count == 0 ? "all" : string.Join("+", groups);
            var sw = Stopwatch.StartNew();

            var pending = new List<string>();
            bool ok = FileAssociationHelper.RegisterFileAssociations(
                extensions,
                selectionLabel,
                pending,
                true);

            StartupDiagnostics.Log(
                $"Program: --assoc={selection} -> {extensions.Count} types ({selectionLabel}) " +
                $"finished ok={ok} pending={pending.Count} in {sw.ElapsedMilliseconds} ms" +
                (pending.Count > 0
                    ? " | could not be associated (finish from Settings > file types): " + string.Join(", ", pending)
                    : string.Empty));
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("Program: --assoc failed", ex);
        }
    }

    // LibVLCSharp's VideoView asks for SharpDX 4.2: the 4.0.1 files beside the program serve it. Set as the
    // program's module is loaded, before Main and before any XAML creates the view.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void ResolveSharpDx() =>
        System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += (context, name) =>
            name.Name.StartsWith("SharpDX", StringComparison.Ordinal) && name.Version != null
                ? context.LoadFromAssemblyName(new System.Reflection.AssemblyName(name.Name)) : null;

    /// <summary>
    /// Application entry point.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Give WebView2 a per-user data folder under %LOCALAPPDATA%\NaviPlayer.
        try
        {
            string webViewUserData = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrisarixPlayer", "EBWebView");
            System.IO.Directory.CreateDirectory(webViewUserData);
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", webViewUserData);
        }
        catch
        {
            // If this can't be set, WebView2 falls back to its own default - not worth blocking startup over.
        }

        // Must be called prior to any XAML initialization.
        ComWrappersSupport.InitializeComWrappers();

        // Apply the language override before any XAML is created.
        App.TrySetPrimaryLanguage();

        // File-association mode: "--assoc[=all|video|audio|image,...]" registers the selected types and exits
        // before single-instance/XAML startup. Default (just "--assoc"): all groups.
        if (args != null && args.Any(a => a != null && a.StartsWith("--assoc", StringComparison.OrdinalIgnoreCase)))
        {
            RunFileAssociationTask(args);
            return;
        }

        // Prewarm mode: "--prewarm" preloads the libVLC core, then exits without starting the app.
        if (args != null && args.Contains("--prewarm", StringComparer.OrdinalIgnoreCase))
        {
            VlcPlaybackList.PreloadVlc();
            return;
        }

        ParseArgs(args);

        // Single-instance gate: if another instance is already running, hand the launch file to it and exit
        // before any window/XAML startup.
        if (!SingleInstance.TryAcquirePrimary(App.AfterModeSwitch))
        {
            SingleInstance.SendToPrimary(App.PendingLaunchFile ?? string.Empty);
            return;
        }

        // We are the primary instance - start decoding a launched image ahead of the window bring-up.
        if (!string.IsNullOrEmpty(App.PendingLaunchFile) && FileHelper.IsImagePath(App.PendingLaunchFile))
        {
            ImageDecodeService.PreDecode(App.PendingLaunchFile);
        }

        // Listen for files sent by later launches.
        SingleInstance.StartServer(payload =>
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                WindowHelper.BringToForeground();
                return;
            }

            App.RunWithFile(payload);
        });

        // Start the XAML application on this thread.
        Application.Start(p =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);

            new App();
        });
    }

    /// <summary>
    /// Reads the startup flags and the launch file from the command line.
    /// </summary>
    private static void ParseArgs(string[] pArgs)
    {
        // A restart into private mode hands the password through the environment (PrivacyManager.RestartInMode).
        App.StartPrivatePassword = Environment.GetEnvironmentVariable(PrivacyManager.PasswordVariable);
        Environment.SetEnvironmentVariable(PrivacyManager.PasswordVariable, null);
        if (pArgs == null)
        {
            return;
        }

        for (int i = 0; i < pArgs.Length; i++)
        {
            string arg = pArgs[i];

            if (string.Equals(arg, "--private", StringComparison.OrdinalIgnoreCase))
            {
                App.StartInPrivate = true;
                continue;
            }

            if (string.Equals(arg, "--tray", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "--minimized", StringComparison.OrdinalIgnoreCase))
            {
                App.StartMinimizedToTray = true;
                continue;
            }

            if (string.Equals(arg, "--after-mode-switch", StringComparison.OrdinalIgnoreCase))
            {
                App.AfterModeSwitch = true;
                continue;
            }

            if (string.Equals(arg, "--pw", StringComparison.OrdinalIgnoreCase) && i + 1 < pArgs.Length)
            {
                App.StartPrivatePassword = pArgs[++i];
                continue;
            }

            if (string.IsNullOrWhiteSpace(arg) || arg.StartsWith("-"))
            {
                continue;
            }

            if (App.PendingLaunchFile == null)
            {
                App.PendingLaunchFile = arg.Trim().Trim('\"');
            }
        }
    }
}
