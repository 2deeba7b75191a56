/*
 * Holds one root folder's path, folder handle and media-type include flags, plus the videos
 * collected for it.
 */
using System.Collections.Generic;
using Windows.Storage;
using VallaTix.Models;

namespace VallaTix.Services
{
    public class RootLibrary
    {
        public string Path { get; set; }
        public StorageFolder? Folder { get; set; }
        /// <summary>
        /// Both counts start at -1, which is distinct from a real count of zero.
        /// </summary>
        public int FileCount { get; set; } = -1;
        public int PersistedItemCount { get; set; } = -1;
        public bool IncludeVideo { get; set; } = true;
        public bool IncludeImage { get; set; } = true;
        public bool IncludeMusic { get; set; } = true;
        public List<Video> Videos { get; } = new();
    }
}
