using System.Collections.Generic;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Writes to the program's settings (<see cref="AppSettings.Values"/>) and the keys that have no property there.
    /// </summary>
    public static class SettingsStorageExtensions
    {
        public const string ContentBarPositionKey = "ContentBarPosition";

        /// <summary>Stores <paramref name="value"/> under <paramref name="key"/> and saves the settings file.</summary>
        public static void SaveString(this IDictionary<string, object> values, string key, string value)
        {
            values[key] = value;
            AppSettings.Save();
        }
    }
}
