using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using VallaTix.Database;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace VallaTix.Helpers;

/// <summary>
/// Manages Private mode: the per-mode database (normal vs private), the
/// Private-mode password, and switching or restarting into the other mode.
/// </summary>
public static class PrivacyManager
{
    const string SaltKey = "PrivatePasswordSalt";
    const string HashKey = "PrivatePasswordHash";
    const int Pbkdf2Iterations = 100_000;
    /// <summary>Hands the password to the restarted process through its environment, which process lists and tools don't show, unlike its command line.</summary>
    internal const string PasswordVariable = "PRISARIX_PRIVATE_PASSWORD";

    /// <summary>Incremented every time the mode is switched.</summary>
    public static int ModeEpoch { get; private set; }

    /// <summary>True when this process is running in Private mode.</summary>
    public static bool IsPrivate { get; private set; }

    public static event Action? ModeChanged;

    /// <summary>The active per-mode database file path. Normal mode uses
    /// FVPDatabase5.db, Private mode uses FVPDatabase5.private.db — same
    /// folder (LocalDataFolder).</summary>
    public static string ActiveDatabasePath => Path.Combine(
        AppSettings.LocalDataFolder,
        IsPrivate ? "FVPDatabase5.private.db" : "FVPDatabase5.db");

    /// <summary>True once a Private-mode password has been set.</summary>
    public static bool IsPasswordConfigured
    {
        get
        {
            return AppSettings.Values.TryGetValue(SaltKey, out _)
                && AppSettings.Values.TryGetValue(HashKey, out _);
        }
    }

    public static void SetPassword(string password)
    {
        if (string.IsNullOrEmpty(password)) return;
        var salt = new byte[16];
        RandomNumberGenerator.Fill(salt);
        AppSettings.Values.SaveString(SaltKey, Convert.ToBase64String(salt));
        AppSettings.Values.SaveString(HashKey, Convert.ToBase64String(HashPassword(password, salt)));
    }

    public static bool VerifyPassword(string password)
    {
        if (string.IsNullOrEmpty(password)) return false;
        if (!AppSettings.Values.TryGetValue(SaltKey, out var s)) return false;
        if (!AppSettings.Values.TryGetValue(HashKey, out var h)) return false;
        try
        {
            var salt = Convert.FromBase64String(s.ToString()!);
            var expected = Convert.FromBase64String(h.ToString()!);
            var computed = HashPassword(password, salt);
            return CryptographicOperations.FixedTimeEquals(expected, computed);
        }
        catch { return false; }
    }

    /// <summary>Switches this process into Private mode and reloads the
    /// per-mode database and the services that depend on it.</summary>
    public static async Task EnterPrivateAsync()
    {
        if (IsPrivate) return;
        IsPrivate = true;
        await SwitchModeAsync();
    }

    public static async Task ExitPrivateAsync()
    {
        if (!IsPrivate) return;
        IsPrivate = false;
        await SwitchModeAsync();
    }

    /// <summary>Deletes the private database (with its WAL/SHM siblings) and
    /// the private history file and clears the stored password, so the next
    /// private-mode launch starts clean. The normal database is left as it
    /// was.</summary>
    public static void ResetPrivateZone()
    {
        try
        {
            if (IsPrivate) ExitPrivateAsync().GetAwaiter().GetResult();
            // Release the pooled connections: they keep the private database and its WAL/SHM open.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            var privDb = Path.Combine(AppSettings.LocalDataFolder, "FVPDatabase5.private.db");
            TryDelete(privDb);
            TryDelete(privDb + "-wal");
            TryDelete(privDb + "-shm");
            TryDelete(Path.Combine(AppSettings.LocalDataFolder, "history.private.json"));
            AppSettings.Values.Remove(SaltKey);
            AppSettings.Values.Remove(HashKey);
            AppSettings.Save();
            ModeChanged?.Invoke();
        }
        catch (Exception ex) { Services.StartupDiagnostics.Log("Private zone reset failed", ex); }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>Starts this executable again in Private or Normal mode.
    /// Returns false if the process couldn't start.</summary>
    public static bool RestartInMode(bool privateMode, string? password)
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path))
            {
                Services.StartupDiagnostics.Log("RestartInMode: no exe path available", null);
                return false;
            }
            var psi = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal };
            psi.ArgumentList.Add("--after-mode-switch");
            if (privateMode)
            {
                psi.ArgumentList.Add("--private");
                if (!string.IsNullOrEmpty(password))
                {
                    psi.Environment[PasswordVariable] = password;
                }
            }
            System.Diagnostics.Process.Start(psi);
            Services.StartupDiagnostics.Log($"RestartInMode: relaunching in {(privateMode ? "private" : "normal")}", null);
            return true;
        }
        catch (Exception ex)
        {
            Services.StartupDiagnostics.Log("RestartInMode failed", ex);
            return false;
        }
    }

    static async Task SwitchModeAsync()
    {
        DatabaseContext.DatabasePath = ActiveDatabasePath;

        try
        {
            // Make sure the database folder exists.
            var dir = Path.GetDirectoryName(DatabaseContext.DatabasePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Plain file copy as a backup of the database before it is opened.
            var bakPath = DatabaseContext.DatabasePath;
            if (File.Exists(bakPath))
            {
                try { File.Copy(bakPath, bakPath + ".bak", true); } catch { }
            }

            // One context for migrate and per-mode seeding.
            using (var seedUow = new DatabaseContext())
            {
                seedUow.Database.Migrate();
                try
                {
                    seedUow.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
                    seedUow.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS CustomVolumeDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Volume INTEGER);");
                    DbHelper.EnsurePlaylistGroupTables(seedUow);
                    DbHelper.EnsureCustomCoverArtTable(seedUow);
                    DbHelper.MigrateLegacyPlaylistNames(seedUow);
                }
                catch { }
            }

            // A private database starts as an empty library, so purge the
            // file-search index before anything searches.
            if (IsPrivate)
                await DbHelper.PurgeLibraryIndexWhenNoRootsAsync();

            await PlaylistDefaults.EnsureDefaultsAsync();
            await DbHelper.LoadAllCustomVolumesAsync();
            await DbHelper.LoadAllCustomCoverArtsAsync();
        }
        catch (Exception ex)
        {
            Services.StartupDiagnostics.Log("Private mode switch failed", ex);
        }

        HomeSections.EnsureModeInitialized();
        ModeEpoch++;
        Services.LibraryCache.Current.Reset();
        Services.LibraryCache.Current.EnsureLoadedAsync();
        // Recreate the long-lived services that hold on to the previous
        // mode's database.
        Helpers.MediaSessionReset.ResetForModeSwitch();
        ModeChanged?.Invoke();
    }

    static byte[] HashPassword(string password, byte[] salt)
    {
        using var pbkdf = new Rfc2898DeriveBytes(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256);
        return pbkdf.GetBytes(32);
    }
}
