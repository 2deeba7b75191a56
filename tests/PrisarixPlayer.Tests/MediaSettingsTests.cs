/*
 * Checks DbHelper's per-file settings: custom volume, custom cover art, stereo mode and priority,
 * plus the purge of settings whose file no longer exists. Each setting is held in the test
 * database and has a cached lookup next to its database call. The tests write through one path and
 * read back through the other. They reload the cache with the LoadAll calls to show what the
 * database itself holds.
 */
using VallaTix.Database;
using Xunit;

namespace PrisarixPlayer.Tests;

public class MediaSettingsTests
{
    public MediaSettingsTests() => TestDb.Ensure();

    [Fact]
    public async Task CustomVolumeIsStoredCachedAndRemoved()
    {
        await DbHelper.SetCustomVolume("/v/a.mp4", 35);
        await DbHelper.SetCustomVolume("/v/a.mp4", 60);
        // The upper-case path still finds the entry, so the cached lookup ignores case. The second
        // set replaced 35 with 60.
        Assert.Equal(60, DbHelper.GetCustomVolumeCached("/V/A.MP4"));
        await DbHelper.LoadAllCustomVolumesAsync();
        // After reloading from the database the value is still 60, so the update reached the
        // stored row.
        Assert.Equal(60, await DbHelper.GetCustomVolume("/v/a.mp4"));

        await DbHelper.RemoveCustomVolume("/v/a.mp4");
        Assert.False(DbHelper.HasCustomVolumeCached("/v/a.mp4"));
        Assert.Null(await DbHelper.GetCustomVolume("/v/a.mp4"));
    }

    [Fact]
    public async Task CustomCoverArtReplacesAndDeletesTheOldImage()
    {
        var first = TestDb.NewFile("covers", "first.jpg");
        var second = TestDb.NewFile("covers", "second.jpg");
        await DbHelper.SetCustomCoverArt("/a/song.mp3", first);
        await DbHelper.SetCustomCoverArt("/a/song.mp3", second);
        // Setting a new cover deletes the image file of the cover it replaces.
        Assert.False(File.Exists(first));

        await DbHelper.LoadAllCustomCoverArtsAsync();
        Assert.Equal(second, DbHelper.GetCustomCoverArt("/a/song.mp3"));
        // Rewrites the stored path of each cover containing "covers" to "covers2" and returns how
        // many rows changed: one here.
        Assert.Equal(1, await DbHelper.RepairCustomCoverArtPathsAsync("covers", "covers2"));
        await DbHelper.LoadAllCustomCoverArtsAsync();
        Assert.Equal(second.Replace("covers", "covers2"), DbHelper.GetCustomCoverArt("/a/song.mp3"));

        await DbHelper.RemoveCustomCoverArt("/a/song.mp3");
        Assert.Null(DbHelper.GetCustomCoverArt("/a/song.mp3"));
    }

    [Fact]
    public async Task StereoModesAreNormalisedAndFallBackToTheFileName()
    {
        // The alias "half-sbs" is stored as SbsLr.
        await DbHelper.SetMediaStereoModeAsync("/v/film.mp4", "half-sbs");
        Assert.Equal(StereoModes.SbsLr, await DbHelper.GetMediaStereoModeAsync("/v/film.mp4"));
        // With nothing stored, "_TB_OU" in the name gives TbOu, and a plain name gives null.
        Assert.Equal(StereoModes.TbOu, DbHelper.GetMediaStereoModeCached("/v/other_TB_OU.mp4"));
        Assert.Null(DbHelper.GetMediaStereoModeCached("/v/plain.mp4"));

        // "over-under" is written straight into the table, with no normalisation. It still comes
        // back as TbOu once the modes are loaded.
        TestDb.Sql("INSERT INTO MediaStereoModeDatas (Path, StereoMode) VALUES ('/v/legacy.mp4', 'over-under');");
        await DbHelper.LoadAllMediaStereoModesAsync();
        Assert.Equal(StereoModes.TbOu, DbHelper.GetMediaStereoModeCached("/v/legacy.mp4"));

        // A saved 2D wins over a name that says SBS.
        await DbHelper.SetMediaStereoModeAsync("/v/x_sbs.mp4", null);
        // A null mode is stored as TwoD and beats the "_sbs" in the name. Once it is removed, the
        // name's SbsLr applies again.
        Assert.Equal(StereoModes.TwoD, DbHelper.GetMediaStereoModeCached("/v/x_sbs.mp4"));
        await DbHelper.RemoveMediaStereoModeAsync("/v/x_sbs.mp4");
        Assert.Equal(StereoModes.SbsLr, DbHelper.GetMediaStereoModeCached("/v/x_sbs.mp4"));
    }

    [Fact]
    public async Task PriorityOfOneIsTheDefaultAndIsNotStored()
    {
        await DbHelper.SetMediaPriority("/v/p.mp4", 3.5);
        // The priority lookup also ignores case in the path.
        Assert.Equal(3.5, await DbHelper.GetMediaPriority("/V/P.MP4"));
        await DbHelper.SetMediaPriority("/v/p.mp4", 1.0);
        // Setting 1.0 removes the stored row rather than storing the default.
        Assert.False((await DbHelper.GetAllMediaPriorities()).ContainsKey("/v/p.mp4"));
        // The cached lookup still returns 1.0 for a path with no stored row.
        Assert.Equal(1.0, DbHelper.GetMediaPriorityCached("/v/p.mp4"));
    }

    [Fact]
    public async Task OrphanStereoAndVolumeRowsArePurged()
    {
        // kept exists on disk, while the "/gone" paths do not, so only their rows should be
        // purged.
        var kept = TestDb.NewFile("aux", "kept.mp4");
        await DbHelper.SetCustomVolume(kept, 10);
        await DbHelper.SetCustomVolume("/gone/v.mp4", 10);
        await DbHelper.SetMediaStereoModeAsync("/gone/s.mp4", StereoModes.SbsRl);

        await DbHelper.PurgeOrphanAuxDataAsync();

        Assert.Null(await DbHelper.GetMediaStereoModeAsync("/gone/s.mp4"));
        // The volume rows are read straight from the table to see which ones the purge removed.
        using var db = new DatabaseContext();
        Assert.Equal(new[] { kept }, db.CustomVolumeDatas.Where(v => v.Path == kept || v.Path == "/gone/v.mp4").Select(v => v.Path));
    }
}
