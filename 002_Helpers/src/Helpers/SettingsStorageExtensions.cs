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

        /// <summary>Where the content bar stands (the stored <see cref="ContentBarPositionKey"/>); right when none is stored.</summary>
        public static ContentBarPosition ReadContentBarPosition(this IDictionary<string, object> values)
        {
            return values.TryGetValue(ContentBarPositionKey, out var stored) && stored != null &&
                   System.Enum.TryParse(stored.ToString(), true, out ContentBarPosition position) &&
                   System.Enum.IsDefined(position)
                ? position
                : ContentBarPosition.Right;
        }
    }
}
