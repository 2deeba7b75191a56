/*
 * Event data carrying a title string that starts empty, not null.
 */
using System;

namespace VallaTix.Helpers
{
    public class CurrentItemOpenedEventArgs : EventArgs
    {
        public string CurrentTitle { get; set; } = "";
    }
}
