/*
 * Drives the program's music player, MusicPlayerService.Current, over WAV files that TestMedia
 * writes into fresh folders. It checks the queue, the transport controls, shuffle and repeat,
 * queue editing, saving the queue as a playlist, playing saved playlists, volume handling and
 * track display. The same player instance serves every test, so Player() resets it first and each
 * test ends with ClearQueue. libVLC works on its own threads: tests wait for its events through
 * TestMedia.Count, or poll its state through TestMedia.Until, before reading that state. Where the
 * program would pass a track's end to the UI thread, the tests call OnTrackEnded themselves.
 */
using LibVLCSharp.Shared;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using VallaTix.ViewModels;
using Xunit;

namespace PrisarixPlayer.Tests;

public class MusicTests
{
    public MusicTests() => TestDb.Ensure();

    /// <summary>The program's music player, emptied, in order, without repeat.</summary>
    private static MusicPlayerService Player()
    {
        // The same instance serves the whole program. Queue, shuffle, repeat and mute are reset so
        // one test's settings do not reach the next.
        var player = MusicPlayerService.Current;
        player.ClearQueue();
        player.ShuffleEnabled = false;
        player.RepeatMode = RepeatMode.None;
        player.IsMuted = false;
        return player;
    }

    private static List<Video> Tracks(string folder, params string[] names) =>
        names.Select(n => new Video(TestMedia.Wav(folder, n))).ToList();

    /// <summary>
    /// The file libVLC actually has loaded, taken from its media MRL as a local path. Null when no
    /// media is loaded.
    /// </summary>
    private static string? Playing(MusicPlayerService player) => player._player.Media is { } media ? new Uri(media.Mrl).LocalPath : null;

    /// <summary>
    /// The queue's paths in queue order.
    /// </summary>
    private static List<string> Paths(MusicPlayerService player) => player.Queue.Select(v => v.Path!).ToList();

    [Fact]
    public async Task PlayingAudioItemsFromAListStartsTheQueueWhenItIsEmpty()
    {
        var tracks = Tracks(TestMedia.NewFolder("play-or-add"), "a.wav", "b.wav");
        var player = Player();

        // Images and videos are not queued; with nothing queued the items play at once (no question asked).
        await MusicQueueLauncher.PlayOrAddAsync(tracks.Append(new Video("/m/photo.jpg")), "Rail", null);

        // The photo is left out: only the two WAV files are queued, and the first one is current.
        Assert.Equal(tracks.Select(t => t.Path), Paths(player));
        Assert.Same(tracks[0], player.CurrentTrack);
        player.ClearQueue();
    }

    [Fact]
    public async Task AQueuePlaysInOrderAndAnEndedTrackMovesOnAsTheRepeatModeSays()
    {
        var tracks = Tracks(TestMedia.NewFolder("queue"), "1.wav", "2.wav", "3.wav");
        var player = Player();
        // Counts EndReached events, so the test can wait for each track to finish before moving
        // on.
        var ends = TestMedia.Count(h => player._player.EndReached += h);

        player.PlayQueue(tracks);
        Assert.Same(tracks[0], player.CurrentTrack);
        Assert.True(player.IsPlaying);
        // Each pass waits for the current track to end and then moves on: i = 1 plays the second
        // track and i = 2 the third. libVLC's loaded file follows the index each time.
        for (int i = 1; i < 3; i++)
        {
            // EndReached hands this to the UI thread's queue; there is none here, so the test makes it.
            await ends.Next();
            player.OnTrackEnded();
            Assert.Equal(i, player.CurrentIndex);
            Assert.Equal(tracks[i].Path, Playing(player));
        }

        await ends.Next();
        player.OnTrackEnded();
        // After the last track with repeat off, the third track stays current and playback stops.
        Assert.Same(tracks[2], player.CurrentTrack);
        Assert.False(player.IsPlaying);

        player.RepeatMode = RepeatMode.All;
        // With RepeatMode.All, ending the last track wraps round to the first. No wait is needed
        // first, because playback already stopped above.
        player.OnTrackEnded();
        Assert.Same(tracks[0], player.CurrentTrack);

        // With RepeatMode.One, the first track is played again when it ends instead of moving on.
        player.RepeatMode = RepeatMode.One;
        await ends.Next();
        player.OnTrackEnded();
        Assert.Same(tracks[0], player.CurrentTrack);
        Assert.Equal(tracks[0].Path, Playing(player));
        Assert.True(player.IsPlaying);
        player.ClearQueue();
    }

    [Fact]
    public async Task APlaylistPlayedInMusicGoesOnFromItsFirstTrackAfterItsLast()
    {
        // A random suffix keeps the list name unique in the shared database.
        var list = "Loop " + Guid.NewGuid().ToString("N")[..6];
        foreach (var track in Tracks(TestMedia.NewFolder("loop"), "a.wav", "b.wav"))
            await DbHelper.AddToPlaylist(list, track.Path!);
        var player = Player();
        var ends = TestMedia.Count(h => player._player.EndReached += h);
        try
        {
            // Repeat is off: the queue that "Play" on a list makes loops by itself.
            await new MusicViewModel().PlayPlaylist(list);
            // Play on the list queues its two tracks.
            Assert.Equal(2, player.Queue.Count);
            // Skips to the last track. When it ends, the queue goes back to index 0 and keeps
            // playing even though repeat is off, unlike the plain queue in the test above.
            player.NextTrack();
            await ends.Next();
            player.OnTrackEnded();
            Assert.Equal(0, player.CurrentIndex);
            Assert.Equal(player.Queue[0].Path, Playing(player));
            Assert.True(player.IsPlaying);
        }
        finally
        {
            player.ClearQueue();
        }
    }

    [Fact]
    public async Task PlayPauseSeekAndNextPreviousWrapAroundTheQueue()
    {
        var dir = TestMedia.NewFolder("transport");
        // The first track is the long one, so the 5-second seek lands inside it. The other two
        // tracks are ordinary test files.
        var tracks = new[] { new Video(TestMedia.Wav(dir, "long.wav", 20000)) }.Concat(Tracks(dir, "2.wav", "3.wav")).ToList();
        var player = Player();
        var vlc = player._player;
        var playing = TestMedia.Count(h => vlc.Playing += h);
        var paused = TestMedia.Count(h => vlc.Paused += h);
        var notices = new List<string>();
        Action<string> notice = notices.Add;
        player.NavigationLoopReached += notice;
        try
        {
            player.PlayQueue(tracks);
            await playing.Next();
            player.SeekTo(TimeSpan.FromSeconds(5));
            // Position reports the seek at once, while libVLC's own Time catches up later and is
            // therefore polled.
            Assert.Equal(TimeSpan.FromSeconds(5), player.Position);
            await TestMedia.Until(() => vlc.Time >= 5000);

            player.TogglePlayPause();
            // IsPlaying changes at once. The Paused and Playing events are awaited before Time is
            // read, and after resuming, time has not gone backwards.
            Assert.False(player.IsPlaying);
            await paused.Next();
            long at = vlc.Time;
            player.TogglePlayPause();
            Assert.True(player.IsPlaying);
            await playing.Next();
            Assert.True(vlc.Time >= at);

            // From index 0, PrevTrack wraps to the last track (2) and announces the last item.
            // NextTrack from 2 wraps to 0 and announces the first item. The plain step to 1
            // announces nothing, so there are exactly two notices.
            player.PrevTrack();
            Assert.Equal(2, player.CurrentIndex);
            player.NextTrack();
            Assert.Equal(0, player.CurrentIndex);
            player.NextTrack();
            Assert.Equal(1, player.CurrentIndex);
            Assert.Equal(new[] { "LastItemToast".GetLocalized("Last item"), "FirstItemToast".GetLocalized("First item") }, notices);
        }
        finally
        {
            player.NavigationLoopReached -= notice;
            player.ClearQueue();
        }
    }

    [Fact]
    public async Task MovingOnToATrackWhoseFileIsGoneStopsThePreviousOne()
    {
        var dir = TestMedia.NewFolder("gone");
        var tracks = new[] { new Video(TestMedia.Wav(dir, "long.wav", 20000)) }.Concat(Tracks(dir, "gone.wav")).ToList();
        var player = Player();
        var playing = TestMedia.Count(h => player._player.Playing += h);
        try
        {
            player.PlayQueue(tracks);
            await playing.Next();
            // The next track's file is deleted after the first track has started, so NextTrack
            // moves to a track that cannot be opened.
            File.Delete(tracks[1].Path!);
            player.NextTrack();
            Assert.Same(tracks[1], player.CurrentTrack);
            Assert.False(player.IsPlaying);
            // The missing track becomes current, but nothing is playing and libVLC holds no media,
            // so the first track no longer sounds.
            Assert.Null(Playing(player));
        }
        finally { player.ClearQueue(); }
    }

    [Fact]
    public void ShuffleNeverRepeatsTheCurrentTrackAndRepeatModesCycleForBothPlayers()
    {
        var tracks = Tracks(TestMedia.NewFolder("shuffle"), "1.wav", "2.wav", "3.wav", "4.wav");
        var player = Player();
        player.PlayQueue(tracks);
        // Shuffle is switched on while index 0 is playing.
        player.ToggleShuffle();
        var history = new Stack<int>();
        for (int i = 0; i < 5; i++)
        {
            int before = player.CurrentIndex;
            player.NextTrack();
            // Five shuffled steps never land on the index just left. Each index left is pushed, so
            // the walk back can be checked.
            Assert.NotEqual(before, player.CurrentIndex);
            history.Push(before);
        }
        while (history.Count > 0)
        {
            // PrevTrack retraces the shuffled steps in reverse, matching each pushed index as it
            // is popped.
            player.PrevTrack();
            Assert.Equal(history.Pop(), player.CurrentIndex);
        }

        player.NextTrack();
        player.ToggleShuffle();
        int at = player.CurrentIndex;
        player.PrevTrack();
        // With shuffle off, PrevTrack is one plain step back in the four-track queue, wrapping
        // from 0 to 3.
        Assert.Equal(at == 0 ? 3 : at - 1, player.CurrentIndex);

        var videoList = MediaHelper.MyMediaPlayer.CurrentPlaybackList;
        foreach (var mode in new[] { RepeatMode.All, RepeatMode.One, RepeatMode.None })
        {
            // Player() set None, so cycling gives All, One, None in turn. Each step also sets the
            // video playback list's mode and the saved MusicRepeatMode, stored as the enum's
            // number.
            player.CycleRepeatMode();
            Assert.Equal(mode, player.RepeatMode);
            Assert.Equal(mode, videoList.RepeatMode);
            Assert.Equal((int)mode, AppSettings.MusicRepeatMode);
        }
        player.ClearQueue();
    }

    [Fact]
    public void RemovingAndMovingTracksKeepsTheCurrentOne()
    {
        var dir = TestMedia.NewFolder("edit");
        var t = Tracks(dir, "a.wav", "b.wav", "c.wav", "d.wav");
        var (a, b, c, d) = (t[0], t[1], t[2], t[3]);
        var player = Player();
        // Starts at index 2, so c is current in the queue a b c d.
        player.PlayQueue(t, 2);
        void Expect(Video current, params Video[] queue)
        {
            Assert.Equal(queue, player.Queue);
            Assert.Same(current, player.CurrentTrack);
            Assert.Equal(player.Queue.IndexOf(current), player.CurrentIndex);
        }

        // Taking a from index 0 and putting it at 3 gives b c d a, and c's index follows it to 1.
        player.MoveQueueItem(0, 3);
        Expect(c, b, c, d, a);
        player.MoveQueueItem(1, 3);
        Expect(c, b, d, a, c);
        player.MoveQueueItem(0, 2);
        Expect(c, d, a, b, c);
        player.MoveQueueItem(3, 0);
        Expect(c, c, d, a, b);
        // Target 4 is past the last index of this four-item queue, and the queue is left as it
        // was.
        player.MoveQueueItem(0, 4);
        Expect(c, c, d, a, b);

        // Appending a new Video with c's path does not add a second entry: c moves from the front
        // to the end, and the current track is still the same c object.
        player.AppendToQueue(new[] { new Video(c.Path!) });
        Expect(c, d, a, b, c);
        player.RemoveFromQueue(d);
        Expect(c, a, b, c);
        // Removing the current track c, which is last, makes b current.
        player.RemoveFromQueue(c);
        Expect(b, a, b);
        // Removing a, which sits before the current track, keeps b current and shifts its index to
        // 0. libVLC still plays b.
        player.RemoveFromQueue(a);
        Expect(b, b);
        Assert.Equal(b.Path, Playing(player));

        player.RemoveFromQueue(b);
        Assert.Empty(player.Queue);
        Assert.Null(player.CurrentTrack);
        // An empty queue leaves no current track and index -1.
        Assert.Equal(-1, player.CurrentIndex);

        // Appending to the empty queue starts playing a. The text file is not queued.
        player.AppendToQueue(new[] { a, new Video(Path.Combine(dir, "notes.txt")) });
        Expect(a, a);
        Assert.Equal(a.Path, Playing(player));
        player.ClearQueue();
    }

    /// <summary>
    /// The raw rows of a list in insertion order (Id), so a test sees how they were written and not
    /// how GetVideosForPlaylist orders them.
    /// </summary>
    private static List<string> Rows(string playlist)
    {
        using var db = new DatabaseContext();
        return db.PlaylistFileDatas.Where(r => r.Playlist == playlist).OrderBy(r => r.Id).Select(r => r.Path).ToList();
    }

    [Fact]
    public async Task TheQueueIsSavedAppendedAndWrittenOverAsPlaylistRows()
    {
        var dir = TestMedia.NewFolder("save");
        var t = Tracks(dir, "a.wav", "b.wav", "c.wav", "d.wav", "e.wav");
        string[] p = t.Select(v => v.Path!).ToArray();
        var name = "Queue " + Guid.NewGuid().ToString("N")[..6];
        var player = Player();

        // With an empty queue, saving and appending both return false and no list is created.
        Assert.False(await player.SaveCurrentQueueAsNewPlaylistAsync(name));
        Assert.False(await player.AppendCurrentQueueToPlaylistAsync(name));
        Assert.DoesNotContain(name, await DbHelper.GetPlaylists());

        player.PlayQueue(new[] { t[0], t[1], t[2] });
        // A blank name is refused.
        Assert.False(await player.SaveCurrentQueueAsNewPlaylistAsync("  "));
        Assert.True(await player.SaveCurrentQueueAsNewPlaylistAsync(name));
        Assert.Contains(name, await DbHelper.GetPlaylists());
        // Rows are written last to first (p2, p1, p0), while both GetVideosForPlaylist and the
        // saved custom order give the queue's order p0, p1, p2.
        Assert.Equal(new[] { p[2], p[1], p[0] }, Rows(name));
        Assert.Equal(new[] { p[0], p[1], p[2] }, await DbHelper.GetVideosForPlaylist(name));
        Assert.Equal(new[] { p[0], p[1], p[2] }, await DbHelper.GetPlaylistCustomOrder(name));

        player.PlayQueue(new[] { t[2], t[3] });
        // The appended queue is t2, t3: p2 is already in the list, so only p3 gets a row, and the
        // saved custom order stays as it was.
        Assert.True(await player.AppendCurrentQueueToPlaylistAsync(name));
        Assert.Equal(new[] { p[2], p[1], p[0], p[3] }, Rows(name));
        Assert.Equal(new[] { p[0], p[1], p[2] }, await DbHelper.GetPlaylistCustomOrder(name));

        player.PlayQueue(new[] { t[1], t[4] });
        // Overwriting replaces every row with the new queue, written in reverse (p4, p1), and
        // resets the custom order to p1, p4.
        Assert.True(await player.OverwritePlaylistWithCurrentQueueAsync(name));
        Assert.Equal(new[] { p[4], p[1] }, Rows(name));
        Assert.Equal(new[] { p[1], p[4] }, await DbHelper.GetVideosForPlaylist(name));
        Assert.Equal(new[] { p[1], p[4] }, await DbHelper.GetPlaylistCustomOrder(name));
        player.ClearQueue();
    }

    [Fact]
    public async Task APlaylistPlaysOrJoinsTheQueueInItsSavedOrderWithoutExcludedOrOtherMedia()
    {
        var dir = TestMedia.NewFolder("lists");
        string[] p = Tracks(dir, "a.wav", "b.wav", "c.wav", "d.wav", "x.wav").Select(v => v.Path!).ToArray();
        string picture = Path.Combine(dir, "p.jpg");
        string first = "Songs " + Guid.NewGuid().ToString("N")[..6], second = first + " more";
        foreach (var path in new[] { p[0], p[1], p[2], picture, p[4] })
            await DbHelper.AddToPlaylist(first, path);
        await DbHelper.CreatePlaylistOnly(first);
        // The saved order names only p0 and p1. p2, the picture and p4 have no saved place.
        await DbHelper.SavePlaylistCustomOrder(first, new[] { p[0], p[1] });
        await DbHelper.CreatePlaylistOnly(second);
        await DbHelper.AddToPlaylist(second, p[3]);
        await DbHelper.AddToPlaylist(second, p[0]);
        // p4 is excluded, so it must not be queued.
        await DbHelper.AddExcludedPath(p[4], false, dir);
        var player = Player();
        // Turns on the setting that makes the saved custom order count when the list is played.
        AppSettings.PrioritizeCustomOrder = true;
        try
        {
            var model = new MusicViewModel();
            await model.LoadAvailablePlaylistsAsync();
            Assert.Contains(first, model.AvailablePlaylists);
            // Default lists are not offered among the playlists to play.
            Assert.DoesNotContain(model.AvailablePlaylists, PlaylistDefaults.IsDefault);

            // Newest rows first, the ones with a saved place after them in that order.
            await model.PlayPlaylist(first);
            // p2, the newest row without a saved place, comes first, then p0 and p1 in their saved
            // order. The picture and the excluded p4 are dropped.
            Assert.Equal(new[] { p[2], p[0], p[1] }, Paths(player));
            Assert.Equal(p[2], player.CurrentTrack?.Path);

            await model.AppendPlaylist(second);
            // The second list gives p0 then p3, newest first. p0 is already queued, so it moves
            // from index 1 to the end (p2 p1 p0), and then p3 is added after it.
            Assert.Equal(new[] { p[2], p[1], p[0], p[3] }, Paths(player));
            // Appending leaves the playing track as it was.
            Assert.Equal(p[2], player.CurrentTrack?.Path);
        }
        finally
        {
            await DbHelper.RemoveExcludedPath(p[4]);
            player.ClearQueue();
        }
    }

    [Fact]
    public async Task VolumeIsSharedWithTheVideoPlayerAndATrackKeepsItsOwn()
    {
        var dir = TestMedia.NewFolder("musicvolume");
        var t = Tracks(dir, "a.wav", "b.wav");
        string b = t[1].Path!;
        await DbHelper.SetCustomVolume(b, 30);
        var player = Player();
        var vlc = player._player;
        // Read once the track has played to its end: around a start libVLC may be making its audio output anew.
        async Task<int> Applied()
        {
            await TestMedia.Until(() => vlc.State == VLCState.Ended);
            return vlc.Volume;
        }
        try
        {
            // With nothing playing, the music slider writes both the app volume and the music
            // volume.
            player.Volume = 80;
            Assert.Equal(80, AppSettings.ReadVolume());
            Assert.Equal(80, AppSettings.ReadMusicVolume());
            // After a stop libVLC has no audio output (its volume reads -1) until the next track starts.
            player.PlayQueue(t);
            await TestMedia.Until(() => vlc.Volume >= 0);

            player.NextTrack();
            // Track b has its own volume of 30. That becomes EffectiveVolume, and libVLC gets 30
            // converted by SliderToLibvlcVolume. Back on a, the app's 80 applies again.
            Assert.Equal(30, player.EffectiveVolume);
            Assert.Equal(AppSettings.SliderToLibvlcVolume(30), await Applied());
            player.PrevTrack();
            Assert.Equal(AppSettings.SliderToLibvlcVolume(80), await Applied());
            player.NextTrack();
            Assert.Equal(AppSettings.SliderToLibvlcVolume(30), await Applied());

            // The music page's slider edits the track's own volume; the other players' the app's.
            player.Volume = 50;
            // While b plays, the slider writes b's own volume (50) and leaves the app volume at
            // 80.
            Assert.Equal(50, DbHelper.GetCustomVolumeCached(b));
            Assert.Equal(80, AppSettings.ReadVolume());
            // A change from another player sets the app volume to 60, which a new MainMediaPlayer
            // also reads. b keeps its 50, and libVLC goes on playing at 50.
            player.ApplySharedVolumeFromOtherSurface(60);
            Assert.Equal(60, AppSettings.ReadVolume());
            Assert.Equal(60, new MainMediaPlayer().SliderVolume);
            Assert.Equal(50, DbHelper.GetCustomVolumeCached(b));
            Assert.Equal(AppSettings.SliderToLibvlcVolume(50), await Applied());

            player.ToggleMute();
            Assert.True(player.IsMuted);
            // Setting a volume while muted also unmutes.
            player.Volume = 55;
            Assert.False(player.IsMuted);

            // The image viewer pauses the music and hands the sound back at the track's own volume.
            player.PauseForViewer();
            // The viewer's pause is tracked apart from an ordinary pause. Resuming clears it and
            // plays at the track's own 55.
            Assert.True(player.IsPausedByViewer);
            Assert.False(player.IsPlaying);
            player.ResumeAfterViewer();
            Assert.False(player.IsPausedByViewer);
            Assert.True(player.IsPlaying);
            Assert.Equal(AppSettings.SliderToLibvlcVolume(55), await Applied());
            player.Play();
            Assert.Equal(AppSettings.SliderToLibvlcVolume(55), await Applied());
            AppSettings.SaveVolume(70);
            // Syncing from the saved 70 updates the Volume property only, while b goes on sounding
            // at its own 55.
            player.SyncFromSharedVolume();
            Assert.Equal(70, player.Volume);
            Assert.Equal(AppSettings.SliderToLibvlcVolume(55), await Applied());

            player.PrevTrack();
            // Back on a, which has no volume of its own, the synced 70 applies.
            Assert.Equal(AppSettings.SliderToLibvlcVolume(70), await Applied());
        }
        finally
        {
            // Removes b's volume row so it does not stay in the database.
            await DbHelper.RemoveCustomVolume(b);
            player.ClearQueue();
        }
    }

    [Fact]
    public async Task ATrackShowsItsTitleFolderAndBestCover()
    {
        var dir = TestMedia.NewFolder("Artist");
        var track = Tracks(dir, "Song.wav")[0];
        var player = Player();
        player.PlayQueue(new[] { track });
        // With no cover or tags added yet, the title comes from the file name and the artist from
        // its folder's name.
        Assert.Equal("Song", player.CurrentTrackTitle);
        Assert.Equal(Path.GetFileName(dir), player.CurrentTrackArtist);
        // No cover exists anywhere yet, so both lookups return null.
        Assert.Null(CoverArtResolver.GetBestCoverPath(track.Path!));
        Assert.Null(await CoverArtResolver.GetCoverBytesAsync(track.Path!));

        var folderCover = Path.Combine(dir, "cover.jpg");
        File.WriteAllBytes(folderCover, new byte[] { 1, 2, 3 });
        // A cover.jpg in the track's folder becomes the best cover, and its bytes are returned.
        Assert.Equal(folderCover, CoverArtResolver.GetBestCoverPath(track.Path!));
        Assert.Equal(new byte[] { 1, 2, 3 }, await CoverArtResolver.GetCoverBytesAsync(track.Path!));

        using (var file = TagLib.File.Create(track.Path!))
        {
            // Writes two embedded pictures, BackCover first.
            file.GetTag(TagLib.TagTypes.Id3v2, true).Pictures = new TagLib.IPicture[]
            {
                new TagLib.Picture(new TagLib.ByteVector(new byte[] { 7, 7 })) { Type = TagLib.PictureType.BackCover },
                new TagLib.Picture(new TagLib.ByteVector(new byte[] { 9, 9 })) { Type = TagLib.PictureType.FrontCover }
            };
            file.Save();
        }
        // The embedded FrontCover's bytes are returned, not the folder image's and not the
        // BackCover's, even though the BackCover comes first.
        Assert.Equal(new byte[] { 9, 9 }, await CoverArtResolver.GetCoverBytesAsync(track.Path!));

        var custom = Path.Combine(TestMedia.NewFolder("covers"), "mine.png");
        File.WriteAllBytes(custom, new byte[] { 4 });
        await DbHelper.SetCustomCoverArt(track.Path!, custom);
        try
        {
            // A custom cover outranks both the embedded picture and the folder image, for the path
            // and for the bytes.
            Assert.Equal(custom, CoverArtResolver.GetBestCoverPath(track.Path!));
            Assert.Equal(new byte[] { 4 }, await CoverArtResolver.GetCoverBytesAsync(track.Path!));
        }
        finally
        {
            await DbHelper.RemoveCustomCoverArt(track.Path!);
            player.ClearQueue();
        }
    }
}
