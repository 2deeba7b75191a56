/*
 * Event data with two flags for enabling previous and next buttons, both false unless set.
 */
using System;

namespace VallaTix.Helpers
{
    public class CurrentPlaybackListItemChangedEventArgs : EventArgs
    {
        public bool PreviousButtonEnabled { get; set; }
        public bool NextButtonEnabled { get; set; }
    }
}
