/*
 * Opens the program's SQLite database through Entity Framework Core. Each DbSet maps one entity
 * class to the table named after the property, which the InitialCreate migration creates. Every
 * new context connects to whatever file DatabasePath names when that context is configured.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace VallaTix.Database
{
    /// <summary>
    /// The program's SQLite database at <see cref="DatabasePath"/>; its schema is in Migrations.
    /// </summary>
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// The file sits under the user's local application data folder. The property is static and
        /// settable, so a new value affects every context created after the change, never one
        /// already open.
        /// </summary>
        public static string DatabasePath { get; set; } = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrisarixPlayer", "FVPDatabase5.db");

        public DbSet<FileData> FileDatas { get; set; }
        public DbSet<PlaylistData> PlaylistDatas { get; set; }
        public DbSet<PlaylistFileData> PlaylistFileDatas { get; set; }
        public DbSet<PlaylistGroupData> PlaylistGroupDatas { get; set; }
        public DbSet<PlaylistCustomOrderData> PlaylistCustomOrderDatas { get; set; }
        public DbSet<LibraryFolderData> LibraryFolderDatas { get; set; }
        public DbSet<MediaItemData> MediaItemDatas { get; set; }
        public DbSet<ExcludedPathData> ExcludedPathDatas { get; set; }
        public DbSet<CustomVolumeData> CustomVolumeDatas { get; set; }
        public DbSet<CustomCoverArtData> CustomCoverArtDatas { get; set; }
        public DbSet<MediaStereoModeData> MediaStereoModeDatas { get; set; }
        public DbSet<MediaPriorityData> MediaPriorityDatas { get; set; }
        public DbSet<MissingMediaLogData> MissingMediaLogDatas { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Runs once per context instance, so this connection string decides which file that
            // context opens.
            optionsBuilder.UseSqlite("Data Source=" + DatabasePath);
        }
    }
}
