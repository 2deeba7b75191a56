/*
 * Exercises the media player's list and libVLC playback end to end. TestMedia writes short
 * sine-tone WAV files into fresh folders and turns libVLC events into semaphore counts that the
 * tests await. Open builds a MainMediaPlayer whose list holds the given paths. Until InitializeVlc
 * creates libVLC the current item stays pending, so tests that only move the current item can use
 * paths of files that do not exist. Where the app would queue a move on the UI thread after a
 * track ends, the tests call MoveNext themselves once EndReached is counted. Tests that change
 * shared settings put them back in finally blocks.
 */
using LibVLCSharp.Shared;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using Windows.Media.Playback;
using Xunit;
using Scope = VallaTix.Helpers.AppSettings.PlaybackScope;

namespace PrisarixPlayer.Tests;

/// <summary>Media files the playback tests write, and waits on libVLC's events.</summary>
internal static class TestMedia
{
    /// <summary>
    /// Upper bound for each wait in Next and Until, so an event or condition that never comes fails
    /// the test instead of hanging it.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Makes a new folder under the test database folder, named with the given name plus the first
    /// six hex digits of a new GUID, so runs and tests do not write into one another's files.
    /// </summary>
    public static string NewFolder(string name) =>
        Directory.CreateDirectory(Path.Combine(TestDb.Folder, name + "-" + Guid.NewGuid().ToString("N")[..6])).FullName;

    /// <summary>A mono 16-bit PCM WAV of a 440 Hz tone, <paramref name="ms"/> long.</summary>
    public static string Wav(string folder, string name, int ms = 300)
    {
        // At 8000 samples a second the default 300 ms gives 8000 × 300 / 1000 = 2400 samples,
        // which is 4800 data bytes at two bytes each.
        const int rate = 8000;
        int samples = rate * ms / 1000;
        var path = Path.Combine(folder, name);
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size counts the 36 bytes from the WAVE tag through the data chunk header plus
        // the sample bytes: for 300 ms, 36 + 4800 = 4836.
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
        // A 16-byte fmt chunk: format 1 (PCM), one channel, 8000 Hz, byte rate 8000 × 2 = 16000,
        // block align 2 and 16 bits per sample.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        // Each sample is sin(2π·440·i/8000) scaled by 6000, well inside the ±32767 range of a
        // short, so the cast cannot overflow.
        for (int i = 0; i < samples; i++) w.Write((short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 6000));
        return path;
    }

    /// <summary>Counts a player's events as libVLC raises them on its own thread.</summary>
    public static SemaphoreSlim Count(Action<EventHandler<EventArgs>> subscribe)
    {
        // Starts at zero and each raised event adds one, so each Next consumes one event and
        // events that fire before the test waits are not lost.
        var seen = new SemaphoreSlim(0);
        subscribe((_, _) => seen.Release());
        return seen;
    }

    /// <summary>
    /// Awaits one counted event and fails the test if none arrives within Timeout.
    /// </summary>
    public static async Task Next(this SemaphoreSlim seen) => Assert.True(await seen.WaitAsync(Timeout), "libVLC event did not come");

    /// <summary>
    /// Polls the condition every 20 ms and fails once Timeout has passed; used for libVLC state
    /// such as Time or State that is read rather than counted.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "condition not reached");
            await Task.Delay(20);
        }
    }
}

public class PlaybackTests
{
    /// <summary>
    /// Every test runs against the database that TestDb prepares.
    /// </summary>
    public PlaybackTests() => TestDb.Ensure();

    /// <summary>
    /// Wraps each path in a Video and a FluentPlaybackItem, keeping the given order.
    /// </summary>
    private static List<FluentPlaybackItem> Items(params string[] paths) =>
        paths.Select(p => new FluentPlaybackItem(new Video(p))).ToList();

    /// <summary>A player whose list holds <paramref name="paths"/> from <paramref name="start"/> (what SetNewSource and ApplyPendingVlcPlayback do).</summary>
    private static async Task<MainMediaPlayer> Open(int start, params string[] paths)
    {
        var player = new MainMediaPlayer();
        await player.CurrentPlaybackList.PrepareItems(Items(paths), start);
        // Without a prior InitializeVlc this leaves the start item pending rather than loaded.
        await player.ApplyPendingVlcPlayback();
        return player;
    }

    [Fact]
    public async Task AListWaitsForTheVideoSurfaceThenPlaysThroughInOrder()
    {
        var dir = TestMedia.NewFolder("play");
        string a = TestMedia.Wav(dir, "a.wav"), b = TestMedia.Wav(dir, "b.wav");
        var player = await Open(0, a, b);
        var list = player.CurrentPlaybackList;
        try
        {
            list.RepeatMode = RepeatMode.None;
            Assert.Equal(a, list.CurrentItemPath);
            // libVLC does not exist yet, so the item is current in the list but no media is
            // loaded.
            Assert.Null(list.CurrentMediaPath);

            // ShellPage's VideoView Initialized: libVLC is made, then the waiting item starts.
            player.InitializeVlc(Array.Empty<string>());
            // Subscribes before starting playback so the first EndReached is counted even if the
            // 300 ms tone ends quickly.
            var ends = TestMedia.Count(h => list.VlcPlayer.EndReached += h);
            await player.StartPendingVlcPlayback();
            Assert.Equal(a, list.CurrentMediaPath);

            player.SetPlaybackRate(2);
            Assert.Equal(2f, list.VlcPlayer.Rate);
            // Rate 2 is applied as asked; the test expects the rate to end at 4 after requests of
            // 10 and then 0.
            player.SetPlaybackRate(10);
            player.SetPlaybackRate(0);
            Assert.Equal(4f, list.VlcPlayer.Rate);

            // MP_EndReached queues this move on the UI thread; there is none here, so the test makes it.
            await ends.Next();
            await list.MoveNext(MediaPlaybackItemChangedReason.EndOfStream);
            Assert.Equal(b, list.CurrentMediaPath);
            // Only the new current item carries the playing flag.
            Assert.True(list.CurrentItem!.IsCurrentPlaying);
            Assert.False(list.Items[0].IsCurrentPlaying);

            await ends.Next();
            // At the last item with RepeatMode None the list stays on b and the player is no
            // longer playing.
            await list.MoveNext(MediaPlaybackItemChangedReason.EndOfStream);
            Assert.Equal(b, list.CurrentItemPath);
            Assert.False(list.VlcPlayer.IsPlaying);
        }
        finally
        {
            // Disposing the list releases its libVLC player even when an assertion fails.
            list.Dispose();
        }
    }

    [Fact]
    public async Task NextAndPreviousKeepToThePlaybackScope()
    {
        // Without libVLC the list only moves its current item, so the files need not exist.
        string a = "/m/a.wav", p1 = "/m/p1.jpg", v = "/m/v.mp4", p2 = "/m/p2.png", b = "/m/b.wav";
        var list = (await Open(0, a, p1, v, p2, b)).CurrentPlaybackList;
        // Local helpers move one step in the given scope and return the path the list lands on.
        async Task<string?> Next(Scope scope) { await list.MoveNext(MediaPlaybackItemChangedReason.AppRequested, scope); return list.CurrentItemPath; }
        async Task<string?> Previous(Scope scope) { await list.MovePrevious(MediaPlaybackItemChangedReason.AppRequested, scope); return list.CurrentItemPath; }

        // Items are a audio, p1 image, v video, p2 image, b audio. From a, AudioVideo passes over
        // both images: v, then b, then wraps to a.
        Assert.Equal(v, await Next(Scope.AudioVideo));
        Assert.Equal(b, await Next(Scope.AudioVideo));
        Assert.Equal(a, await Next(Scope.AudioVideo));
        // SameType from the audio item a reaches the next audio item b, passing over the video v.
        Assert.Equal(b, await Next(Scope.SameType));
        // WholeList visits every item: from b it wraps to a, then goes to p1.
        Assert.Equal(a, await Next(Scope.WholeList));
        Assert.Equal(p1, await Next(Scope.WholeList));
        // From the image p1, SameType goes to the next image p2.
        Assert.Equal(p2, await Next(Scope.SameType));
        // With an image current, the test expects AudioVideo to move among the images: back from
        // p2 to p1, then wrapping back to p2.
        Assert.Equal(p1, await Previous(Scope.AudioVideo));
        Assert.Equal(p2, await Previous(Scope.AudioVideo));

        // v is the only video, so SameType from it lands on v again in both directions.
        await list.MoveToItem(list.Items[2]);
        Assert.Equal(v, await Next(Scope.SameType));
        Assert.Equal(v, await Previous(Scope.SameType));
    }

    [Fact]
    public async Task AnEndedItemMovesOnAsTheRepeatModeAndSettingsSay()
    {
        // Items are a audio, p image, b audio; with SameType an ended a skips p and goes to b.
        string a = "/m/a.wav", p = "/m/p.jpg", b = "/m/b.wav";
        var list = (await Open(0, a, p, b)).CurrentPlaybackList;
        var reasons = new List<MediaPlaybackItemChangedReason>();
        list.CurrentItemChanged += (_, e) => reasons.Add(e.Reason);
        Task Ended() => list.MoveNext(MediaPlaybackItemChangedReason.EndOfStream);
        try
        {
            AppSettings.MediaScope = Scope.SameType;
            list.RepeatMode = RepeatMode.None;
            await Ended();
            Assert.Equal(b, list.CurrentItemPath);
            // b is the last audio item and RepeatMode None keeps the list there.
            await Ended();
            Assert.Equal(b, list.CurrentItemPath);

            // RepeatMode All wraps from b back to a.
            list.RepeatMode = RepeatMode.All;
            await Ended();
            Assert.Equal(a, list.CurrentItemPath);

            // RepeatMode One keeps a and raises CurrentItemChanged once, with reason EndOfStream.
            list.RepeatMode = RepeatMode.One;
            reasons.Clear();
            await Ended();
            Assert.Equal(a, list.CurrentItemPath);
            Assert.Equal(new[] { MediaPlaybackItemChangedReason.EndOfStream }, reasons);

            list.RepeatMode = RepeatMode.All;
            // With Autoplay off an ended item does not move on, even under RepeatMode All.
            AppSettings.Autoplay = false;
            await Ended();
            Assert.Equal(a, list.CurrentItemPath);
        }
        finally
        {
            // Restores the shared settings so later tests see the values they assume.
            AppSettings.MediaScope = Scope.WholeList;
            AppSettings.Autoplay = true;
            list.RepeatMode = RepeatMode.None;
        }
    }

    [Fact]
    public async Task ShufflePlaysEachItemOnceARoundAndPreviousRetracesIt()
    {
        var list = (await Open(0, "/m/1.wav", "/m/2.wav", "/m/3.wav", "/m/4.wav")).CurrentPlaybackList;
        // Four items and three moves: the test expects no item to repeat within the round.
        list.ShuffleEnabled = true;
        var order = new List<string?> { list.CurrentItemPath };
        for (int i = 0; i < 3; i++)
        {
            await list.MoveNext(MediaPlaybackItemChangedReason.AppRequested, transport: true);
            order.Add(list.CurrentItemPath);
        }
        Assert.Equal(4, order.Distinct().Count());

        // Walks back from order[2] to order[0], each previous move returning to the item played
        // before it.
        for (int i = 2; i >= 0; i--)
        {
            await list.MovePrevious(MediaPlaybackItemChangedReason.AppRequested, transport: true);
            Assert.Equal(order[i], list.CurrentItemPath);
        }

        // Every item has played: a new round starts.
        await list.MoveNext(MediaPlaybackItemChangedReason.AppRequested, transport: true);
        // Back at the first item, the next move lands on one of the three items that followed it
        // rather than on the start item.
        Assert.Contains(list.CurrentItemPath, order.Skip(1));
    }

    [Fact]
    public async Task AnOpenedFileTakesInTheMediaOfItsFolderAroundIt()
    {
        var dir = TestMedia.NewFolder("folder");
        // d.txt is not a media file, .e.wav starts with a dot and f.wav is in the excluded list,
        // so only three files should be listed.
        foreach (var name in new[] { "a.mp4", "B.jpg", "c.wav", "d.txt", ".e.wav", "f.wav" })
            File.WriteAllText(Path.Combine(dir, name), "x");
        string opened = Path.Combine(dir, "c.wav"), excluded = Path.Combine(dir, "f.wav");

        var paths = MainMediaPlayer.ListFolderMedia(dir, opened, new List<ExcludedPathData> { new() { Path = excluded } });
        // The expected order a.mp4, B.jpg, c.wav puts B between a and c, so names are sorted
        // without regard to case; an ordinal sort would put B first.
        Assert.Equal(new[] { "a.mp4", "B.jpg", "c.wav" }, paths.Select(Path.GetFileName));

        var player = await Open(0, opened);
        var list = player.CurrentPlaybackList;
        // While the opened file is current, merging returns true each time, adds no duplicates and
        // keeps the opened file current.
        Assert.True(player.MergeFolderItems(opened, paths));
        Assert.True(player.MergeFolderItems(opened, paths));
        Assert.Equal(paths, list.Items.Select(i => i.FilePath));
        Assert.Equal(opened, list.CurrentItemPath);

        // Once another item is current, the merge returns false and the three items stay as they
        // are.
        await list.MoveNext(MediaPlaybackItemChangedReason.AppRequested, Scope.WholeList);
        Assert.False(player.MergeFolderItems(opened, paths));
        Assert.Equal(3, list.Items.Count);
    }

    [Fact]
    public async Task AnItemOpenedFromTheLibraryPlaysAmongTheLibrarysLocalItems()
    {
        // What TrainView.OpenVideoAsync hands the player for a video clicked in the Library (its shown items).
        var clip = new Video("/lib19/b.mp4");
        // The web address is dropped; the local files keep their order and the clicked Video
        // instance becomes the current item.
        var shown = new List<Video> { new("/lib19/a.wav"), clip, new("https://youtu.be/dQw4w9WgXcQ"), new("/lib19/c.jpg") };
        var player = new MainMediaPlayer();
        await player.SetNewSource(shown, clip);
        await player.ApplyPendingVlcPlayback();
        var list = player.CurrentPlaybackList;

        Assert.Equal(new[] { "/lib19/a.wav", "/lib19/b.mp4", "/lib19/c.jpg" }, list.Items.Select(i => i.FilePath));
        Assert.Same(clip, list.CurrentItem!.MyVideo);
        // From b the next WholeList item is c.jpg, since the address no longer sits between them.
        await list.MoveNext(MediaPlaybackItemChangedReason.AppRequested, Scope.WholeList);
        Assert.Equal("/lib19/c.jpg", list.CurrentItemPath);
    }

    [Fact]
    public async Task SeekPauseAndStopKeepThePosition()
    {
        var dir = TestMedia.NewFolder("seek");
        var player = new MainMediaPlayer();
        var list = player.CurrentPlaybackList;
        player.InitializeVlc(Array.Empty<string>());
        var vlc = list.VlcPlayer;
        var playing = TestMedia.Count(h => vlc.Playing += h);
        var paused = TestMedia.Count(h => vlc.Paused += h);
        try
        {
            // A 20000 ms tone, long enough for the 6000 ms seek and the pause to happen before it
            // ends.
            await list.PrepareItems(Items(TestMedia.Wav(dir, "long.wav", 20000)), 0);
            await player.ApplyPendingVlcPlayback();
            await playing.Next();

            list.SeekToMilliseconds(6000);
            // Polls Time until it reaches 6000 rather than assuming the seek takes effect at once.
            await TestMedia.Until(() => vlc.Time >= 6000);
            player.Pause();
            await paused.Next();
            long at = vlc.Time;
            Assert.True(at >= 6000);

            // Resuming from pause continues from the paused time, never earlier.
            list.ResumeCurrent();
            await playing.Next();
            Assert.True(vlc.Time >= at);

            // After Stop, resuming is expected to return to the saved position rather than restart
            // at zero; the test waits for Time to advance before comparing.
            list.Stop();
            list.ResumeCurrent();
            await playing.Next();
            await TestMedia.Until(() => vlc.Time > 0);
            Assert.True(vlc.Time >= at);
        }
        finally
        {
            list.Dispose();
        }
    }

    [Fact]
    public async Task AnItemsOwnVolumeIsAppliedWhenItPlaysAgain()
    {
        var dir = TestMedia.NewFolder("volume");
        string a = TestMedia.Wav(dir, "a.wav"), b = TestMedia.Wav(dir, "b.wav");
        // 80 is the global slider volume; b has its own stored volume of 30 that should win while
        // b plays.
        AppSettings.SaveVolume(80);
        await DbHelper.SetCustomVolume(b, 30);
        var player = new MainMediaPlayer();
        var list = player.CurrentPlaybackList;
        player.InitializeVlc(Array.Empty<string>());
        var vlc = list.VlcPlayer;
        // Read once the item has played to its end: around a start libVLC may be making its audio output anew.
        async Task<int> Applied()
        {
            await TestMedia.Until(() => vlc.State == VLCState.Ended);
            return vlc.Volume;
        }
        try
        {
            await list.PrepareItems(Items(a, b), 0);
            await player.ApplyPendingVlcPlayback();
            // a has no stored volume, so it plays at the global 80, converted to libVLC's scale.
            Assert.Equal(AppSettings.SliderToLibvlcVolume(80), await Applied());

            await list.MoveNext(MediaPlaybackItemChangedReason.AppRequested, Scope.WholeList);
            // SliderVolume reports b's own value on the slider scale, before conversion.
            Assert.Equal(30, player.SliderVolume);
            Assert.Equal(AppSettings.SliderToLibvlcVolume(30), await Applied());
            // Moving back to a restores the global volume, and returning to b applies 30 again.
            await list.MovePrevious(MediaPlaybackItemChangedReason.AppRequested, Scope.WholeList);
            Assert.Equal(AppSettings.SliderToLibvlcVolume(80), await Applied());
            await list.MoveNext(MediaPlaybackItemChangedReason.AppRequested, Scope.WholeList);
            Assert.Equal(AppSettings.SliderToLibvlcVolume(30), await Applied());

            // The volume dialog and the context menu change it, then ask for it again.
            await DbHelper.SetCustomVolume(b, 50);
            // Reapplying for a path other than the current item's leaves the volume at b's 30.
            player.ReapplyVolumeForPath(a);
            Assert.Equal(AppSettings.SliderToLibvlcVolume(30), await Applied());
            player.ReapplyVolumeForPath(b);
            Assert.Equal(AppSettings.SliderToLibvlcVolume(50), await Applied());
            // With b's stored volume removed, reapplying falls back to the global 80.
            await DbHelper.RemoveCustomVolume(b);
            player.ReapplyVolumeForPath(b);
            Assert.Equal(AppSettings.SliderToLibvlcVolume(80), await Applied());
        }
        finally
        {
            // Removes b's stored volume so it cannot carry over into other tests.
            await DbHelper.RemoveCustomVolume(b);
            list.Dispose();
        }
    }

    [Fact]
    public void TheVolumeSliderMapsToLibvlcOnACubeRootCurveUpTo125()
    {
        // Inputs out of range clamp: -5 gives 0 and 300 gives 125.
        Assert.Equal(0, AppSettings.SliderToLibvlcVolume(-5));
        // On the curve below 100: (8 / 100)^(1/3) ≈ 0.431, times 100 ≈ 43. The test expects 100
        // and 120 to map to themselves.
        Assert.Equal(43, AppSettings.SliderToLibvlcVolume(8));
        Assert.Equal(100, AppSettings.SliderToLibvlcVolume(100));
        Assert.Equal(120, AppSettings.SliderToLibvlcVolume(120));
        Assert.Equal(125, AppSettings.SliderToLibvlcVolume(300));
        // Across the slider range the mapping must never decrease, and mapping back must land
        // within one step of the slider value.
        for (int slider = 0; slider <= 125; slider++)
        {
            int libvlc = AppSettings.SliderToLibvlcVolume(slider);
            Assert.True(libvlc >= AppSettings.SliderToLibvlcVolume(slider - 1));
            Assert.InRange(AppSettings.LibvlcToSliderVolume(libvlc), slider - 1, slider + 1);
        }
    }

    [Fact]
    public async Task SwitchingModesClearsTheVideoListAndTheMusicQueue()
    {
        var dir = TestMedia.NewFolder("reset");
        string a = TestMedia.Wav(dir, "a.wav"), b = TestMedia.Wav(dir, "b.wav");
        // Fills the shared video player from item 1 and the music service's queue, so the reset
        // has both to clear.
        var video = MediaHelper.MyMediaPlayer.CurrentPlaybackList;
        await video.PrepareItems(Items(a, b), 1);
        await video.ApplyPendingItems();
        var music = MusicPlayerService.Current;
        music.PlayQueue(new[] { new Video(a), new Video(b) });

        MediaSessionReset.ResetForModeSwitch();

        Assert.Empty(video.Items);
        Assert.Null(video.CurrentItem);
        Assert.Empty(music.Queue);
        Assert.Null(music.CurrentTrack);
        Assert.False(music.HasActiveSession);
    }

    [Fact]
    public async Task IdleModeReleasesMemoryOnceAfterItsDelay()
    {
        // Counts matching log lines before and after, since the log may already hold lines from
        // earlier runs.
        var log = Path.Combine(AppSettings.LocalDataFolder, "perf.log");
        int Lines(string text) => File.Exists(log) ? File.ReadAllLines(log).Count(l => l.Contains(text)) : 0;
        int on = Lines("IdleMemory: idle ON"), off = Lines("IdleMemory: idle OFF");

        IdleMemoryService.EnterIdle();
        Assert.True(IdleMemoryService.IsIdle);
        // Exits at once and enters again: the test expects just one new ON line, so an entry whose
        // idle ends before the delay passes logs no ON.
        IdleMemoryService.ExitIdle();
        IdleMemoryService.EnterIdle();
        await TestMedia.Until(() => Lines("IdleMemory: idle ON") > on);
        // Waits a little longer so that a second, late ON line would be caught.
        await Task.Delay(100);
        Assert.Equal(on + 1, Lines("IdleMemory: idle ON"));

        IdleMemoryService.ExitIdle();
        Assert.False(IdleMemoryService.IsIdle);
        // Each ExitIdle writes an OFF line, including the one that ended idle before its delay had
        // passed.
        Assert.Equal(off + 2, Lines("IdleMemory: idle OFF"));
    }
}
