using System.Threading.Tasks;
using VallaTix.Helpers;
using System;
using System.Threading.Tasks;

namespace VallaTix.Services;

/// VLC preloading is expensive, so it runs once in the background and callers can await it.
public static class MediaResources
{
    private static readonly TaskCompletionSource<bool> ReadySource = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static bool IsReady => ReadySource.Task.IsCompleted;

    public static event Action? WaitStarted;
    public static event Action? ReadyChanged;

    // Loads the native VLC core off the calling thread. Idempotent: IsReady
    // short-circuits once the one-shot warm-up has run.
    public static void WarmUp()
    {
        if (IsReady)
            return;
        _ = Task.Run(() =>
        {
            try
            {
                VlcPlaybackList.PreloadVlc();
            }
            finally
            {
                ReadySource.TrySetResult(true);
                ReadyChanged?.Invoke();
            }
        });
    }

    public static async Task WaitUntilReadyAsync()
    {
        if (IsReady)
            return;
        WaitStarted?.Invoke();
        await ReadySource.Task;
    }
}
