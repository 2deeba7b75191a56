using Microsoft.EntityFrameworkCore;
using VallaTix.Database;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PrisarixPlayer.Tests;

/// <summary>One temp SQLite database for the test run, its schema made as App makes it.</summary>
public static class TestDb
{
    /// <summary>
    /// Created once per test run; every database, file and log folder of the run sits under it.
    /// </summary>
    public static readonly string Folder = Directory.CreateTempSubdirectory("prisarix-tests-").FullName;

    /// <summary>LocalApplicationData (settings, logs) maps to $XDG_DATA_HOME on Linux: a temp folder for the run.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTempAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("prisarix-data-").FullName);

    /// <summary>
    /// Off Windows, a WinRT call (StorageFolder, StorageFile, ...) that the program makes and catches leaves a
    /// half-made WinRT.WinRTModule behind (its COM set-up has no library here) whose finalizer then calls that
    /// library and takes the test host down at the next garbage collection. One module that is never finalized
    /// stands in its place: WinRT calls still throw as before.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void KeepWinRTModuleFinalizerOff()
    {
        // On Windows the real module is used as is.
        if (OperatingSystem.IsWindows()) return;
        var type = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule");
        var instance = type?.GetField("_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // Nothing to do when the field is not there or a module already exists.
        if (instance == null || instance.GetValue(null) != null) return;
        // Made without running its constructor, so the COM set-up never runs for it.
        var module = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        // Its finalizer never runs, so no collection can reach the missing library through it.
        GC.SuppressFinalize(module);
        instance.SetValue(null, module);
    }

    /// <summary>
    /// Runs once, before the first use of any member, so every test sees the same migrated schema.
    /// </summary>
    static TestDb()
    {
        // Set before the first context is made, so every DatabaseContext in the run opens this
        // file.
        DatabaseContext.DatabasePath = Path.Combine(Folder, "FVPDatabase5.db");
        using var context = new DatabaseContext();
        context.Database.Migrate();
        context.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
        // "IF NOT EXISTS" lets this run even when the migrations already made the table.
        context.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS CustomVolumeDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Volume INTEGER);");
        // The tables App adds outside the migrations, made in the same order as there.
        DbHelper.EnsurePlaylistGroupTables(context);
        DbHelper.EnsureCustomCoverArtTable(context);
        DbHelper.EnsureMediaStereoModeTable(context);
        DbHelper.EnsureMissingMediaLogTable(context);
        DbHelper.MigrateLegacyPlaylistNames(context);
    }

    /// <summary>
    /// Empty on purpose: calling it is enough to make the static constructor run.
    /// </summary>
    public static void Ensure() { }

    /// <summary>A file that exists on disk, under a fresh folder of the test run.</summary>
    public static string NewFile(string folder, string name)
    {
        var dir = Path.Combine(Folder, folder);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "x");
        return path;
    }

    public static void Sql(string sql)
    {
        using var context = new DatabaseContext();
        context.Database.ExecuteSqlRaw(sql);
    }
}
