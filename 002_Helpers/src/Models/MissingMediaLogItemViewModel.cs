/*
 * Holds one logged record of a path with its section, detection date and source playlist, and
 * derives display text from them: file name and folder split from Path, and a section label that
 * names the playlist only when it is a star playlist.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.IO;
using System.Linq;
using VallaTix.Helpers;

namespace VallaTix.Models
{
    public partial class MissingMediaLogItemViewModel : ObservableObject
    {
        public int Id { get; set; }
        public string Section { get; set; }
        public string Path { get; set; }
        public DateTime DetectedDate { get; set; }
        public string OriginalPlaylist { get; set; }
        public int? OriginalId { get; set; }

        // Computed Properties
        public string FormattedDate => DetectedDate.ToString("yyyy-MM-dd HH:mm");
        public string FileName => System.IO.Path.GetFileName(Path);
        /// <summary>
        /// GetDirectoryName yields null for a root path such as C:\ or a null Path.
        /// </summary>
        public string FolderPath => System.IO.Path.GetDirectoryName(Path);

        public string DisplaySection
        {
            get
            {
                // Append the star playlist name when the entry came from one
                if (!string.IsNullOrEmpty(OriginalPlaylist) && PlaylistDefaults.StarNames.Contains(OriginalPlaylist))
                {
                    // Example: Section "Video" from star playlist P shows "Video (P)"; any other
                    // or empty playlist leaves Section alone.
                    return $"{Section} ({OriginalPlaylist})";
                }
                return Section;
            }
        }
    }
}
