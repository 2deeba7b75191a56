/*
 * Creates every table and index the DatabaseContext maps, using raw SQL. Each CREATE uses IF NOT
 * EXISTS, so running it against a database that already has these tables changes nothing. The same
 * clause also means an existing table keeps its existing columns: a table made earlier with fewer
 * columns is not widened here. Flags such as IsExpanded or IncludeMusic are stored as INTEGER, and
 * positions and weights as REAL.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VallaTix.Database.Migrations
{
    /// <summary>
    /// The tables that DbHelper reads and writes. IF NOT EXISTS keeps a database whose
    /// tables were made by DbHelper's Ensure* methods as it is.
    /// </summary>
    [DbContext(typeof(DatabaseContext))]
    [Migration("20240101000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// The statements run in order. Each index follows its table because SQLite cannot index a
        /// table that does not exist yet.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Columns marked NOT NULL with a DEFAULT take that default when an insert omits them.
            // This holds for Position, Views and the other counters in the statements below.
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS FileDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Position REAL NOT NULL DEFAULT 0, Views INTEGER NOT NULL DEFAULT 0);");
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS PlaylistDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Playlist TEXT, Color TEXT, Icon TEXT, GroupName TEXT, SortOrder INTEGER NOT NULL DEFAULT 0, Kind TEXT, SourcePath TEXT);");
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS PlaylistFileDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Playlist TEXT);");
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS PlaylistGroupDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, SortOrder INTEGER NOT NULL DEFAULT 0, IsExpanded INTEGER NOT NULL DEFAULT 1, Color TEXT, Icon TEXT, ParentGroupName TEXT);");
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS PlaylistCustomOrderDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Playlist TEXT, Path TEXT, CustomIndex INTEGER NOT NULL DEFAULT 0);");
            // ItemCount and the three Include flags get their values from these defaults when a
            // folder row is inserted without them.
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS LibraryFolderDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Title TEXT, Kind TEXT, Token TEXT, SortOrder INTEGER NOT NULL DEFAULT 0, ItemCount INTEGER NOT NULL DEFAULT -1, IncludeVideo INTEGER NOT NULL DEFAULT 1, IncludeImage INTEGER NOT NULL DEFAULT 1, IncludeMusic INTEGER NOT NULL DEFAULT 1);");
            // A folder may appear once per Kind but not twice with the same Kind, and a duplicate
            // insert fails with a constraint error. SQLite compares TEXT with binary collation
            // here, so paths differing only in letter case count as different rows, while
            // DbHelper's path checks ignore case.
            migrationBuilder.Sql("CREATE UNIQUE INDEX IF NOT EXISTS IX_LibraryFolderDatas_Path_Kind ON LibraryFolderDatas (Path, Kind);");
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS MediaItemDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Title TEXT, Kind TEXT, Duration TEXT, RootPath TEXT, Rating INTEGER NOT NULL DEFAULT 0, IsFavorite INTEGER NOT NULL DEFAULT 0);");
            // A unique Path means each media file has at most one row. Case-differing paths still
            // count as distinct values.
            migrationBuilder.Sql("CREATE UNIQUE INDEX IF NOT EXISTS IX_MediaItemDatas_Path ON MediaItemDatas (Path);");
            // A non-unique index that speeds lookups of the items filed under one root folder.
            migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS IX_MediaItemDatas_RootPath ON MediaItemDatas (RootPath);");
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS ExcludedPathDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, IsDirectory INTEGER NOT NULL DEFAULT 0, RootPath TEXT);");
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS CustomVolumeDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Volume INTEGER NOT NULL DEFAULT 0);");
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS CustomCoverArtDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, AudioPath TEXT, CoverImagePath TEXT);");
            // Allows at most one custom cover per audio path.
            migrationBuilder.Sql("CREATE UNIQUE INDEX IF NOT EXISTS IX_CustomCoverArtDatas_AudioPath ON CustomCoverArtDatas (AudioPath);");
            // The inline UNIQUE gives Path the same one-row-per-file rule as a separate unique
            // index would.
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS MediaStereoModeDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT UNIQUE, StereoMode TEXT, UpdatedAt TEXT);");
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS MediaPriorityDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Weight REAL NOT NULL DEFAULT 1);");
            // DetectedDate is NOT NULL, so an insert that leaves it out stores the column default.
            migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS MissingMediaLogDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Section TEXT, Path TEXT, DetectedDate TEXT NOT NULL DEFAULT '', OriginalPlaylist TEXT, OriginalId INTEGER, Sections TEXT);");
        }
    }
}
