using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using VallaTix.Database;
using VallaTix.Extensions;
using VallaTix.Helpers;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

namespace VallaTix.Models;

/// <summary>
/// Represents a single video file and its associated UI state.
/// Supports both StorageFile (sandbox/local) and raw path (UWP full trust).
/// </summary>
public partial class Video : ObservableObject, IVideoFolder
{
    private static readonly SolidColorBrush _selectedBorderBrush = new(Color.FromArgb(0xFF, 0xFF, 0x2D, 0x88));
    private static readonly SolidColorBrush _unselectedBorderBrush = new(Color.FromArgb(0x40, 0x3E, 0x4E, 0x77));
    private static readonly SolidColorBrush _audioBorderBrush = new(Color.FromArgb(0xFF, 0xE0, 0x24, 0x7C));
    private static readonly SolidColorBrush _videoBorderBrush = new(Color.FromArgb(0xA6, 0x6F, 0x58, 0xD6));
    private static readonly SolidColorBrush _audioBackgroundBrush = new(Color.FromArgb(0xE5, 0x2E, 0x10, 0x26));
    private static readonly SolidColorBrush _videoBackgroundBrush = new(Color.FromArgb(0xE5, 0x1A, 0x17, 0x29));
    private static readonly SolidColorBrush _spotifyBadgeBackgroundBrush = new(Color.FromArgb(0xD9, 0x1E, 0x5A, 0x3C));
    private static readonly SolidColorBrush _spotifyBadgeBorderBrush = new(Color.FromArgb(0x99, 0x1E, 0xD7, 0x60));
    private static readonly SolidColorBrush _youTubeBadgeBackgroundBrush = new(Color.FromArgb(0xD9, 0x78, 0x1E, 0x1E));
    private static readonly SolidColorBrush _youTubeBadgeBorderBrush = new(Color.FromArgb(0x99, 0xFF, 0x00, 0x00));

    /// <summary>
    /// Caps the number of concurrent InMemoryRandomAccessStream
    /// hydration tasks so a large rail does not start one background
    /// stream build per item at the same time.
    /// </summary>
    private static readonly SemaphoreSlim BytesDecodeGate = new(initialCount: 2, maxCount: 2);

    private bool _metadataLoaded;
    private Task? _metadataTask;
    private int _metadataAttempts;

    /// <summary>
    /// Cover version baked into the current <see cref="Thumbnail"/>.
    /// Compared against <see cref="CoverArtResolver.GetVersion"/> at the start of each
    /// <see cref="EnsureThumbnailAsync"/> call so already-bound items pick up
    /// a new cover on their next render.
    /// </summary>
    private int _coverVersionRendered;

    /// <summary>
    /// Memory cache of the cover bytes. When present and the <see cref="Thumbnail"/>
    /// hasn't been rendered yet, <see cref="EnsureThumbnailAsync"/> decodes
    /// these bytes instead of going through the metadata path.
    /// </summary>
    private byte[]? _thumbnailBytes;
    private StorageFile? _storageFile;
    private string? _path;
    private string? _title;

    /// <summary>
    /// Last on-disk write time, captured at first access via
    /// <see cref="LastWriteUtc"/>.
    /// </summary>
    private DateTime? _lastWriteUtc;

    public Video(StorageFile file)
    {
        PropertyChanged += Video_PropertyChanged;
        _storageFile = file;
        _path = file?.Path;
        _title = file?.DisplayName;
        Thumbnail = null;
    }

    public Video(string path, string? title = null, string? duration = null)
    {
        PropertyChanged += Video_PropertyChanged;
        _path = path;
        _title = !string.IsNullOrEmpty(title) ? title : System.IO.Path.GetFileNameWithoutExtension(path);
        if (!string.IsNullOrEmpty(duration))
            Duration = duration;
        Thumbnail = null;
    }

    private void Video_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The button is only ever enabled here; clearing the token does not disable it.
        if (e.PropertyName == nameof(HistoryToken) && !string.IsNullOrWhiteSpace(HistoryToken))
        {
            DeleteButtonEnabled = true;
        }
    }

    /// <summary>
    /// Gets or sets the StorageFile. Setting also updates the path.
    /// </summary>
    public StorageFile? MyVideoFile
    {
        get => _storageFile;
        set
        {
            _storageFile = value;
            // Assigning null clears the file but keeps the previous path and title, so Path still
            // returns the old value.
            if (value != null)
            {
                _path = value.Path;
                _title = value.DisplayName;
            }
        }
    }

    /// <summary>
    /// Ensures a StorageFile is available, resolving from path if needed.
    /// </summary>
    public async Task<StorageFile?> EnsureStorageFileAsync()
    {
        if (_storageFile == null && !string.IsNullOrEmpty(_path))
        {
            try
            {
                // Failures are swallowed and _storageFile stays null, so every later call tries to
                // resolve the path again.
                _storageFile = await StorageFile.GetFileFromPathAsync(_path);
            }
            catch { }
        }
        return _storageFile;
    }

    /// <summary>
    /// Gets the file path.
    /// </summary>
    public string? Path => _path ?? _storageFile?.Path;

    /// <summary>
    /// Web items take their title from <see cref="WebMediaCache"/> when one is
    /// recorded; otherwise the stored title, the file's display name and
    /// finally the file name are used.
    /// </summary>
    public string? Title
    {
        get
        {
            if (WebMediaResolver.IsWebUrl(_path))
            {
                var webTitle = WebMediaCache.GetLocal(_path!)?.Title;
                if (!string.IsNullOrEmpty(webTitle))
                    return webTitle;
            }
            return _title ?? _storageFile?.DisplayName ?? System.IO.Path.GetFileNameWithoutExtension(_path);
        }
    }

    /// <summary>
    /// Updates the playback path (used after encoding to update the UI to point to the new file).
    /// </summary>
    public void UpdatePath(string newPath)
    {
        // Invalidate the registry bytes for the OLD path before we
        // overwrite _path; the next access through MemoryHub.GetBytes(oldPath)
        // would otherwise return stale bytes from a path this Video no
        // longer represents.
        if (!string.Equals(_path, newPath, StringComparison.OrdinalIgnoreCase))
            VallaTix.Services.MemoryHub.InvalidateBytes(_path);
        _path = newPath;
        _title = System.IO.Path.GetFileNameWithoutExtension(newPath);
        // Clearing the file makes EnsureStorageFileAsync resolve the new path. The held bytes
        // belonged to the old file and are dropped.
        _storageFile = null;
        _thumbnailBytes = null;
        OnPropertyChanged(nameof(Path));
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// On-disk write time, lazily captured and cached on first read.
    /// </summary>
    public DateTime LastWriteUtc
    {
        get
        {
            if (_lastWriteUtc == null)
            {
                try
                {
                    var p = Path;
                    // Both a missing path and a read error give DateTime.MinValue. That value is
                    // cached like any other and is never read again.
                    _lastWriteUtc = string.IsNullOrEmpty(p) ? DateTime.MinValue : System.IO.File.GetLastWriteTimeUtc(p);
                }
                catch
                {
                    _lastWriteUtc = DateTime.MinValue;
                }
            }
            return _lastWriteUtc.Value;
        }
    }

    /// <summary>
    /// Gets or sets the shuffle weight (higher = more likely to be shuffled).
    /// </summary>
    public double ShuffleWeight
    {
        get => DbHelper.GetMediaPriorityCached(Path);
        set
        {
            // Changes smaller than 0.001 skip the database write and the notification; for
            // example, 1.0 to 1.0005 is ignored.
            if (Math.Abs(DbHelper.GetMediaPriorityCached(Path) - value) < 0.001) return;
            DbHelper.SetMediaPriority(Path, value);
            OnPropertyChanged(nameof(ShuffleWeight));
        }
    }

    public bool Is3D => StereoModes.Is3D(StereoMode);
    public string? StereoBadgeText => StereoModes.BadgeText(StereoMode);

    [ObservableProperty] private ImageSource? thumbnail;
    [ObservableProperty] private string? duration;
    [ObservableProperty] private bool deleteButtonEnabled;
    [ObservableProperty] private string? historyToken;
    [ObservableProperty] private bool isFavorite;
    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isActiveItem;
    [ObservableProperty] private string? stereoMode;

    /// <summary>
    /// The border brush and thickness depend on both IsSelected and IsActiveItem, so a change to
    /// either must refresh both.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) { OnPropertyChanged(nameof(SelectionBorderBrush)); OnPropertyChanged(nameof(SelectionBorderThickness)); }
    partial void OnIsActiveItemChanged(bool value) { OnPropertyChanged(nameof(SelectionBorderBrush)); OnPropertyChanged(nameof(SelectionBorderThickness)); }

    partial void OnStereoModeChanged(string? value)
    {
        // StereoMode may be set off the UI thread, so the derived notifications are marshalled to
        // it. Without a queue they are raised on the current thread.
        var dq = WindowHelper.DispatcherQueue;
        if (dq != null && !dq.HasThreadAccess)
            dq.TryEnqueue(() => { OnPropertyChanged(nameof(Is3D)); OnPropertyChanged(nameof(StereoBadgeText)); });
        else
        {
            OnPropertyChanged(nameof(Is3D));
            OnPropertyChanged(nameof(StereoBadgeText));
        }
    }

    public SolidColorBrush SelectionBorderBrush => IsSelected || IsActiveItem ? _selectedBorderBrush : _unselectedBorderBrush;
    public Thickness SelectionBorderThickness => IsSelected || IsActiveItem ? new Thickness(2) : new Thickness(1.5);

    public bool IsAudio => WebMediaResolver.IsWebAudio(Path) || FileHelper.IsAudioPath(Path);
    public bool IsVideo => WebMediaResolver.IsWebVideo(Path) || FileHelper.IsVideoPath(Path);
    public bool IsImage => FileHelper.IsImagePath(Path);
    public string DurationIconGlyph => IsAudio ? "\uE8D6" : "\uE714";
    public SolidColorBrush DurationBadgeBorderBrush => IsAudio ? _audioBorderBrush : _videoBorderBrush;
    public SolidColorBrush DurationBadgeBackground => IsAudio ? _audioBackgroundBrush : _videoBackgroundBrush;
    public bool IsWebItem => WebMediaResolver.IsWebUrl(Path);
    public string? SourceBadgeText => WebMediaResolver.GetSourceBadgeText(Path);
    public bool HasSourceBadge => !string.IsNullOrEmpty(SourceBadgeText);
    public SolidColorBrush SourceBadgeBackground => IsVideo ? _youTubeBadgeBackgroundBrush : _spotifyBadgeBackgroundBrush;
    public SolidColorBrush SourceBadgeBorderBrush => IsVideo ? _youTubeBadgeBorderBrush : _spotifyBadgeBorderBrush;
    public Video THIS => this;

    /// <summary>
    /// How many times <see cref="LoadMetadataAsync"/> may be attempted
    /// without producing a thumbnail before giving up.
    /// </summary>
    private const int MaxMetadataAttempts = 3;

    public Task EnsureThumbnailAsync()
    {
        if (AppSwitches.NoThumbnails)
        {
            return Task.CompletedTask;
        }

        var currentVersion = CoverArtResolver.GetVersion(Path);
        // A new cover version resets every piece of thumbnail state, including the attempt count,
        // so an item that is already bound decodes again from scratch.
        if (currentVersion != _coverVersionRendered)
        {
            lock (this)
            {
                _coverVersionRendered = currentVersion;
                _thumbnailBytes = null;
                _bytesFastPathFailed = false;
                _metadataLoaded = false;
                _metadataTask = null;
                _metadataAttempts = 0;
                if (Thumbnail != null)
                    Thumbnail = null;
            }
        }

        // Bytes fast path: taken only when nothing is rendered, bytes are held, no load is in
        // flight and these bytes have not already failed to decode. The condition is checked again
        // under the lock so two callers cannot both start a decode; the decode is stored as
        // _metadataTask so later callers wait on it.
        if (Thumbnail == null
            && _thumbnailBytes != null
            && _metadataTask == null
            && !_bytesFastPathFailed)
        {
            lock (this)
            {
                if (Thumbnail == null
                    && _thumbnailBytes != null
                    && _metadataTask == null
                    && !_bytesFastPathFailed)
                {
                    var bytes = _thumbnailBytes;
                    _metadataTask = MaterializeFromBytesAsync(bytes);
                    return _metadataTask;
                }
            }
        }

        if (_metadataLoaded)
        {
            return Task.CompletedTask;
        }

        lock (this)
        {
            // Wait if a task is still in flight.
            if (_metadataTask != null)
            {
                if (!_metadataTask.IsCompleted)
                    return _metadataTask;

                // Completed without producing a thumbnail: re-attempt a
                // bounded number of times, then stop.
                if (_metadataAttempts >= MaxMetadataAttempts || Thumbnail != null)
                {
                    _metadataLoaded = true;
                    return Task.CompletedTask;
                }
            }

            // The count is raised before the load starts. With MaxMetadataAttempts at 3, three
            // loads can run, and the fourth call after a thumbnail-less completion marks the item
            // loaded and stops. The cap is only consulted while a completed task is still held, so
            // clearing _metadataTask also lifts it.
            _metadataAttempts++;
            _metadataTask = LoadMetadataAsync();
            return _metadataTask;
        }
    }

    /// <summary>Called when an item becomes visible on screen again (cache remount).</summary>
    public void ResetMetadataLoaded()
    {
        lock (this)
        {
            _metadataLoaded = false;
            _metadataTask = null;
        }
    }

    /// <summary>
    /// Drops every cached piece of cover state for this item and
    /// re-resolves the thumbnail.
    /// </summary>
    public Task RefreshCoverAsync()
    {
        lock (this)
        {
            _thumbnailBytes = null;
            _bytesFastPathFailed = false;
            _metadataLoaded = false;
            _metadataTask = null;
            _metadataAttempts = 0;
            if (Thumbnail != null)
                Thumbnail = null;
        }
        // Drop the path-keyed cached bytes too: they were read against the
        // previous cover and would otherwise win the next GetBytes call.
        try { VallaTix.Services.MemoryHub.InvalidateBytes(Path); } catch { }
        return EnsureThumbnailAsync();
    }

    /// <summary>
    /// Drop the decoded cover so it is loaded again when the tile
    /// scrolls back into view.
    /// </summary>
    public void EvictThumbnail()
    {
        // Unlocked early exit for the common case of an item that was never loaded.
        if (Thumbnail == null && !_metadataLoaded && _metadataTask == null)
        {
            // Nothing to evict.
            return;
        }

        lock (this)
        {
            // Don't drop while a decode is still in flight — the populate
            // block will set Thumbnail when it lands and we'd undo it.
            if (_metadataTask != null && !_metadataTask.IsCompleted)
            {
                return;
            }

            // Don't drop the thumbnail for a live Home rail item.
            if (ViewModels.HomeViewModel.Current?.IsInHomeRails(Path) == true)
            {
                return;
            }

            if (Thumbnail != null)
            {
                Thumbnail = null;
            }
            // Allow a fresh decode attempt when the tile reappears.
            _metadataLoaded = false;
            _metadataTask = null;
            _metadataAttempts = 0;
        }
    }

    /// <summary>True if cover bytes are held in memory, so a re-render
    /// can decode from memory instead of reloading.</summary>
    internal bool HasThumbnailBytes => _thumbnailBytes != null;

    /// <summary>
    /// Restores the thumbnail after an eviction: from the held cover bytes
    /// when present, otherwise through a fresh metadata load.
    /// </summary>
    public void RecoverFromEviction()
    {
        if (Thumbnail != null)
            return;
        if (_thumbnailBytes == null)
        {
            // With no held bytes, clearing the task forces a fresh metadata load on the next call.
            ResetMetadataLoaded();
            _ = EnsureThumbnailAsync();
            return;
        }
        // With bytes held, EnsureThumbnailAsync takes the in-memory decode path.
        _ = EnsureThumbnailAsync();
    }

    /// <summary>
    /// Store raw cover bytes for later decode. Called by
    /// <see cref="VallaTix.Services.MemoryHub"/> after reading
    /// the same file for the registry cache so we don't pay two disk
    /// reads per materialized item.
    /// </summary>
    internal void StoreThumbnailBytes(byte[]? bytes)
    {
        // Null, empty or oversized input is ignored and leaves any earlier bytes in place. The cap
        // is 8 * 1024 * 1024 = 8,388,608 bytes.
        if (bytes == null || bytes.Length == 0 || bytes.Length > 8 * 1024 * 1024) return;
        _thumbnailBytes = bytes;
        VallaTix.Services.MemoryHub.CacheBytesRegister(Path, bytes.Length);
    }

    internal long ThumbnailBytesLength
    {
        get
        {
            // The field is read once so a concurrent release cannot null it between the check and
            // the Length read.
            var bytes = _thumbnailBytes;
            return bytes == null ? 0 : bytes.Length;
        }
    }

    internal void ReleaseBytesCache()
    {
        // Without bytes, a bytes-only recovery is no longer possible, so the flag is cleared with
        // them.
        _thumbnailBytes = null;
        EvictedWithBytes = false;
    }

    internal bool EvictedWithBytes;

    /// <summary>
    /// Returns true only when a thumbnail was actually dropped; it returns false while a decode is
    /// in flight or the item is in a live Home rail.
    /// </summary>
    internal bool EvictThumbnailCore()
    {
        lock (this)
        {
            if (_metadataTask != null && !_metadataTask.IsCompleted)
            {
                return false;
            }

            // Keep thumbnails for live Home rail items (see EvictThumbnail).
            if (ViewModels.HomeViewModel.Current?.IsInHomeRails(Path) == true)
            {
                return false;
            }

            var had = Thumbnail != null;
            if (had)
            {
                Thumbnail = null;
            }
            _metadataLoaded = false;
            _metadataTask = null;
            _metadataAttempts = 0;
            // Record whether a bytes-only recovery is possible.
            EvictedWithBytes = _thumbnailBytes != null;
            return had;
        }
    }

    private async Task MaterializeFromBytesAsync(byte[] bytes)
    {
        if (AppSwitches.NoThumbnails)
        {
            lock (this)
            {
                _metadataTask = null;
            }
            return;
        }

        Windows.Storage.Streams.InMemoryRandomAccessStream? stream = null;
        try
        {
            var dispatcher = WindowHelper.DispatcherQueue;
            if (dispatcher == null) return;

            // Build the stream on a background thread, limited by the decode gate.
            await BytesDecodeGate.WaitAsync();
            try
            {
                stream = await Task.Run(() =>
                {
                    var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                    using (var writer = new Windows.Storage.Streams.DataWriter(ms))
                    {
                        writer.WriteBytes(bytes);
                        writer.StoreAsync().AsTask().GetAwaiter().GetResult();
                        writer.FlushAsync().AsTask().GetAwaiter().GetResult();
                        // Detaching keeps disposal of the writer from closing ms, which is still
                        // needed for the decode.
                        writer.DetachStream();
                    }
                    // After writing, the position is at the end; the decoder must read from the
                    // start.
                    ms.Seek(0);
                    return ms;
                });
            }
            finally
            {
                BytesDecodeGate.Release();
            }

            // Continue on dispatcher
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            dispatcher.TryEnqueue(async () =>
            {
                try
                {
                    // Another path may have set a thumbnail while the stream was being built.
                    if (Thumbnail != null) return;
                    // Decode the image at most 320 px wide instead of at
                    // its full source size.
                    var bi = new BitmapImage();
                    bi.DecodePixelWidth = 320;
                    await bi.SetSourceAsync(stream);
                    Thumbnail = bi;
                    EvictedWithBytes = false;
                    VallaTix.Services.MemoryHub.Pin(this);
                    VallaTix.Services.MemoryHub.CacheBytesRegister(Path, 0L);
                }
                catch
                {
                    // Fall back to the metadata-based thumbnail.
                    _bytesFastPathFailed = true;
                    _ = LoadMetadataAsync();
                }
                finally
                {
                    lock (this)
                    {
                        // Loaded is set only when a thumbnail actually landed; otherwise the next
                        // EnsureThumbnailAsync call may retry.
                        if (Thumbnail != null) _metadataLoaded = true;
                        _metadataTask = null;
                    }
                    completion.TrySetResult(true);
                }
            });
            await completion.Task;
        }
        catch
        {
            lock (this)
            {
                _metadataTask = null;
            }
        }
        finally
        {
            stream?.Dispose();
        }
    }

    private async Task LoadMetadataAsync()
    {
        try
        {
            if (WebMediaResolver.IsWebUrl(_path))
            {
                // Web items: prefer the curated cover, then the cached
                // thumbnail recorded in WebMediaCache.
                var item = WebMediaCache.GetLocal(_path!);
                // Sync the cached duration into the item.
                if (item != null && item.DurationSec > 0)
                {
                    Duration = WebMediaCache.FormatDuration(item.DurationSec);
                }
                // The resolved cover is preferred. The cached thumbnail path is used only when no
                // cover is found, and either path must exist on disk.
                var thumbPath = CoverArtResolver.GetBestCoverPath(_path);
                if (string.IsNullOrEmpty(thumbPath))
                {
                    thumbPath = item?.ThumbnailPath;
                }
                if (!string.IsNullOrEmpty(thumbPath) && File.Exists(thumbPath))
                {
                    var dq = WindowHelper.DispatcherQueue;
                    if (dq == null) return;
                    var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    dq.TryEnqueue(() =>
                    {
                        try
                        {
                            // Checked on the UI thread because another path may have set a
                            // thumbnail first.
                            if (Thumbnail == null)
                                Thumbnail = new BitmapImage(new Uri(thumbPath));
                        }
                        catch { }
                        finally
                        {
                            loaded.TrySetResult(true);
                        }
                    });
                    await loaded.Task;
                }
                return;
            }

            var file = await EnsureStorageFileAsync();
            if (file != null)
            {
                await this.SetDurationAndThumbnailAsync(file);
            }
        }
        catch { }
        finally
        {
            lock (this)
            {
                // A load that produced no thumbnail leaves _metadataLoaded false, so
                // EnsureThumbnailAsync can try again until the attempt cap is reached.
                if (Thumbnail != null) _metadataLoaded = true;
            }
        }
    }

    private bool _bytesFastPathFailed;
}
