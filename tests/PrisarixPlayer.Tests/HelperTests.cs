/*
 * Checks FileHelper's extension-based media classification and duration text, and the history list
 * that FileHelper.AddToHistory and HistoryStore keep under the AppSettings history limit and
 * switch.
 */
using VallaTix.Helpers;
using Xunit;

namespace PrisarixPlayer.Tests;

public class HelperTests
{
    [Fact]
    public void MediaTypesAreToldByExtensionAndWebUrlsAreNotFiles()
    {
        Assert.True(FileHelper.IsVideoPath("/m/Clip.MKV"));
        Assert.True(FileHelper.IsAudioPath("/m/song.flac"));
        Assert.True(FileHelper.IsImagePath("/m/photo.JPEG"));
        Assert.False(FileHelper.IsSupportedMediaPath("/m/notes.txt"));
        Assert.False(FileHelper.IsVideoPath("https://example.com/clip.mp4"));
        // Video and audio extensions do not overlap, and the full set's count equals the sum of
        // the three sets.
        Assert.Empty(FileHelper.VideoFileTypes.Intersect(FileHelper.AudioFileTypes));
        Assert.Equal(FileHelper.VideoFileTypes.Count + FileHelper.AudioFileTypes.Count + FileHelper.ImageFileTypes.Count,
            FileHelper.AllMediaFileTypes.Count);
        Assert.Equal("1:05", FileHelper.FormatDurationText(TimeSpan.FromSeconds(65)));
        // Hours appear only from one hour up: 3605 s gives "1:00:05".
        Assert.Equal("1:00:05", FileHelper.FormatDurationText(TimeSpan.FromSeconds(3605)));
    }

    [Fact]
    public void HistoryKeepsTheNewestPlayFirstOnceAndWithinItsLimit()
    {
        AppSettings.HistoryMaxEntries = 3;
        // With a limit of 3: a; b,a; c,b,a; then "/H/A.MP4" replaces a at the front (A,c,b); then
        // d pushes b out, leaving d,A,c.
        foreach (var p in new[] { "/h/a.mp4", "/h/b.mp4", "/h/c.mp4", "/H/A.MP4", "/h/d.mp4" })
            FileHelper.AddToHistory(p);
        Assert.Equal(new[] { "/h/d.mp4", "/H/A.MP4", "/h/c.mp4" }, HistoryStore.GetPaths());

        Assert.True(HistoryStore.Remove("/h/c.mp4"));
        // While history is disabled the add of e is ignored, so only the removal of c changes the
        // list.
        AppSettings.HistoryEnabled = false;
        FileHelper.AddToHistory("/h/e.mp4");
        AppSettings.HistoryEnabled = true;
        Assert.Equal(new[] { "/h/d.mp4", "/H/A.MP4" }, HistoryStore.GetPaths());
    }
}
