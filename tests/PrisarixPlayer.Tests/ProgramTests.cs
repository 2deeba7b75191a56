/*
 * Calls the program's private static entry points through reflection and checks what they leave
 * behind. ParseArgs is run directly to check that command-line flags set App's static start-up
 * fields. Main is run in its one-shot modes, and the result is read back from startup.log in the
 * local data folder. The assembly-resolving handler the program registers is called directly to
 * check that SharpDX and LibVLCSharp load.
 */
using System.Reflection;
using VallaTix;
using VallaTix.Helpers;
using Xunit;

namespace PrisarixPlayer.Tests;

public class ProgramTests
{
    /// <summary>
    /// Main is non-public, so it is looked up by name with NonPublic and Static binding. The string
    /// array is wrapped in an object array so Invoke passes it as the single args parameter instead
    /// of spreading it.
    /// </summary>
    private static void RunMain(params string[] args) =>
        typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args });

    private static string StartupLog() => File.ReadAllText(Path.Combine(AppSettings.LocalDataFolder, "startup.log"));

    private static void ParseArgs(params string[] args) =>
        typeof(Program).GetMethod("ParseArgs", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args });

    [Fact]
    public void CommandLineFlagsSetTheStartModesAndTheFirstFileIsOpened()
    {
        // The quoted first file has its quotes stripped, and only that file becomes the pending
        // launch file. The trailing --pw has nothing after it, and the password set earlier must
        // survive it.
        ParseArgs("--private", "--pw", "secret", "--tray", "--after-mode-switch", "\"/m/clip.mp4\"", "/m/second.mp4", "--pw");

        Assert.True(App.StartInPrivate);
        Assert.Equal("secret", App.StartPrivatePassword);
        Assert.True(App.StartMinimizedToTray);
        Assert.True(App.AfterModeSwitch);
        Assert.Equal("/m/clip.mp4", App.PendingLaunchFile);

        // A restart into private mode (PrivacyManager.RestartInMode) hands the password through the environment.
        Environment.SetEnvironmentVariable(PrivacyManager.PasswordVariable, "restart");
        // With no --pw argument the password comes from the environment variable, and the variable
        // is removed once it has been read.
        ParseArgs("--private", "--after-mode-switch");
        Assert.Equal("restart", App.StartPrivatePassword);
        Assert.Null(Environment.GetEnvironmentVariable(PrivacyManager.PasswordVariable));
        // App's start flags are static, so they are reset here; otherwise later tests would start
        // in private or tray mode.
        App.StartInPrivate = App.StartMinimizedToTray = App.AfterModeSwitch = false;
        App.StartPrivatePassword = App.PendingLaunchFile = null;
    }

    [Fact]
    public void AssocModeRegistersTheChosenMediaGroupsAndExits()
    {
        RunMain("--assoc=video,image");

        // The expected count is the sum of the two groups' extension lists, so the log line
        // follows whatever those lists hold.
        int expected = FileHelper.VideoFileTypes.Count + FileHelper.ImageFileTypes.Count;
        Assert.Contains($"Program: --assoc=video,image -> {expected} types (video+image)", StartupLog());
    }

    [Fact]
    public void PrewarmModeLoadsTheVlcCoreAndExits()
    {
        RunMain("--prewarm");

        Assert.Contains("PreloadVlc complete", StartupLog());
    }

    [Fact]
    public void StartUpLetsLibVlcSharpsVideoViewLoadOnTheSharpDxFilesBesideTheProgram()
    {
        // The program's module initializer set the handler; the test runner answers assembly requests of its own
        // first, so the program's handler is asked directly.
        var resolving = (Delegate)typeof(System.Runtime.Loader.AssemblyLoadContext)
            .GetField("_resolving", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(System.Runtime.Loader.AssemblyLoadContext.Default)!;
        // Picks the handler whose declaring type is nested inside Program, leaving aside any
        // handlers the test runner added.
        var fromMain = resolving.GetInvocationList().First(h => h.Method.DeclaringType!.DeclaringType == typeof(Program));
        var dxgi = (Assembly)fromMain.DynamicInvoke(System.Runtime.Loader.AssemblyLoadContext.Default,
            new AssemblyName("SharpDX.DXGI, Version=4.2.0.0, Culture=neutral, PublicKeyToken=b4dcf0f35e5521f1"))!;
        // The request names one version, and the handler answers with the SharpDX file beside the
        // program, whose version differs; a version mismatch therefore does not stop the load.
        Assert.Equal(new Version(4, 0, 1, 0), dxgi.GetName().Version);
        // throwOnError makes a failed load of VideoView fail the test instead of returning null.
        Assert.NotEmpty(Type.GetType("LibVLCSharp.Platforms.Windows.VideoView, LibVLCSharp", throwOnError: true)!.GetMethods());
    }
}
