/*
 * Log row for a media path found missing, recording when it was detected and where it came from.
 */
#pragma warning disable IDE1006

using System;
using System.ComponentModel.DataAnnotations;

namespace VallaTix.Database
{
    public class MissingMediaLogData
    {
        [Key]
        public int Id { get; set; }
        public string? Section { get; set; }
        public string? Path { get; set; }
        public DateTime DetectedDate { get; set; }
        public string? OriginalPlaylist { get; set; }
        /// <summary>
        /// When null, the restore pass orders this row by its negated Id.
        /// </summary>
        public int? OriginalId { get; set; }
        public string? Sections { get; set; }
    }
}
