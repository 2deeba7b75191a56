/*
 * Runs stereo (3D) detection over a list of videos in parallel, counts the 3D results and pushes
 * changed modes to the UI. A single-permit gate keeps a background catch-up scan and a manual scan
 * from running together. A manual scan cancels the shared token, waits for the gate and installs a
 * fresh token; its caller must call EndScan afterwards to release the gate. The background scan
 * skips entirely when the gate is busy and releases it itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.UI.Xaml;
using global::Microsoft.UI.Dispatching;
using global::VallaTix.Database;
using global::VallaTix.Extensions;
using global::VallaTix.Helpers;
using global::VallaTix.Models;
using global::VallaTix.Views;

namespace VallaTix.Services
{
public static class StereoScanService
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static CancellationTokenSource _cts = new();

    public static async Task<(int detected, int total)> ScanCoreAsync(
        List<Video> videos, int maxParallelism,
        Action<int, int>? progress, CancellationToken token,
        bool forceReanalysis = false)
    {
        int detected = 0;
        int processed = 0;
        int total = videos.Count;

        // Math.Max turns zero or a negative value into 1.
        var opts = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallelism), CancellationToken = token };
        await Parallel.ForEachAsync(videos, opts, async (video, ct) =>
        {
            ct.ThrowIfCancellationRequested();
            // Read before detection so a changed result can be recognised afterwards.
            string persistedMode = DbHelper.GetMediaStereoModeCached(video.Path);

            string finalMode = await StereoDetectionHelper.DetectStereoModeAsync(video.Path, allowVisualParallax: true, forceReanalysis: forceReanalysis);

            // Any non-empty mode other than "2D", compared case-insensitively, counts as 3D; null
            // or empty counts as 2D.
            bool is3D = !string.IsNullOrEmpty(finalMode) && !string.Equals(finalMode, "2D", StringComparison.OrdinalIgnoreCase);
            if (is3D)
            {
                Interlocked.Increment(ref detected);
            }

            // UI-facing updates run only when the mode changed; they go through the main window's
            // dispatcher when it exists, otherwise on the worker thread.
            if (!string.Equals(persistedMode, finalMode, StringComparison.OrdinalIgnoreCase))
            {
                MediaGalleryServer.Instance.InvalidateThumb(video.Path);
                var dq = WindowHelper.MainWindow?.DispatcherQueue;
                if (dq is not null)
                {
                    dq.TryEnqueue(() =>
                    {
                        video.StereoMode = finalMode;
                        if (is3D) _ = Extensions.IVideoFolderExtensions.RefreshThumbnailForcedAsync(video);
                        CoverArtResolver.NotifyCoverChanged(video.Path);
                    });
                }
                else
                {
                    video.StereoMode = finalMode;
                    if (is3D) _ = Extensions.IVideoFolderExtensions.RefreshThumbnailForcedAsync(video);
                    CoverArtResolver.NotifyCoverChanged(video.Path);
                }
            }

            int done = Interlocked.Increment(ref processed);
            // Progress fires every tenth finished item and at the last; with 25 videos it reports
            // 10, 20 and 25, counted in completion order.
            if (progress is not null && (done % 10 == 0 || done == total))
            {
                progress(done, total);
            }
        });

        // Reached only when the loop finishes; a cancellation throws out of ForEachAsync first.
        try { global::VallaTix.Views.TestGalleryPage.NotifyItemsChangedExternally(); } catch { }
        return (detected, total);
    }

    public static async Task BeginManualScanAsync()
    {
        // Cancelling before waiting makes a running background scan stop and release the gate; the
        // new token lets the manual scan start uncancelled.
        _cts.Cancel();
        await Gate.WaitAsync();
        _cts.Dispose();
        _cts = new CancellationTokenSource();
    }

    public static void EndScan()
    {
        Gate.Release();
    }

    public static async Task RunBackgroundCatchUpAsync()
    {
        // A zero timeout never waits: if a manual scan holds the gate, the catch-up is skipped.
        if (!await Gate.WaitAsync(0)) return;
        try
        {
            var videos = LibraryCache.Current.Videos?
                .Where(v => v is not null && !string.IsNullOrEmpty(v.Path) && !FileHelper.IsAudioPath(v.Path))
                .ToList() ?? new List<Video>();
            if (videos.Count == 0) return;

            // Two workers, no progress, and the current token, so a later manual scan can cancel
            // it.
            await ScanCoreAsync(videos, 2, null, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // manual scan took over — expected, not an error
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("Background 3D scan failed", ex);
        }
        finally
        {
            Gate.Release();
        }
    }
}
}
