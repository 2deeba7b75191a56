/*
 * Fades an element's Opacity to To over Duration by building and starting a new Storyboard on each
 * call.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using System;

namespace VallaTix.Helpers
{
    public class OpacityAnimation
    {
        public TimeSpan Duration { get; set; } = TimeSpan.FromMilliseconds(500);
        public double To { get; set; }
        public double? From { get; set; }

        public void StartAnimation(UIElement element)
        {
            // A zero or negative Duration is clamped to 1 ms, so the change still runs as an
            // animation that ends almost at once.
            var duration = Duration <= TimeSpan.Zero
                ? TimeSpan.FromMilliseconds(1)
                : Duration;

            var animation = new DoubleAnimation
            {
                To = To,
                Duration = new Duration(duration)
            };

            // Without From, the animation starts from the element's current opacity.
            if (From.HasValue)
            {
                animation.From = From.Value;
            }

            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            Storyboard.SetTarget(animation, element);
            Storyboard.SetTargetProperty(animation, "Opacity");
            storyboard.Begin();
        }
    }
}
