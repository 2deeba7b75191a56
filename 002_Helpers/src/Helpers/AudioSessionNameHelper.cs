using System;
using System.Collections.Generic;

namespace VallaTix.Helpers
{
    /// <summary>
    /// How the player's audio shows in the Windows volume mixer: the name of its sessions, and
    /// the level of the sessions of its WebView2 processes (web playback has no volume of its own).
    /// </summary>
    public static class AudioSessionNameHelper
    {
        private const string WebViewExe = "msedgewebview2.exe";

        /// <summary>
        /// Names this process's sessions and its WebView2 processes' sessions in the mixer.
        /// A session only exists once sound has played, so callers repeat this later on.
        /// </summary>
        public static void SetSessionDisplayName(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return;
            AudioSessionInterop.Post("display-name", () =>
            {
                var owners = new HashSet<int>(ChildProcessMemory.GetDescendantIds(WebViewExe)) { Environment.ProcessId };
                AudioSessionInterop.ForEachSession(owners.Contains, (control, _) => control.SetDisplayName(displayName, IntPtr.Zero));
            });
        }

        /// <summary>
        /// Sets the mixer level (0..1) and mute state of the sessions of this process's WebView2
        /// processes. Runs on a worker thread; only the latest of quick successive calls is applied.
        /// </summary>
        public static void RequestWebVolume(float volume01, bool muted)
        {
            var level = Math.Clamp(volume01, 0f, 1f);
            AudioSessionInterop.Post("web-volume", () =>
            {
                var owners = new HashSet<int>(ChildProcessMemory.GetDescendantIds(WebViewExe));
                if (owners.Count == 0) return;
                AudioSessionInterop.ForEachSession(owners.Contains, (_, simple) =>
                {
                    simple.SetMasterVolume(level, IntPtr.Zero);
                    simple.SetMute(muted, IntPtr.Zero);
                });
            });
        }
    }
}
