using System;

namespace VallaTix.Database
{
    /// <summary>
    /// The per-item stereoscopic mode.
    /// </summary>
    public class MediaStereoModeData
    {
        public int Id { get; set; }

        public string Path { get; set; }

        /// <summary>One of the StereoModes values.</summary>
        public string StereoMode { get; set; }

        public DateTime? UpdatedAt { get; set; }
    }
}
