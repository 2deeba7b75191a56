using System;
using Microsoft.UI.Xaml;
using VallaTix.Models;

namespace VallaTix.Helpers
{
    public static partial class CoverArtResolver
    {
        /// <summary>
        /// Keeps a view's cover current: while <paramref name="owner"/> is loaded, a
        /// <see cref="CoverChanged"/> for the path of the video it shows (<paramref name="getVideo"/>)
        /// reloads that video's thumbnail and then calls <paramref name="apply"/> on the UI thread to
        /// repaint the owner. The owner is unsubscribed when it unloads and subscribed again when it
        /// loads, so a recycled or removed element is not kept alive by the event.
        /// </summary>
        public static void Watch(FrameworkElement owner, Func<FrameworkElement, Video> getVideo, Action<FrameworkElement> apply)
        {
            if (owner == null || getVideo == null || apply == null) return;

            bool subscribed = false;
            Action<string> handler = path =>
            {
                var queue = owner.DispatcherQueue;
                queue?.TryEnqueue(async () =>
                {
                    try
                    {
                        var video = getVideo(owner);
                        if (video == null || !string.Equals(video.Path, path, StringComparison.OrdinalIgnoreCase))
                            return;
                        // The version went up: this drops the old cover and loads the new one.
                        await video.EnsureThumbnailAsync();
                        apply(owner);
                    }
                    catch
                    {
                    }
                });
            };

            void Subscribe()
            {
                if (subscribed) return;
                subscribed = true;
                CoverChanged += handler;
            }

            void Unsubscribe()
            {
                if (!subscribed) return;
                subscribed = false;
                CoverChanged -= handler;
            }

            owner.Loaded += (s, e) => Subscribe();
            owner.Unloaded += (s, e) => Unsubscribe();
            if (owner.IsLoaded) Subscribe();
        }
    }
}
