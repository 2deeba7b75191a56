using System;
using System.IO;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Where the program keeps the cover images that the user sets on media.
    /// </summary>
    public static class CoverArtResolver
    {
        private static readonly string[] LegacyAppNames = { "PrisarixPlayer", "VallaTix" };

        /// <summary>The folder of the custom cover images.</summary>
        public static string CoversFolder => Path.Combine(AppSettings.LocalDataFolder, "covers");

        private static string LegacyCoversFolder(string appName) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName, "covers");

        /// <summary>Copies the covers that older versions kept under ProgramData into <see cref="CoversFolder"/>.</summary>
        public static void MigrateLegacyCoversFromProgramData()
        {
            foreach (var appName in LegacyAppNames)
            {
                var legacy = LegacyCoversFolder(appName);
                if (!Directory.Exists(legacy)) continue;
                Directory.CreateDirectory(CoversFolder);
                foreach (var file in Directory.GetFiles(legacy))
                {
                    var target = Path.Combine(CoversFolder, Path.GetFileName(file));
                    if (!File.Exists(target)) File.Copy(file, target);
                }
            }
        }

        /// <summary>Deletes the ProgramData covers folders once their covers were copied and the database points at the new folder.</summary>
        public static void DeleteLegacyProgramDataFolders()
        {
            foreach (var appName in LegacyAppNames)
            {
                try
                {
                    var legacy = LegacyCoversFolder(appName);
                    if (Directory.Exists(legacy)) Directory.Delete(legacy, recursive: true);
                }
                catch { }
            }
        }
    }
}
