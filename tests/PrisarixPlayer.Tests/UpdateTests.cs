using System.Security.Cryptography;
using Newtonsoft.Json;
using PrisarixPlayer.Stubs;
using VallaTix.Helpers;
using VallaTix.Services;
using Xunit;

namespace PrisarixPlayer.Tests;

/// <summary>
/// UpdateService against the update server's stand-in on 127.0.0.1. No window exists here, so the update and
/// "What's new" dialogs are not shown (the code logs that and does not record them as shown); the tests read
/// whether a dialog was due from that log line.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Setting names that UpdateService reads and writes. The tests clear or preset them to choose
    /// which branch a check takes.
    /// </summary>
    private const string LastCheckKey = "UpdateLastCheckDate";
    private const string LastOfferedKey = "UpdateLastOfferedVersion";
    private const string LastInstalledKey = "LastInstalledAppVersion";

    private static readonly Version Current = AppInfoHelper.CurrentVersion;
    /// <summary>
    /// Both are derived from the running version: for 2.4.7, Newer is 2.4.8 and Older is 1.9.9.
    /// </summary>
    private static readonly string Newer = $"{Current.Major}.{Current.Minor}.{Current.Build + 1}";
    private static readonly string Older = $"{Current.Major - 1}.9.9";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own server folder.
    /// </summary>
    private readonly UpdateServerStub _server = new(Directory.CreateTempSubdirectory("prisarix-update-server-").FullName);

    public UpdateTests()
    {
        foreach (var key in new[] { LastCheckKey, LastOfferedKey, LastInstalledKey })
            AppSettings.Values.Remove(key);
        // Every check in these tests goes to the stub instead of the configured update address.
        AppSettings.Values[UpdateService.UpdateUrlKey] = _server.ManifestUrl;
    }

    public void Dispose()
    {
        AppSettings.Values.Remove(UpdateService.UpdateUrlKey);
        _server.Dispose();
    }

    /// <summary>Puts an installer and a manifest describing it (or <paramref name="sha256"/>/<paramref name="size"/>) on the server.</summary>
    private UpdateManifest Publish(string version, byte[] installer = null, string sha256 = null, long? size = null)
    {
        // Three bytes are used when no installer is given.
        installer ??= [1, 2, 3];
        var name = $"PrisarixPlayer_Setup_v{version}.exe";
        File.WriteAllBytes(Path.Combine(_server.Folder, name), installer);
        // The size and hash default to those of the bytes written, so passing sha256 or size
        // publishes a manifest that disagrees with the file served.
        var manifest = new UpdateManifest
        {
            Version = version,
            ReleaseDate = "2025-01-01",
            Changelog = "New: something\nFixed a crash",
            DownloadUrl = _server.BaseUrl + name,
            SizeBytes = size ?? installer.Length,
            Sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
        };
        // The manifest file is overwritten, so the latest Publish is what the next check sees.
        File.WriteAllText(Path.Combine(_server.Folder, UpdateServerStub.ManifestFile), JsonConvert.SerializeObject(manifest));
        return manifest;
    }

    private static int LogCount(string stage)
    {
        var log = Path.Combine(AppSettings.LocalDataFolder, "startup.log");
        // Splitting on "| " plus the stage gives one more piece than there are matches: a log
        // holding the stage twice splits into three pieces and gives 2. A log that does not exist
        // yet counts as 0.
        return File.Exists(log) ? File.ReadAllText(log).Split("| " + stage).Length - 1 : 0;
    }

    private const string OfferDue = "CheckForUpdatesAsync: update dialog not shown";
    private const string WhatsNewDue = "CheckFirstRunAfterUpdateAsync: what's new dialog not shown";

    [Fact]
    public async Task ANewerVersionIsOfferedOnceAndTheStartupCheckIsRateLimited()
    {
        Publish(Newer);
        var offers = LogCount(OfferDue);

        // This is the first check of the test, with no last check date, so the server is asked
        // once and the offer is logged.
        await UpdateService.CheckForUpdatesAsync();
        Assert.Equal(1, _server.Requests(UpdateServerStub.ManifestPath));
        Assert.Equal(offers + 1, LogCount(OfferDue)); // offered (no window here: not recorded, offered again later)
        Assert.False(AppSettings.Values.ContainsKey(LastOfferedKey));

        await UpdateService.CheckForUpdatesAsync(); // within a day: the server is not asked
        Assert.Equal(1, _server.Requests(UpdateServerStub.ManifestPath));

        // Once the dialog was shown the version is recorded; a day later it is not offered again.
        AppSettings.Values.SaveString(LastOfferedKey, Newer);
        // A last check two days old lets the next check through the rate limit. The server count
        // reaches 2 while the offer count stays put, because Newer is now recorded as offered.
        AppSettings.Values.SaveString(LastCheckKey, DateTime.UtcNow.AddDays(-2).ToString("o"));
        await UpdateService.CheckForUpdatesAsync();
        Assert.Equal(2, _server.Requests(UpdateServerStub.ManifestPath));
        Assert.Equal(offers + 1, LogCount(OfferDue));
    }

    [Fact]
    public async Task TheRateLimitHoldsWhenTheLastCheckIsReadBackFromSettingsJson()
    {
        Publish(Newer);
        // Settings are read back with Newtonsoft, which turns the stored "o" string into a DateTime.
        var stored = JsonConvert.SerializeObject(new Dictionary<string, object> { [LastCheckKey] = DateTime.UtcNow.AddHours(-1).ToString("o") });
        AppSettings.Values[LastCheckKey] = JsonConvert.DeserializeObject<Dictionary<string, object>>(stored)[LastCheckKey];

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            // This culture puts the day before the month, and the check must still read the stored
            // value as one hour old.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
            await UpdateService.CheckForUpdatesAsync();
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        // No request means the check treated the last one as within the day.
        Assert.Equal(0, _server.Requests(UpdateServerStub.ManifestPath));
    }

    [Fact]
    public async Task AnEqualOrOlderVersionIsReportedUpToDate()
    {
        var offers = LogCount(OfferDue);
        // The running version itself and a lower one both count as up to date, and the manifest
        // that was read is still handed back.
        foreach (var version in new[] { AppInfoHelper.VersionString, Older })
        {
            Publish(version);
            var (hasUpdate, message, manifest) = await UpdateService.CheckForUpdatesManuallyAsync();
            Assert.False(hasUpdate);
            Assert.Equal($"You have the latest version installed (v{AppInfoHelper.VersionString}).", message);
            Assert.Equal(version, manifest.Version);
        }

        // With an older version published, the startup check logs no offer but still stores its
        // check date.
        await UpdateService.CheckForUpdatesAsync();
        Assert.Equal(offers, LogCount(OfferDue));
        Assert.True(AppSettings.Values.ContainsKey(LastCheckKey));

        Publish(Newer);
        var found = await UpdateService.CheckForUpdatesManuallyAsync();
        Assert.True(found.HasUpdate);
        // Only a higher version flips the manual check to reporting an update.
        Assert.Equal($"New version v{Newer} available.", found.Message);
    }

    [Fact]
    public async Task TheInstallerIsKeptOnlyWhenItsSizeAndHashMatch()
    {
        var installer = new byte[200_000];
        // Seeded bytes make the 200,000-byte installer the same on every run.
        new Random(7).NextBytes(installer);
        var updates = Path.Combine(AppSettings.LocalDataFolder, "updates");

        // A hash of 64 zeros cannot match, so no path is returned and no file is left in the
        // updates folder.
        var wrongHash = Publish(Newer, installer, sha256: new string('0', 64));
        Assert.Null(await UpdateService.DownloadInstallerAsync(wrongHash, null, null, default));
        Assert.False(File.Exists(Path.Combine(updates, $"PrisarixPlayer_Setup_v{Newer}.exe")));

        // A size one byte over the real length is refused the same way.
        var wrongSize = Publish(Newer, installer, size: installer.Length + 1);
        Assert.Null(await UpdateService.DownloadInstallerAsync(wrongSize, null, null, default));
        Assert.False(File.Exists(Path.Combine(updates, $"PrisarixPlayer_Setup_v{Newer}.exe")));

        // The path returned is the one DownloadAndRunInstallerAsync starts.
        var path = await UpdateService.DownloadInstallerAsync(Publish(Newer, installer), null, null, default);
        Assert.Equal(Path.Combine(updates, $"PrisarixPlayer_Setup_v{Newer}.exe"), path);
        // The kept file holds exactly the bytes served.
        Assert.Equal(installer, File.ReadAllBytes(path));
        File.Delete(path);
    }

    [Fact]
    public void TheSweepRemovesOldAndOutdatedInstallersAndKeepsANewerRecentOne()
    {
        var updates = Path.Combine(AppSettings.LocalDataFolder, "updates");
        Directory.CreateDirectory(updates);
        string Installer(string version, int daysOld)
        {
            var path = Path.Combine(updates, $"PrisarixPlayer_Setup_v{version}.exe");
            File.WriteAllText(path, "x");
            // Backdating the write time gives each installer its age.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }
        var keep = Installer(Newer, daysOld: 1);
        // This version is newer than the running one but eight days old, past the seven-day limit
        // below.
        var old = Installer($"{Current.Major}.{Current.Minor}.{Current.Build + 2}", daysOld: 8);
        var same = Installer(AppInfoHelper.VersionString, daysOld: 0);
        // The same and older versions are expected gone even when fresh, so only the one-day-old
        // newer installer survives.
        var older = Installer(Older, daysOld: 0);

        UpdateService.CleanupOldInstallerDownloads(TimeSpan.FromDays(7));

        Assert.True(File.Exists(keep));
        Assert.False(File.Exists(old));
        Assert.False(File.Exists(same));
        Assert.False(File.Exists(older));
        File.Delete(keep);
    }

    [Fact]
    public async Task WhatsNewIsDueOnceAfterTheFirstStartOfANewVersion()
    {
        var due = LogCount(WhatsNewDue);

        await UpdateService.CheckFirstRunAfterUpdateAsync(); // first start ever: nothing to show
        // The running version is recorded on a first start.
        Assert.Equal(AppInfoHelper.VersionString, AppSettings.Values[LastInstalledKey]?.ToString());
        Assert.Equal(due, LogCount(WhatsNewDue));

        AppSettings.Values.SaveString(LastInstalledKey, Older); // the last start ran an older version
        // A stored version older than the running one makes the dialog due once.
        await UpdateService.CheckFirstRunAfterUpdateAsync();
        Assert.Equal(due + 1, LogCount(WhatsNewDue));
        Assert.Equal(Older, AppSettings.Values[LastInstalledKey]?.ToString()); // not shown here: due again next start

        // Once shown, the running version is recorded and the next start does not show it again.
        AppSettings.Values.SaveString(LastInstalledKey, AppInfoHelper.VersionString);
        // With the stored version equal to the running one, nothing is due.
        await UpdateService.CheckFirstRunAfterUpdateAsync();
        Assert.Equal(due + 1, LogCount(WhatsNewDue));
    }
}
