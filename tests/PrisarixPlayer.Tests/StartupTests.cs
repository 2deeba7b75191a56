using VallaTix.Helpers;
using VallaTix.Services;
using Xunit;

namespace PrisarixPlayer.Tests;

public class StartupTests
{
    [Fact]
    public async Task ASecondLaunchHandsItsFileToTheFirst()
    {
        Assert.True(SingleInstance.TryAcquirePrimary());
        Assert.False(SingleInstance.TryAcquirePrimary());

        var received = new TaskCompletionSource<string>();
        SingleInstance.StartServer(payload => received.TrySetResult(payload));

        // A second launch of the program with a file: its Main finds this process primary and hands the file over.
        var second = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            ArgumentList = { typeof(VallaTix.Program).Assembly.Location, "/media/clip.mp4" },
            Environment = { ["XDG_DATA_HOME"] = Environment.GetEnvironmentVariable("XDG_DATA_HOME") },
        })!;

        Assert.Equal("/media/clip.mp4", await received.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.True(second.WaitForExit(30_000));
        Assert.Equal(0, second.ExitCode);
    }

    [Fact]
    public void ALogPastItsLimitIsMovedAsideAndStartedAgain()
    {
        var log = Path.Combine(TestDb.Folder, "logs", "startup.log");
        RotatingLogFile.Append(log, new string('a', 80) + "\n", maxBytes: 100);
        RotatingLogFile.Append(log, new string('b', 40) + "\n", maxBytes: 100);
        RotatingLogFile.Append(log, "c\n", maxBytes: 100);

        Assert.StartsWith("a", File.ReadAllText(log + ".1"));
        Assert.Equal(new string('b', 40) + "\nc\n", File.ReadAllText(log));
    }

    [Fact]
    public void StartupDiagnosticsWritesToTheLocalDataFolder()
    {
        StartupDiagnostics.Log("test stage", new InvalidOperationException("boom"));
        var text = File.ReadAllText(Path.Combine(AppSettings.LocalDataFolder, "startup.log"));
        Assert.Contains("| test stage", text);
        Assert.Contains("boom", text);
    }

    [Fact]
    public void StringsComeFromTheLanguageFileWithFallbacks()
    {
        Assert.Equal("New list", "NewList".GetLocalized());
        Assert.Equal("Fallback text", "No_Such_Key".GetLocalized("Fallback text"));
        Assert.Equal("No_Such_Key", ResourceExtensions.GetLocalized("No_Such_Key", null));
        Assert.Contains(ResourceExtensions.AvailableLanguages, l => l.Code == "en");

        // A language without a strings file shows English.
        AppSettings.AppLanguage = "xx";
        ResourceExtensions.RefreshLanguage();
        Assert.Equal("en", ResourceExtensions.ResolveEffectiveLanguageCode());
        Assert.Equal("New list", ResourceExtensions.GetLanguageDictionary("xx")["NewList"]);
        AppSettings.AppLanguage = "default";
    }
}
