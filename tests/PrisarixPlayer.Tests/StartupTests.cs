/*
 * Exercises four startup pieces from one process: the single-instance claim and its hand-off
 * server, a size-capped log that rotates to a ".1" file, the startup diagnostics log under the
 * local data folder, and string lookup from language files with fallbacks. The hand-off test sends
 * probe payloads to itself until its own server answers, then starts a second real process of the
 * program, and skips any probes still queued before it reads that process's file.
 */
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
        // Once this process holds the primary claim, a further attempt from it is refused.
        Assert.False(SingleInstance.TryAcquirePrimary());

        var received = System.Threading.Channels.Channel.CreateUnbounded<string>();
        // Every payload the server receives is pushed onto the unbounded channel, which the test
        // then reads in arrival order.
        SingleInstance.StartServer(payload => received.Writer.TryWrite(payload));
        // The server is listening once a hand-off from here gets through (on a cold start it may take a while).
        for (int attempt = 0; attempt < 15 && !received.Reader.TryPeek(out _); attempt++)
        {
            // Each round sends a probe and waits up to one second for it to arrive. A timeout is
            // swallowed, so the loop gives up quietly after 15 rounds, about 15 seconds.
            SingleInstance.SendToPrimary("ready");
            try { await received.Reader.WaitToReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(1)); }
            catch (TimeoutException) { }
        }

        // A second launch of the program with a file: its Main finds this process primary and hands the file over.
        var second = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            ArgumentList = { typeof(VallaTix.Program).Assembly.Location, "/media/clip.mp4" },
            Environment = { ["XDG_DATA_HOME"] = Environment.GetEnvironmentVariable("XDG_DATA_HOME") },
        })!;

        string payload;
        // Several probes may have landed before the server answered, so "ready" payloads are read
        // past until the file arrives. Each read is capped at 30 seconds.
        do payload = await received.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));
        while (payload == "ready");
        Assert.Equal("/media/clip.mp4", payload);
        Assert.True(second.WaitForExit(30_000));
        Assert.Equal(0, second.ExitCode);
    }

    [Fact]
    public void ALogPastItsLimitIsMovedAsideAndStartedAgain()
    {
        var log = Path.Combine(TestDb.Folder, "logs", "startup.log");
        RotatingLogFile.Append(log, new string('a', 80) + "\n", maxBytes: 100);
        // Trace with a 100-byte cap: the first line makes an 81-byte file. This 41-byte line would
        // take it to 122, so the file is moved to ".1" and this line starts a new one.
        RotatingLogFile.Append(log, new string('b', 40) + "\n", maxBytes: 100);
        // 41 plus 2 bytes stays under the cap, so this line is appended, not rotated.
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
        // "xx" has no strings file, so the effective language falls back to "en".
        Assert.Equal("en", ResourceExtensions.ResolveEffectiveLanguageCode());
        Assert.Equal("New list", ResourceExtensions.GetLanguageDictionary("xx")["NewList"]);
        // AppSettings is shared by every test in the run, so the language is put back.
        AppSettings.AppLanguage = "default";
    }
}
