using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace VallaTix.Database
{
    public static partial class DbHelper
    {
        /// <summary>The first entry of the batch whose file is back at its logged path, or null.</summary>
        public static Task<MissingMediaLogData> FindRecoverableMissingEntryAsync(IEnumerable<MissingMediaLogData> batch)
        {
            return Task.Run(() => batch?.FirstOrDefault(e => !string.IsNullOrEmpty(e.Path) && File.Exists(e.Path)));
        }

        /// <summary>True when <paramref name="path"/> lies under <paramref name="folder"/> (either separator, any case).</summary>
        private static bool PathStartsWith(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) return false;
            return path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The path that <paramref name="path"/> under <paramref name="oldFolder"/> has once the folder moved to <paramref name="newFolder"/>.</summary>
        private static string RelinkMovedPath(string path, string oldFolder, string newFolder)
        {
            return newFolder + path.Substring(oldFolder.Length);
        }

        /// <summary>How many entries the missing-media log still holds once <paramref name="relinked"/> of them were relinked.</summary>
        private static int ComputeGlobalMissingTotal(int relinked)
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            return db.MissingMediaLogDatas.Count();
        }

        public static async Task<List<LibraryFolderData>> GetAllLibraryFoldersAsync()
        {
            using DatabaseContext MyDb = new();
            EnsureLibraryFolderSortOrderColumn(MyDb);
            return await MyDb.LibraryFolderDatas.OrderBy(a => a.Kind).ThenBy(a => a.SortOrder).ToListAsync();
        }

        /// <summary>Adds the folder of the file <paramref name="path"/> as a library folder of <paramref name="kind"/>
        /// unless a library folder of that kind already holds the file.</summary>
        public static async Task<bool> AddMediaFolderIfNotExistsAsync(string path, string kind)
        {
            var folder = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(folder)) return false;
            var folders = await GetLibraryFolders(kind);
            if (folders.Any(f => PathStartsWith(path, f.Path?.TrimEnd('\\', '/')))) return false;
            return await AddLibraryFolder(folder, new DirectoryInfo(folder).Name, kind);
        }

        /// <summary>Removes every missing-media log entry for <paramref name="path"/>; returns how many.</summary>
        public static async Task<int> RemoveMissingMediaLogAsync(string path)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            var rows = await db.MissingMediaLogDatas.Where(a => a.Path.ToLower() == path.ToLower()).ToListAsync();
            db.MissingMediaLogDatas.RemoveRange(rows);
            await db.SaveChangesAsync();
            return rows.Count;
        }

        /// <summary>The indexed and the logged missing media paths in the folder of <paramref name="path"/>.</summary>
        public static async Task<List<string>> GetMediaPathsByFolderAsync(string path)
        {
            var folder = Path.GetDirectoryName(path);
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            var paths = await db.MediaItemDatas.Select(a => a.Path).ToListAsync();
            paths.AddRange(await db.MissingMediaLogDatas.Select(a => a.Path).ToListAsync());
            return paths.Where(p => PathStartsWith(p, folder)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Relinks the folder of the missing entry <paramref name="id"/> (at <paramref name="path"/>) to <paramref name="newFolder"/>;
        /// true when that entry was found there and left the log.</summary>
        public static async Task<bool> UpdateMediaFolderPathAsync(int id, string path, string newFolder)
        {
            var (relinked, _) = await RelinkMovedLibraryFolderAsync(Path.GetDirectoryName(path), newFolder);
            if (relinked == 0) return false;
            using var db = new DatabaseContext();
            return !await db.MissingMediaLogDatas.AnyAsync(a => a.Id == id);
        }
    }
}
