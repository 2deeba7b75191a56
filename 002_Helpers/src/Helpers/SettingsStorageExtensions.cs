using System;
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

        /// <summary>Where the content bar is placed; on the right unless the user chose otherwise.</summary>
        public static ContentBarPosition ReadContentBarPosition(this IDictionary<string, object> values) =>
            values.TryGetValue(ContentBarPositionKey, out var value) && Enum.TryParse<ContentBarPosition>(value?.ToString(), out var position)
                ? position
                : ContentBarPosition.Right;
    }
}
