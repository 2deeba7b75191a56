/*
 * Wraps a LibVLCSharp player as a playlist for local video, audio, image and web items, and
 * records history and diagnostics as items play. Callers stage a new list with PrepareItems, swap
 * it in with ApplyPendingItems, and start it with StartPendingPlayback, which loads the item
 * through SetCurrentItem. MoveNext and MovePrevious choose neighbours using repeat, shuffle and
 * scope settings. libVLC events come back through EndReached, EncounteredError, Playing and log
 * callbacks, and those callbacks move to the next item or step down the decoder backend. Most
 * media swaps hold one semaphore, so a swap cannot start while another is building media.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using VallaTix.Services;
using System.Globalization;
using Windows.Media.Playback;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace VallaTix.Helpers;

public class VlcPlaybackList : IDisposable
{
	public ObservableCollection<FluentPlaybackItem> Items { get; } = [];
	public string? CurrentMediaPath => _current_media_path;
	/// <summary>
	/// Prefers the item's own paths and falls back to the loaded media path. For an image shown
	/// over audio that is still playing, this gives the image while CurrentMediaPath still gives
	/// the audio file.
	/// </summary>
	public string? CurrentItemPath => CurrentItem?.MyVideo?.Path ?? CurrentItem?.VideoFile?.Path ?? _current_media_path;
	/// <summary>
	/// Records where playback stood before a pause-related teardown. A Time of 0 or less keeps an
	/// earlier paused value, and if there is none it takes the position saved by Stop. The teardown
	/// flag set here mutes hardware-decode fallback until the Playing event or SetCurrentItem
	/// clears it.
	/// </summary>
	public void CapturePausedPosition()
	{
		try
		{
			_pause_teardown = true;
			if (VlcPlayer != null)
			{
				var t = VlcPlayer.Time;
				if (t > 0) _paused_position_ms = t;
				else if (_paused_position_ms <= 0 && _stopped_position_ms > 0) _paused_position_ms = _stopped_position_ms;
			}
		}
		catch
		{
		}
	}
	/// <summary>
	/// Sets only the teardown flag, so decode-failure messages stop triggering reloads, and leaves
	/// the saved positions alone.
	/// </summary>
	public void MarkPauseTeardown() => _pause_teardown = true;
	/// <summary>
	/// Created once in Initialize and used as the factory for every Media object built in this
	/// class.
	/// </summary>
	private LibVLC? _lib_vlc;
	private Media? _media;
	/// <summary>
	/// Path of the media loaded into the player. SetCurrentItem compares against it to reuse the
	/// loaded media instead of rebuilding it.
	/// </summary>
	private string? _current_media_path;
	/// <summary>
	/// Set when a file reaches its end. SetCurrentItem then rebuilds that media instead of
	/// rewinding it.
	/// </summary>
	private string? _ended_media_path;
	private bool _disposed;
	private bool _end_reached;
	private bool _source_changed;
	/// <summary>
	/// Stops the two re-render methods from overlapping, since each one mutes, plays and pauses the
	/// same player.
	/// </summary>
	private bool _re_rendering_frame;
	/// <summary>
	/// True during Stop and for about 500 ms after it. Decode-failure messages that arrive while
	/// the player shuts down do not cause a reload.
	/// </summary>
	private bool _stopping;
	private long _stopped_position_ms;
	private long _paused_position_ms;
	private bool _pause_teardown;
	/// <summary>
	/// A single-slot async lock around media swaps. It is not reentrant, so code that holds it must
	/// not await SetCurrentItem or another method that takes it, or the call deadlocks.
	/// </summary>
	private readonly SemaphoreSlim _media_transition_lock = new(1, 1);
	private DateTime _last_teardown_fail_log_utc = DateTime.MinValue;
	private bool _shuffle_enabled;
	private readonly Random _shuffle_random = new();
	/// <summary>
	/// Indices already played in the current shuffle cycle. MoveNext resets it to just the current
	/// index when no candidate is left.
	/// </summary>
	private readonly HashSet<int> _shuffle_played = [];
	/// <summary>
	/// Stack of indices left by shuffle jumps. MovePrevious pops it for the transport back button.
	/// </summary>
	private readonly List<int> _shuffle_history = [];
	/// <summary>
	/// The list staged by PrepareItems. While it is non-null, end-of-stream and error events do
	/// nothing, so a list being swapped in is not advanced.
	/// </summary>
	private List<FluentPlaybackItem>? _pending_items;
	private int _pending_item_index;

	/// <summary>
	/// Decoder fallback ladder, stored per path. Level 0 uses d3d11va, 1 uses dxva2 and 2 uses
	/// software decoding, and the level only goes up.
	/// </summary>
	private const int BackendLevelD3D11Va = 0;
	private const int BackendLevelDxva2 = 1;
	private const int BackendLevelSoftware = 2;
	private readonly Dictionary<string, int> _decode_backend_level = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// The counter is incremented before the check, so with a value of 1 the first matching failure
	/// already steps the path down one level.
	/// </summary>
	private const int HwFailThreshold = 1;
	private string? _hw_fail_path;
	private int _hw_fail_count;

	private Stopwatch? _play_to_playing_watch;
	private string? _play_to_playing_path;
	private bool _play_timeout_logged;
	/// <summary>
	/// The watchdog logs a stall if Playing has not arrived this many milliseconds after a Play
	/// call.
	/// </summary>
	private const int PlayWatchdogMs = 10000;

	public bool HasPendingItems => _pending_items is { Count: > 0 };
	public FluentPlaybackItem? PendingItem =>
		_pending_items is not null && _pending_item_index >= 0 && _pending_item_index < _pending_items.Count
			? _pending_items[_pending_item_index]
			: null;
	public MediaPlayer VlcPlayer { get; private set; }
	public FluentPlaybackItem? CurrentItem { get; private set; }
	/// <summary>
	/// Returns -1 when CurrentItem is null or no longer in Items. The forward scans in MoveNext
	/// then start at index 0.
	/// </summary>
	public int CurrentItemIndex => Items.IndexOf(CurrentItem!);
	/// <summary>
	/// Seeded from the stored setting. The setter writes back to settings, and the constructor's
	/// handler copies outside changes into this field without writing them back again.
	/// </summary>
	private RepeatMode _repeatMode = (RepeatMode)AppSettings.MusicRepeatMode;
	private DateTime _last_audio_fail_log_utc = DateTime.MinValue;
	public RepeatMode RepeatMode
	{
		get => _repeatMode;
		set
		{
			if (_repeatMode == value) return;
			_repeatMode = value;
			AppSettings.MusicRepeatMode = (int)value;
			AppSettings.NotifyRepeatModeChanged();
		}
	}
	public bool ShuffleEnabled
	{
		get => _shuffle_enabled;
		set
		{
			if (_shuffle_enabled == value) return;
			_shuffle_enabled = value;
			_shuffle_played.Clear();
			_shuffle_history.Clear();
			if (value && CurrentItemIndex >= 0)
				_shuffle_played.Add(CurrentItemIndex);
		}
	}
	public bool AutoRepeatEnabled
	{
		get => RepeatMode != RepeatMode.None;
		// True maps to RepeatMode.One and false to None. Setting true therefore replaces an All
		// mode.
		set => RepeatMode = value ? RepeatMode.One : RepeatMode.None;
	}
	public bool IsInitialized => VlcPlayer is not null;
	public bool IsEndReached => _end_reached;
	/// <summary>
	/// Treats the player as parked on the last frame when end-of-stream was seen, or when it is
	/// stopped or paused within 300 ms of the end. Example: Length 60000 and Time 59750 gives 59750
	/// &gt;= 59700, so it is true.
	/// </summary>
	public bool IsShowingFinalFrame => _end_reached || (VlcPlayer is not null && !VlcPlayer.IsPlaying && VlcPlayer.Length > 0 &&
		VlcPlayer.Time >= Math.Max(0, VlcPlayer.Length - 300));
	public event EventHandler<CurrentItemChangedEventArgs>? CurrentItemChanged;
	public event EventHandler<EventArgs>? InitialOpened;

	public VlcPlaybackList()
	{
		// Updates only the field and skips the RepeatMode setter, so a change made elsewhere is
		// not saved again and does not raise another notification.
		AppSettings.RepeatModeChanged += () =>
		{
			var m = (RepeatMode)AppSettings.MusicRepeatMode;
			if (_repeatMode != m) _repeatMode = m;
		};
		// Uses the native libvlc folder bundled next to the app when it exists, and lets
		// LibVLCSharp find the libraries otherwise.
		var plugin_dir = Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64");
		if (Directory.Exists(plugin_dir))
			Core.Initialize(plugin_dir);
		else
			Core.Initialize();
	}

	/// <summary>
	/// Loads the native libraries early by creating and disposing a throwaway LibVLC, and logs how
	/// long that took. A failure is logged and not thrown, so startup goes on.
	/// </summary>
	public static void PreloadVlc()
	{
		var sw = Stopwatch.StartNew();
		try
		{
			var plugin_dir = Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64");
			if (Directory.Exists(plugin_dir))
				Core.Initialize(plugin_dir);
			else
				Core.Initialize();
			using var warm = new LibVLC();
			sw.Stop();
			StartupDiagnostics.Log($"PreloadVlc complete in {sw.ElapsedMilliseconds} ms");
		}
		catch (Exception ex)
		{
			sw.Stop();
			StartupDiagnostics.Log($"PreloadVlc failed after {sw.ElapsedMilliseconds} ms", ex);
		}
	}

	/// <summary>
	/// Runs once per instance, and a later call does nothing while the player exists. The
	/// swap-chain options go straight into the LibVLC constructor, and the vlc.log file is emptied
	/// first so each session starts with a fresh log.
	/// </summary>
	public void Initialize(string[] swapChainOptions)
	{
		if (VlcPlayer is not null) return;

		try
		{
			File.WriteAllText(Path.Combine(AppSettings.LocalDataFolder, "vlc.log"), string.Empty);
		}
		catch
		{
		}

		// The first argument turns on libVLC debug logging, which feeds the Log handler used for
		// failure detection.
		_lib_vlc = new LibVLC(true, swapChainOptions);
		_lib_vlc.SetUserAgent("Prisarix Media Player", "Prisarix Media Player");
		_lib_vlc.Log += LibVlc_Log;

		VlcPlayer = new MediaPlayer(_lib_vlc);
		VlcPlayer.EndReached += MP_EndReached;
		VlcPlayer.EncounteredError += MP_EncounteredError;
		VlcPlayer.Playing += VlcPlayer_PlayingSlowDiskWatch;
	}

	/// <summary>
	/// Ends the play-to-playing timer that Play calls start and clears the pause-teardown flag.
	/// Only delays of one second or more are logged.
	/// </summary>
	private void VlcPlayer_PlayingSlowDiskWatch(object? sender, EventArgs e)
	{
		_pause_teardown = false;
		var watch = _play_to_playing_watch;
		_play_to_playing_watch = null;
		_play_timeout_logged = false;
		if (watch is null) return;
		var elapsed = watch.ElapsedMilliseconds;
		if (elapsed >= 1000)
			StartupDiagnostics.Log(
				$"SLOWDISK: Playing arrived {elapsed} ms after Play for '{_play_to_playing_path}' ({DescribeDrive(_play_to_playing_path)})");
	}

	/// <summary>
	/// Reuses one stopwatch, so a newer Play restarts the timing of an older one that has not
	/// finished.
	/// </summary>
	private void BeginPlayWatch(string mediaPath)
	{
		_play_to_playing_path = mediaPath;
		_play_timeout_logged = false;
		if (_play_to_playing_watch is null)
			_play_to_playing_watch = Stopwatch.StartNew();
		else
			_play_to_playing_watch.Restart();
		// Not awaited, so the caller does not wait out the ten-second delay.
		_ = StartPlayWatchdogAsync();
	}

	private async Task StartPlayWatchdogAsync()
	{
		await Task.Delay(PlayWatchdogMs);
		var watch = _play_to_playing_watch;
		// Returns if Playing already cleared the watch. If a later Play restarted the watch, its
		// elapsed time is below the limit and that newer call's own watchdog reports it instead.
		if (_play_timeout_logged || watch is null) return;
		if (watch.ElapsedMilliseconds < PlayWatchdogMs) return;
		_play_timeout_logged = true;
		StartupDiagnostics.Log(
			$"SLOWDISK: Playing did NOT arrive within {PlayWatchdogMs} ms of Play for '{_play_to_playing_path}' ({DescribeDrive(_play_to_playing_path)}) - playback is stalled");
	}

	/// <summary>
	/// Produces text such as "Fixed (NTFS) C:\" for slow-disk logs. A format of "?" means the drive
	/// is not ready, and any failure gives "unknown drive".
	/// </summary>
	private static string DescribeDrive(string? mediaPath)
	{
		try
		{
			var root = Path.GetPathRoot(mediaPath);
			if (string.IsNullOrEmpty(root)) return "unknown drive";
			var info = new DriveInfo(root);
			var type = info.DriveType.ToString();
			var format = info.IsReady ? info.DriveFormat : "?";
			return $"{type} ({format}) {root}";
		}
		catch
		{
			return "unknown drive";
		}
	}

	/// <summary>
	/// Every libVLC message is appended to vlc.log and then checked for decode and audio failures.
	/// All exceptions are swallowed, so logging never throws back into libVLC's callback.
	/// </summary>
	private void LibVlc_Log(object? sender, LogEventArgs e)
	{
		try
		{
			var line = $"{DateTime.Now:HH:mm:ss.fff} [{e.Level}] {e.FormattedLog}";
			RotatingLogFile.Append(Path.Combine(AppSettings.LocalDataFolder, "vlc.log"), line + Environment.NewLine);
			TryHandleHardwareDecodeFailure(e.Message ?? e.FormattedLog ?? string.Empty, e.Level);
			TryLogAudioDeviceFailure(e.Message ?? e.FormattedLog ?? string.Empty);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Matches known audio-output failure phrases case-insensitively and logs at most one such
	/// failure every five seconds, together with the player state and path.
	/// </summary>
	private void TryLogAudioDeviceFailure(string message)
	{
		if (message.IndexOf("audio output failed", StringComparison.OrdinalIgnoreCase) < 0 &&
			message.IndexOf("failed to open audio", StringComparison.OrdinalIgnoreCase) < 0 &&
			message.IndexOf("cannot open audio", StringComparison.OrdinalIgnoreCase) < 0 &&
			message.IndexOf("failed to start audio", StringComparison.OrdinalIgnoreCase) < 0 &&
			message.IndexOf("audio device lost", StringComparison.OrdinalIgnoreCase) < 0 &&
			message.IndexOf("device invalidated", StringComparison.OrdinalIgnoreCase) < 0 &&
			message.IndexOf("AUDCLNT_E", StringComparison.OrdinalIgnoreCase) < 0)
			return;

		var now = DateTime.UtcNow;
		if ((now - _last_audio_fail_log_utc).TotalSeconds < 5) return;
		_last_audio_fail_log_utc = now;
		StartupDiagnostics.Log($"VLC audio output failure logged (state playing={VlcPlayer?.IsPlaying}, path={_current_media_path}): {message}");
	}

	/// <summary>
	/// Applies only to items backed by a VideoFile while media is loaded and the player is not
	/// stopping. A matching failure moves that path one step down the backend ladder and reloads
	/// it.
	/// </summary>
	private void TryHandleHardwareDecodeFailure(string message, LogLevel logLevel)
	{
		if (VlcPlayer is null || _media is null || CurrentItem?.VideoFile is null) return;
		if (_stopping) return;

		// Pause teardown produces decoder errors that do not mean the decoder is failing, so they
		// are logged at most every five seconds and otherwise ignored.
		if (_pause_teardown)
		{
			var now = DateTime.UtcNow;
			if ((now - _last_teardown_fail_log_utc).TotalSeconds >= 5)
			{
				_last_teardown_fail_log_utc = now;
				StartupDiagnostics.Log($"HW decode failure signature ignored during pause teardown (no reload): {message}");
			}
			return;
		}

		bool sizeFail =
			message.IndexOf("surface dimensions", StringComparison.OrdinalIgnoreCase) >= 0 ||
			message.IndexOf("not enough decoding slices", StringComparison.OrdinalIgnoreCase) >= 0;

		bool converterFail =
			message.IndexOf("Failed to create video converter", StringComparison.OrdinalIgnoreCase) >= 0 ||
			message.IndexOf("cannot find any video converter", StringComparison.OrdinalIgnoreCase) >= 0 ||
			message.IndexOf("buffer deadlock prevented", StringComparison.OrdinalIgnoreCase) >= 0 ||
			message.IndexOf("hardware acceleration picture allocation failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
			message.IndexOf("Failed to create Direct3D11", StringComparison.OrdinalIgnoreCase) >= 0 ||
			message.IndexOf("CreateVideoDecoder failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
			message.IndexOf("DxCreateDecoderSurfaces failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
			message.IndexOf("Failed to create decoder", StringComparison.OrdinalIgnoreCase) >= 0;

		// Surface-size and slice messages also occur in harmless cases, so they count as failures
		// only at Error level.
		if (sizeFail) converterFail = converterFail || logLevel == LogLevel.Error;

		if (!converterFail) return;

		var path = CurrentItem.VideoFile.Path;
		// The counter belongs to one path, and a failure on a different file starts it again from
		// zero.
		if (!string.Equals(_hw_fail_path, path, StringComparison.OrdinalIgnoreCase))
		{
			_hw_fail_path = path;
			_hw_fail_count = 0;
		}
		_hw_fail_count++;
		if (_hw_fail_count < HwFailThreshold) return;

		// Paths with no entry are at level 0. A path already at software decoding has nowhere left
		// to fall back, so it is not reloaded again.
		var level = _decode_backend_level.TryGetValue(path, out var stored) ? stored : BackendLevelD3D11Va;
		if (level >= BackendLevelSoftware) return;
		_decode_backend_level[path] = level + 1;
		_hw_fail_count = 0;
		_ = ReloadWithDecodeBackendAsync();
	}

	/// <summary>
	/// Maps the path's stored level to the avcodec-hw media option. For example, after one failure
	/// on a file the next load gets ":avcodec-hw=dxva2".
	/// </summary>
	private string GetDecodeBackendOption(string path)
	{
		var level = _decode_backend_level.TryGetValue(path, out var stored) ? stored : BackendLevelD3D11Va;
		return level switch
		{
			BackendLevelDxva2 => ":avcodec-hw=dxva2",
			BackendLevelSoftware => ":avcodec-hw=none",
			_ => ":avcodec-hw=d3d11va"
		};
	}

	/// <summary>
	/// Rebuilds the current file with its new backend option and seeks back to where it was. The
	/// swap runs on a worker thread under the transition lock, so it cannot interleave with
	/// SetCurrentItem.
	/// </summary>
	private async Task ReloadWithDecodeBackendAsync()
	{
		await _media_transition_lock.WaitAsync();
		try
		{
			if (_disposed || VlcPlayer is null || CurrentItem?.VideoFile is null) return;
			// Saved before Play, because the new media starts again from zero.
			var savedTime = VlcPlayer.Time;
			await Task.Run(() =>
			{
				var old = _media;
				var next = new Media(_lib_vlc!, new Uri(CurrentItem.VideoFile!.Path));
				next.AddOption(GetDecodeBackendOption(CurrentItem.VideoFile.Path));
				_media = next;
				_ended_media_path = null;
				_end_reached = false;
				VlcPlayer.Play(next);
		if (savedTime > 0)
		{
			try
			{
				VlcPlayer.Time = savedTime;
			}
catch
			{
			}
		}
		old?.Dispose();
			});
		}
		catch (Exception ex)
		{
			StartupDiagnostics.Log("VLC decode backend fallback failed", ex);
		}
		finally
		{
			_media_transition_lock.Release();
		}
	}

	/// <summary>
	/// Starts whatever ApplyPendingItems or earlier navigation left ready, and the order of the
	/// checks matters. An image only pauses a playing video, so audio keeps playing behind it. A
	/// newly applied list loads through SetCurrentItem. Ended media is replayed, and paused media
	/// is resumed.
	/// </summary>
	public Task StartPendingPlayback()
	{
		if (CurrentItem is null || VlcPlayer is null) return Task.CompletedTask;

		if (CurrentItem.VideoFile is not null && FileHelper.IsImagePath(CurrentItem.VideoFile.Path))
		{
			if (VlcPlayer.IsPlaying && !string.IsNullOrEmpty(_current_media_path) && FileHelper.IsVideoPath(_current_media_path))
				VlcPlayer.Pause();
			return Task.CompletedTask;
		}

		if (_source_changed)
		{
			_source_changed = false;
			return SetCurrentItem(CurrentItem, MediaPlaybackItemChangedReason.AppRequested);
		}

		if (_end_reached)
		{
			_end_reached = false;
			VlcPlayer.Play(_media);
			return Task.CompletedTask;
		}

		if (_media is not null)
		{
			if (!VlcPlayer.IsPlaying)
			{
				// After Stop, Time reads as zero, so the position saved by Stop is passed as a
				// start option in seconds. Example: 83500 ms becomes ":start-time=83.5", and
				// invariant culture keeps the decimal point on locales that use commas.
				if (VlcPlayer.Time <= 0 && _stopped_position_ms > 0)
				{
					_media.AddOption(":start-time=" + (_stopped_position_ms / 1000.0).ToString(CultureInfo.InvariantCulture));
					_stopped_position_ms = 0;
				}
				VlcPlayer.Play();
			}
			return Task.CompletedTask;
		}

		return SetCurrentItem(CurrentItem, MediaPlaybackItemChangedReason.AppRequested);
	}

	/// <summary>
	/// Resumes the current file without going through the playlist. Images and empty paths are
	/// skipped.
	/// </summary>
	public void ResumeCurrent()
	{
		if (VlcPlayer is null || _media is null) return;

		var path = CurrentItem?.FilePath;
		if (string.IsNullOrEmpty(path) || FileHelper.IsImagePath(path)) return;

		// Media that has reached its end is not resumed. It is rebuilt from the item path with the
		// current backend option instead.
		if (_end_reached)
		{
			_end_reached = false;
			var resumeMedia = new Media(_lib_vlc!, new Uri(path));
			resumeMedia.AddOption(GetDecodeBackendOption(path));
			_media = resumeMedia;
			_current_media_path = path;
			_ended_media_path = null;
			VlcPlayer.Play(resumeMedia);
			return;
		}

		if (!VlcPlayer.IsPlaying)
		{
			if (VlcPlayer.Time <= 0 && _stopped_position_ms > 0)
			{
				_media.AddOption(":start-time=" + (_stopped_position_ms / 1000.0).ToString(CultureInfo.InvariantCulture));
				_stopped_position_ms = 0;
			}
			VlcPlayer.Play();
		}
	}
	/// <summary>
	/// Runs on a libVLC thread. It only records the end and queues the next step on the UI
	/// dispatcher, where RepeatMode.One replays the item and any other mode calls MoveNext.
	/// </summary>
	private void MP_EndReached(object? sender, EventArgs e)
	{
		try
		{
			if (_disposed) return;
			// A list is being swapped in, so advancing the old list would fight the new one.
			if (_pending_items is not null) return;
			if (CurrentItem?.VideoFile is not null && FileHelper.IsImagePath(CurrentItem.VideoFile.Path)) return;
			var path = CurrentItem?.MyVideo?.Path ?? CurrentItem?.VideoFile?.Path;
			if (WebMediaResolver.IsWebUrl(path))
			{
				StartupDiagnostics.Log("MP_EndReached: ignored (web item owns the session)");
				return;
			}

			_end_reached = true;
			// Marks this path as ended, so SetCurrentItem rebuilds it instead of reusing the
			// finished media.
			_ended_media_path = CurrentItem?.VideoFile?.Path;
			WindowHelper.DispatcherQueue?.TryEnqueue(async () =>
			{
				try
				{
					if (_disposed) return;
					if (RepeatMode == RepeatMode.One)
						await SetCurrentItem(CurrentItem, MediaPlaybackItemChangedReason.EndOfStream);
					else
						await MoveNext(MediaPlaybackItemChangedReason.EndOfStream);
				}
				catch (Exception moveEx)
				{
					StartupDiagnostics.Log("MP_EndReached async transition failed", moveEx);
				}
			});
		}
		catch (Exception ex)
		{
			StartupDiagnostics.Log("VLC end-of-stream transition failed", ex);
		}
	}

	/// <summary>
	/// On a playback error it skips to the next item with reason Error. Because the reason is not
	/// EndOfStream, MoveNext wraps to the start and does not stop at the end of the list.
	/// </summary>
	private void MP_EncounteredError(object? sender, EventArgs e)
	{
		try
		{
			if (_pending_items is not null || _disposed) return;

			WindowHelper.DispatcherQueue?.TryEnqueue(async () =>
			{
				try
				{
					if (_disposed) return;
					await MoveNext(MediaPlaybackItemChangedReason.Error);
				}
				catch (Exception moveEx)
				{
					StartupDiagnostics.Log("MP_EncounteredError async transition failed", moveEx);
				}
			});
		}
		catch (Exception ex)
		{
			StartupDiagnostics.Log("VLC error transition failed", ex);
		}
	}

	/// <summary>
	/// Awaits the action on the UI dispatcher. It runs inline when there is no dispatcher or the
	/// caller is already on that thread. If TryEnqueue refuses, the task completes without running
	/// the action.
	/// </summary>
	private async Task RunOnUiThreadAsync(Func<Task> action)
	{
		var dispatcher = WindowHelper.DispatcherQueue;
		if (dispatcher is null || dispatcher.HasThreadAccess)
		{
			await action();
			return;
		}

		// RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
		// inline on the dispatcher callback.
		var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		if (dispatcher.TryEnqueue(async () =>
		{
			try
			{
				await action();
				completion.SetResult(true);
			}
			catch (Exception ex)
			{
				completion.SetException(ex);
			}
		}))
		{
			await completion.Task;
		}
		else
		{
			completion.SetResult(true);
		}
	}

	public CurrentListMode GetCurrentListMode()
	{
		if (Items.Count == 0) return CurrentListMode.None;
		if (Items.Count == 1) return CurrentListMode.Single;
		return CurrentListMode.Multiple;
	}
	/// <summary>
	/// Clamps the starting index into range. With three items, 7 becomes 2 and -1 becomes 0.
	/// InitialOpened fires after the first item is loaded.
	/// </summary>
	public async Task SetSource(int startingIndex = 0)
	{
		if (GetCurrentListMode() == CurrentListMode.None) return;

		await SetCurrentItem(Items[Math.Max(0, Math.Min(startingIndex, Items.Count - 1))], MediaPlaybackItemChangedReason.InitialItem);
		InitialOpened?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Stages a list without showing it yet. The current media is paused unless an image is about
	/// to cover audio that is playing, so music keeps playing under a picture. The items are
	/// copied, so later changes to the caller's list do not affect the staged one.
	/// </summary>
	public async Task PrepareItems(IList<FluentPlaybackItem> items, int startingIndex)
	{
		await _media_transition_lock.WaitAsync();
		try
		{
			if (_disposed) return;
			var incomingPath = items is null || startingIndex < 0 || startingIndex >= items.Count
				? null
				: items[startingIndex]?.MyVideo?.Path ?? items[startingIndex]?.VideoFile?.Path;
			bool incomingIsImage = !string.IsNullOrEmpty(incomingPath) && FileHelper.IsImagePath(incomingPath);
			bool currentIsAudio = !string.IsNullOrEmpty(_current_media_path) && FileHelper.IsAudioPath(_current_media_path);
			if (VlcPlayer is not null && _media is not null && !(incomingIsImage && currentIsAudio))
				VlcPlayer.SetPause(true);
			// A null list is staged as empty, so HasPendingItems is false but ApplyPendingItems
			// still runs and empties Items.
			_pending_items = [.. (items ?? [])];
	_pending_item_index = _pending_items.Count == 0
		? 0
		: Math.Max(0, Math.Min(startingIndex, _pending_items.Count - 1));
		}
		finally
		{
			_media_transition_lock.Release();
		}
	}

	/// <summary>
	/// Swaps the staged list into Items, marks the current item, resets shuffle, and raises
	/// CurrentItemChanged with InitialItem. It returns false when nothing was staged since the last
	/// apply. Playback itself waits for StartPendingPlayback, which sees the source-changed flag.
	/// </summary>
	public async Task<bool> ApplyPendingItems()
	{
		var applyPerf = Stopwatch.StartNew();
		PerfLog.Mark("ApplyPendingItems: begin");
		await _media_transition_lock.WaitAsync();
		try
		{
			if (_pending_items is null) return false;
			_end_reached = false;
			Items.Clear();
			foreach (var item in _pending_items)
			{
				Items.Add(item);
			}
			PerfLog.Mark($"ApplyPendingItems: list replaced ({Items.Count} items)");

			CurrentItem = Items.Count == 0 ? null : Items[_pending_item_index];
			foreach (var item in Items)
			{
				if (item is not null) item.IsCurrentPlaying = ReferenceEquals(item, CurrentItem);
			}

			_shuffle_played.Clear();
			_shuffle_history.Clear();
			if (_shuffle_enabled && CurrentItemIndex >= 0)
				_shuffle_played.Add(CurrentItemIndex);

			var path = CurrentItem?.MyVideo?.Path ?? CurrentItem?.VideoFile?.Path;
			// Images and web URLs never reach the VLC load path that records history, so they are
			// added to history here.
			if (!string.IsNullOrEmpty(path) && (FileHelper.IsImagePath(path) || WebMediaResolver.IsWebUrl(path)))
			{
				var histSw = Stopwatch.StartNew();
				FileHelper.AddToHistory(path);
				PerfLog.Mark("history add (image/web)", histSw.ElapsedMilliseconds);
			}

			_pending_items = null;
			_pending_item_index = 0;
			_source_changed = true;
			bool incomingIsImage = !string.IsNullOrEmpty(path) && FileHelper.IsImagePath(path);
			bool currentIsAudio = !string.IsNullOrEmpty(_current_media_path) && FileHelper.IsAudioPath(_current_media_path);
			// Clearing the media path stops SetCurrentItem from reusing the old media for a new
			// list. The path is kept when an image covers audio, so the audio still counts as
			// loaded.
			if (!(incomingIsImage && currentIsAudio)) _current_media_path = null;
			_ended_media_path = null;
			CurrentItemChanged?.Invoke(this, new CurrentItemChangedEventArgs { Reason = MediaPlaybackItemChangedReason.InitialItem });
			PerfLog.Mark("ApplyPendingItems: end (CurrentItemChanged fired)", applyPerf.ElapsedMilliseconds);
			return true;
		}
		finally
		{
			_media_transition_lock.Release();
		}
	}
	/// <summary>
	/// The central load step. It marks the item current, resets per-item view state, and then
	/// branches: images and web URLs stop VLC, the same file that has not ended is rewound in
	/// place, and anything else gets a new Media on a worker thread. Every branch that loads
	/// records history and raises CurrentItemChanged.
	/// </summary>
	private async Task SetCurrentItem(FluentPlaybackItem? newCurrentItem, MediaPlaybackItemChangedReason reason)
	{
		await _media_transition_lock.WaitAsync();
		try
		{
			if (_disposed || newCurrentItem is null) return;

			string? mediaPath = newCurrentItem.MyVideo?.Path ?? newCurrentItem.VideoFile?.Path;
			if (string.IsNullOrEmpty(mediaPath)) return;
			if (newCurrentItem.VideoFile is null && newCurrentItem.MyVideo is not null)
			{
				// Resolves the storage file when only MyVideo is set. A failure is ignored because
				// the path is already known.
				try { await newCurrentItem.MyVideo.EnsureStorageFileAsync(); } catch { }
			}

			CurrentItem = newCurrentItem;
			foreach (var item in Items)
			{
				if (item is not null) item.IsCurrentPlaying = ReferenceEquals(item, newCurrentItem);
			}
			_end_reached = false;
			_pause_teardown = false;
			// Items reached by any route, including manual picks, count as played in the current
			// shuffle cycle.
			if (_shuffle_enabled && CurrentItemIndex >= 0)
				_shuffle_played.Add(CurrentItemIndex);

			if (VlcPlayer is not null)
			{
				try
				{
					// Crop and aspect overrides apply to one file, so they are reset before the
					// next item.
					VlcPlayer.CropGeometry = null;
					VlcPlayer.AspectRatio = null;
				}
				catch
				{
				}
			}

			string title = newCurrentItem.MyVideo?.Title
				?? newCurrentItem.VideoFile?.DisplayName
				?? Path.GetFileNameWithoutExtension(mediaPath);
			CurrentItem.Title = title;

			if (FileHelper.IsImagePath(mediaPath))
			{
				if (VlcPlayer is not null)
				{
					try
					{
						VlcPlayer.Stop();
					}
					catch
					{
					}
				}
				_current_media_path = null;
				_ended_media_path = null;
				FileHelper.AddToHistory(mediaPath);
				CurrentItemChanged?.Invoke(this, new CurrentItemChangedEventArgs { Reason = reason });
				return;
			}

			if (VlcPlayer is null)
			{
				FileHelper.AddToHistory(mediaPath);
				CurrentItemChanged?.Invoke(this, new CurrentItemChangedEventArgs { Reason = reason });
				return;
			}

			if (WebMediaResolver.IsWebUrl(mediaPath))
			{
				try
				{
					VlcPlayer.Stop();
				}
				catch
				{
				}
				_current_media_path = null;
				_ended_media_path = null;
				FileHelper.AddToHistory(mediaPath);
				CurrentItemChanged?.Invoke(this, new CurrentItemChangedEventArgs { Reason = reason });
				return;
			}

			bool isAudioMedia = FileHelper.IsAudioPath(mediaPath);
			// Reuses loaded media only when it is the same file and has not reached its end. A
			// video restarts from zero, and audio keeps its position.
			if (_media is not null && string.Equals(_current_media_path, mediaPath, StringComparison.OrdinalIgnoreCase) &&
				!string.Equals(_ended_media_path, mediaPath, StringComparison.OrdinalIgnoreCase))
			{
				if (!isAudioMedia) VlcPlayer.Time = 0;
				if (!VlcPlayer.IsPlaying) VlcPlayer.Play();
				FileHelper.AddToHistory(mediaPath);
				CurrentItemChanged?.Invoke(this, new CurrentItemChangedEventArgs { Reason = reason });
				return;
			}

			var transitionPerf = Stopwatch.StartNew();
			BeginPlayWatch(mediaPath);
			// Building and playing the media can block on slow disks, so it runs on a worker. The
			// old media is disposed only after the player has moved to the new one.
			await Task.Run(() =>
			{
				var old = _media;
				var next = new Media(_lib_vlc!, new Uri(mediaPath));
				next.AddOption(GetDecodeBackendOption(mediaPath));
				_media = next;
				_current_media_path = mediaPath;
				_ended_media_path = null;
				VlcPlayer.Play(next);
				try
				{
					old?.Dispose();
				}
				catch
				{
				}
			});
			if (transitionPerf.ElapsedMilliseconds >= 1000)
				StartupDiagnostics.Log(
					$"SLOWDISK: SetCurrentItem Play call took {transitionPerf.ElapsedMilliseconds} ms for '{mediaPath}' ({DescribeDrive(mediaPath)})");
			StartupDiagnostics.Log($"SetCurrentItem: played '{mediaPath}' (reason={reason})");

			FileHelper.AddToHistory(mediaPath);
			CurrentItemChanged?.Invoke(this, new CurrentItemChangedEventArgs { Reason = reason });
		}
		finally
		{
			_media_transition_lock.Release();
		}
	}

	/// <summary>
	/// Picks the next item. RepeatMode.One replays on end of stream, and Autoplay off stops there.
	/// Shuffle is used for end-of-stream or transport moves on non-image items. Otherwise the
	/// search goes forward and wraps to the start, but at the end of the list an end-of-stream move
	/// wraps only under RepeatMode.All and stops the player otherwise.
	/// </summary>
	public async Task MoveNext(MediaPlaybackItemChangedReason reason, AppSettings.PlaybackScope? scopeOverride = null, bool transport = false)
	{
		if (GetCurrentListMode() == CurrentListMode.None) return;

		bool natural = reason == MediaPlaybackItemChangedReason.EndOfStream;
		int currentKind = MediaKind(CurrentItem);
		if (natural && RepeatMode == RepeatMode.One)
		{
			await SetCurrentItem(Items[CurrentItemIndex], reason);
			return;
		}

		if (natural && !AppSettings.Autoplay)
		{
			Stop();
			return;
		}

		var scope = scopeOverride ?? AppSettings.MediaScope;
		// The scope is fixed by the kind of item that is current when the move starts, so every
		// candidate is compared against that item.
		bool Allowed(int index) => ScopeAllows(index, scope, currentKind);
		if ((natural || transport) && currentKind != 1 && ShuffleEnabled && Items.Count > 1)
		{
			var candidates = new List<int>();
			for (int i = 0; i < Items.Count; i++)
				if (!_shuffle_played.Contains(i) && i != CurrentItemIndex && Allowed(i))
					candidates.Add(i);
			// Every allowed item has been played in this cycle, so a new cycle starts that
			// excludes only the current item.
			if (candidates.Count == 0)
			{
				// This check is reached only by transport moves, because an end-of-stream move
				// with Autoplay off has already stopped.
				if (RepeatMode == RepeatMode.None && !AppSettings.Autoplay) return;
				_shuffle_played.Clear();
				_shuffle_played.Add(CurrentItemIndex);
				for (int i = 0; i < Items.Count; i++)
					if (i != CurrentItemIndex && Allowed(i)) candidates.Add(i);
				if (candidates.Count == 0) return;
			}
			// The index is saved before the jump so MovePrevious can return to it.
			_shuffle_history.Add(CurrentItemIndex);
			await SetCurrentItem(Items[candidates[_shuffle_random.Next(candidates.Count)]], reason);
			return;
		}

		if (natural)
		{
			int next = -1;
			for (int i = CurrentItemIndex + 1; i < Items.Count; i++)
				if (Allowed(i)) { next = i; break; }
			if (next < 0 && RepeatMode == RepeatMode.All)
			{
				for (int i = 0; i < Items.Count; i++)
					if (i != CurrentItemIndex && Allowed(i)) { next = i; break; }
			}
			if (next >= 0) await SetCurrentItem(Items[next], reason);
			else Stop();
			return;
		}

		{
			int next = -1;
			for (int i = CurrentItemIndex + 1; i < Items.Count; i++)
				if (Allowed(i)) { next = i; break; }
			if (next < 0)
			{
				for (int i = 0; i < Items.Count; i++)
					if (i != CurrentItemIndex && Allowed(i)) { next = i; break; }
			}
			if (next >= 0) await SetCurrentItem(Items[next], reason);
		}
	}

	/// <summary>
	/// Scans forward circularly from the index after from. Example: with 5 items and from 3 it
	/// checks 4, 0, 1, 2 and finally 3 itself, and returns -1 only if no item is playable.
	/// </summary>
	private int NextPlayableIndex(int from)
	{
		for (int step = 1; step <= Items.Count; step++)
		{
			int idx = (from + step) % Items.Count;
			if (IsPlayableItem(Items[idx])) return idx;
		}
		return -1;
	}

	/// <summary>
	/// Scans backward. Without wrap it returns -1 after passing index 0. With wrap, 4 items and
	/// from 1, it checks 0, 3, 2 and then 1.
	/// </summary>
	private int PrevPlayableIndex(int from, bool wrap)
	{
		for (int step = 1; step <= Items.Count; step++)
		{
			int idx = from - step;
			if (idx < 0)
			{
				if (!wrap) return -1;
				idx += Items.Count;
			}
			if (IsPlayableItem(Items[idx])) return idx;
		}
		return -1;
	}

	/// <summary>
	/// A web URL counts as playable even though it bypasses VLC, and a local image does not.
	/// </summary>
	private static bool IsPlayableItem(FluentPlaybackItem item)
	{
		var path = item?.MyVideo?.Path ?? item?.VideoFile?.Path;
		if (string.IsNullOrEmpty(path)) return false;
		if (WebMediaResolver.IsWebUrl(path)) return true;
		return !FileHelper.IsImagePath(path);
	}

	/// <summary>
	/// Classifies an item as 0 for no path, 1 for image, 2 for audio-like and 3 for video-like. Web
	/// URLs containing "youtu" count as video and other web URLs as audio. Local files that match
	/// neither audio nor video count as audio.
	/// </summary>
	private static int MediaKind(FluentPlaybackItem? item)
	{
		var path = item?.MyVideo?.Path ?? item?.VideoFile?.Path;
		if (string.IsNullOrEmpty(path)) return 0;
		if (WebMediaResolver.IsWebUrl(path))
			return path.Contains("youtu", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
		if (FileHelper.IsImagePath(path)) return 1;
		if (FileHelper.IsAudioPath(path)) return 2;
		if (FileHelper.IsVideoPath(path)) return 3;
		return 2;
	}

	/// <summary>
	/// WholeList allows everything, including path-less items. SameType needs an exact kind match.
	/// Any other scope keeps images with images and lets audio and video mix. Example: when the
	/// current item is a video (3), an audio item (2) is allowed under that scope but not under
	/// SameType.
	/// </summary>
	private bool ScopeAllows(int index, AppSettings.PlaybackScope scope, int currentKind)
	{
		if (scope == AppSettings.PlaybackScope.WholeList) return true;
		int kind = MediaKind(Items[index]);
		if (kind == 0) return false;
		if (scope == AppSettings.PlaybackScope.SameType) return kind == currentKind;
		return currentKind == 1 ? kind == 1 : (kind == 2 || kind == 3);
	}

	public int ItemsLastIndex => Items.Count - 1;

	/// <summary>
	/// A transport back press in shuffle mode returns to the last shuffled-from index. If that
	/// index is now out of range it is dropped, and the search continues backward in list order.
	/// That search wraps to the end only under RepeatMode.All or for AppRequested moves, and it
	/// does nothing when no item is allowed.
	/// </summary>
	public async Task MovePrevious(MediaPlaybackItemChangedReason reason, AppSettings.PlaybackScope? scopeOverride = null, bool transport = false)
	{
		if (GetCurrentListMode() == CurrentListMode.None) return;

		int currentKind = MediaKind(CurrentItem);
		if (transport && ShuffleEnabled && currentKind != 1 && _shuffle_history.Count > 0)
		{
			var last = _shuffle_history[_shuffle_history.Count - 1];
			_shuffle_history.RemoveAt(_shuffle_history.Count - 1);
			if (last >= 0 && last < Items.Count)
			{
				await SetCurrentItem(Items[last], reason);
				return;
			}
		}

		var scope = scopeOverride ?? AppSettings.MediaScope;
		bool Allowed(int index) => ScopeAllows(index, scope, currentKind);

		int prev = -1;
		for (int i = CurrentItemIndex - 1; i >= 0; i--)
			if (Allowed(i)) { prev = i; break; }
		if (prev < 0 && (RepeatMode == RepeatMode.All || reason == MediaPlaybackItemChangedReason.AppRequested))
			for (int i = Items.Count - 1; i > CurrentItemIndex; i--)
				if (Allowed(i)) { prev = i; break; }
		if (prev >= 0) await SetCurrentItem(Items[prev], reason);
	}

	/// <summary>
	/// Does nothing for items not in the list, or for the item already current, so picking the
	/// playing item does not restart it.
	/// </summary>
	public async Task MoveToItem(FluentPlaybackItem item, MediaPlaybackItemChangedReason reason = MediaPlaybackItemChangedReason.AppRequested)
	{
		if (Items.Contains(item) && !ReferenceEquals(CurrentItem, item))
			await SetCurrentItem(item, reason);
	}

	/// <summary>
	/// Stops the player and reloads the current path from scratch. It uses MyVideo's path or the
	/// loaded media path, not VideoFile.
	/// </summary>
	public async Task ReloadCurrentAsync(long resumePositionMs = 0)
	{
		if (CurrentItem is null || VlcPlayer is null) return;
		string? mediaPath = CurrentItem.MyVideo?.Path ?? CurrentMediaPath;
		if (string.IsNullOrEmpty(mediaPath)) return;
		await _media_transition_lock.WaitAsync();
		try
		{
			try { VlcPlayer.Stop(); } catch { }
			_media = null;
			_current_media_path = null;
			_ended_media_path = null;
			await Task.Run(() =>
			{
				var media = new Media(_lib_vlc!, new Uri(mediaPath));
				media.AddOption(GetDecodeBackendOption(mediaPath));
				_media = media;
				_current_media_path = mediaPath;
				VlcPlayer.Play(media);
			});
			if (resumePositionMs > 0)
			{
				// Length is unknown until the new media has parsed, so this polls every 50 ms for
				// up to 1.5 s. The seek is clamped, so a resume point past the end lands at
				// Length.
				_ = Task.Run(async () =>
				{
					for (int i = 0; i < 30; i++)
					{
						await Task.Delay(50);
						if (VlcPlayer is not null && VlcPlayer.Length > 0)
						{
							VlcPlayer.Time = Math.Min(resumePositionMs, VlcPlayer.Length);
							break;
						}
					}
				});
			}
			CurrentItemChanged?.Invoke(this, new CurrentItemChangedEventArgs { Reason = Windows.Media.Playback.MediaPlaybackItemChangedReason.AppRequested });
		}
		finally
		{
			_media_transition_lock.Release();
		}
	}

	/// <summary>
	/// Clamps into the media's length. Example: Length 120000 and value 150000 seeks to 120000.
	/// Media that has ended is played again first, because setting Time on an ended player does not
	/// resume it.
	/// </summary>
	public void SeekToMilliseconds(long value)
	{
		if (VlcPlayer is null || _media is null) return;
		if (VlcPlayer.Length <= 0) return;
		long clamped = Math.Max(0, Math.Min(VlcPlayer.Length, value));
		if (_end_reached)
		{
			_end_reached = false;
			VlcPlayer.Play(_media);
		}
		VlcPlayer.Time = clamped;
	}
	/// <summary>
	/// Redraws the last frame, for example after the video surface is recreated. It plays muted,
	/// waits 120 ms, seeks 50 ms before the end and pauses. With Length 90000 it pauses at 89950.
	/// The ended flag is restored so end-state logic still applies.
	/// </summary>
	public async Task ReRenderEndedFrame()
	{
		if (VlcPlayer is null || _media is null || VlcPlayer.Length <= 0) return;
		if (_re_rendering_frame) return;

		_re_rendering_frame = true;
		bool wasMuted = VlcPlayer.Mute;
		bool wasEnded = _end_reached;
		try
		{
			VlcPlayer.Mute = true;
			_end_reached = false;
			VlcPlayer.Play(_media);
			await Task.Delay(120);
			if (VlcPlayer is null || _media is null) return;
			VlcPlayer.Time = Math.Max(0, VlcPlayer.Length - 50);
			VlcPlayer.SetPause(true);
			if (wasEnded) _end_reached = true;
		}
		catch (Exception ex)
		{
			StartupDiagnostics.Log("VLC ended-frame re-render failed", ex);
			if (wasEnded) _end_reached = true;
		}
		finally
		{
			VlcPlayer.Mute = wasMuted;
			_re_rendering_frame = false;
		}
	}

	/// <summary>
	/// Redraws a paused frame by rebuilding the media with a start-time at the paused position,
	/// playing it muted until IsPlaying or 500 ms, waiting 200 ms more for a frame, and pausing.
	/// </summary>
	public async Task ReRenderPausedFrame()
	{
		if (VlcPlayer is null || _media is null)
		{
			StartupDiagnostics.Log($"ReRenderPausedFrame: early return player={VlcPlayer is not null} media={_media is not null} length={VlcPlayer?.Length ?? -1}");
			return;
		}
		if (VlcPlayer.IsPlaying || IsShowingFinalFrame)
		{
			StartupDiagnostics.Log($"ReRenderPausedFrame: not paused-state playing={VlcPlayer.IsPlaying} finalFrame={IsShowingFinalFrame}");
			return;
		}
		if (_re_rendering_frame)
		{
			StartupDiagnostics.Log("ReRenderPausedFrame: already re-rendering, skip");
			return;
		}

		_re_rendering_frame = true;
		bool wasMuted = VlcPlayer.Mute;

		// Uses the live Time first, then the position saved by CapturePausedPosition, then the one
		// saved by Stop. Zero in all three cancels the redraw.
		long position = VlcPlayer.Time > 0 ? VlcPlayer.Time :
			_paused_position_ms > 0 ? _paused_position_ms : _stopped_position_ms;
		if (position <= 0)
		{
			StartupDiagnostics.Log($"ReRenderPausedFrame: no position time={VlcPlayer.Time} paused={_paused_position_ms} stopped={_stopped_position_ms}");
			_re_rendering_frame = false;
			return;
		}
		// The captured pause position is used up here, so a later redraw does not jump back to it.
		_paused_position_ms = 0;

		var path = CurrentItem?.VideoFile?.Path ?? _current_media_path;

		try
		{
			VlcPlayer.Mute = true;

			if (!string.IsNullOrEmpty(path))
			{
				var old = _media;
				_media = new Media(_lib_vlc!, new Uri(path));
				_media.AddOption(GetDecodeBackendOption(path));
				_media.AddOption(":start-time=" + (position / 1000.0).ToString(CultureInfo.InvariantCulture));
				_current_media_path = path;
				_ended_media_path = null;
				VlcPlayer.Play(_media);
				old?.Dispose();
			}
			else
			{
				VlcPlayer.Play(_media);
			}

			int startWaits = 0;
			for (int i = 0; i < 50 && VlcPlayer is not null && !VlcPlayer.IsPlaying; i++)
			{
				await Task.Delay(10);
				startWaits++;
			}

			if (VlcPlayer is null || _media is null) return;
			await Task.Delay(200);
			if (VlcPlayer is null || _media is null) return;
			StartupDiagnostics.Log($"ReRenderPausedFrame: recreated pos={position} startWaits={startWaits} playing={VlcPlayer.IsPlaying} time={VlcPlayer.Time}");
			VlcPlayer.SetPause(true);
			StartupDiagnostics.Log($"ReRenderPausedFrame: paused at {VlcPlayer.Time}");
		}
		catch (Exception ex)
		{
			StartupDiagnostics.Log("VLC paused-frame re-render failed", ex);
		}
		finally
		{
			VlcPlayer.Mute = wasMuted;
			_re_rendering_frame = false;
		}
	}

	/// <summary>
	/// Plays a file that exists on disk outside the playlist, with an optional start in seconds.
	/// CurrentItem and Items are not touched, and only the loaded media path changes.
	/// </summary>
	public async Task PlayPathDirectlyAsync(string path, double startSeconds = 0)
	{
		if (string.IsNullOrEmpty(path) || !File.Exists(path) || VlcPlayer is null || _lib_vlc is null) return;

		await _media_transition_lock.WaitAsync();
		try
		{
			BeginPlayWatch(path);
			await Task.Run(() =>
			{
				var old = _media;
				_media = new Media(_lib_vlc!, new Uri(path));
				_media.AddOption(GetDecodeBackendOption(path));
				if (startSeconds > 0.0)
					_media.AddOption(":start-time=" + startSeconds.ToString(CultureInfo.InvariantCulture));
				_current_media_path = path;
				_ended_media_path = null;
				VlcPlayer.Play(_media);
				old?.Dispose();
			});
		}
		finally
		{
			_media_transition_lock.Release();
		}
	}

	/// <summary>
	/// Stops playback and clears the list, pending list, paths, saved positions and shuffle state,
	/// then disposes the loaded media. The player and LibVLC are kept, so Initialize is not needed
	/// again.
	/// </summary>
	public void ClearForModeSwitch()
	{
		try { Stop(); } catch { }
		try
		{
			_stopping = true;
			try { Items.Clear(); } catch { }
			CurrentItem = null;
			_pending_items = null;
			_pending_item_index = 0;
			_current_media_path = null;
			_ended_media_path = null;
			_play_to_playing_path = null;
			_end_reached = false;
			_paused_position_ms = 0;
			_stopped_position_ms = 0;
			try { _shuffle_history?.Clear(); } catch { }
			try { _shuffle_played?.Clear(); } catch { }
			try { (_media as IDisposable)?.Dispose(); } catch { }
			_media = null;
		}
		catch
		{
		}
	}

	/// <summary>
	/// Saves the current position for a later resume before stopping. The stopping flag stays set
	/// for 500 ms afterwards, so decoder errors from the shutdown do not trigger a backend
	/// fallback.
	/// </summary>
	public void Stop()
	{
		if (VlcPlayer is null) return;
		var sw = Stopwatch.StartNew();
		_stopping = true;
		try
		{
			_stopped_position_ms = VlcPlayer.Time;
		}
		catch
		{
			_stopped_position_ms = 0;
		}
		try
		{
			try
			{
				VlcPlayer.CropGeometry = null;
				VlcPlayer.AspectRatio = null;
			}
		catch
		{
		}
		VlcPlayer.Stop();
		}
		finally
		{
			if (sw.ElapsedMilliseconds >= 500)
				StartupDiagnostics.Log($"SLOWDISK: VlcPlayer.Stop took {sw.ElapsedMilliseconds} ms for '{_current_media_path ?? _play_to_playing_path}'");
			_ = Task.Delay(500).ContinueWith(_ => _stopping = false);
		}
	}
	/// <summary>
	/// Unhooks the end and error handlers, then disposes the player, the media and LibVLC in that
	/// order. After this, IsInitialized reads false and the transition lock cannot be used.
	/// </summary>
	public void Dispose()
	{
		_disposed = true;
		_stopping = true;
		VlcPlayer?.Stop();
		if (VlcPlayer is not null)
		{
			VlcPlayer.EndReached -= MP_EndReached;
			VlcPlayer.EncounteredError -= MP_EncounteredError;
		}
		(VlcPlayer as IDisposable)?.Dispose();
		(_media as IDisposable)?.Dispose();
		(_lib_vlc as IDisposable)?.Dispose();
		VlcPlayer = null!;
		_pending_items = null;
		_media_transition_lock.Dispose();
	}
}
