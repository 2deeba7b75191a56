namespace VallaTix.Helpers
{
    /// <summary>
    /// The screen being shown (e.g. "Library", "Settings", "Playlist:&lt;name&gt;") and the view choices
    /// remembered for each screen when the user keeps view states.
    /// </summary>
    public static class ViewState
    {
        public const string RememberViewStatesKey = "RememberViewStates";

        public static string CurrentContext { get; set; }

        public static bool RememberViewStates =>
            !AppSettings.Values.TryGetValue(RememberViewStatesKey, out var value) || value?.ToString() != "False";

        private static string GroupByPathKey => "GroupByPath_" + (CurrentContext ?? string.Empty);

        /// <summary>Whether the current screen groups its items by folder.</summary>
        public static bool ReadGroupByPath() =>
            RememberViewStates && AppSettings.Values.TryGetValue(GroupByPathKey, out var value) && value?.ToString() == "True";

        public static void SaveGroupByPath(bool value)
        {
            if (RememberViewStates)
                AppSettings.Values.SaveString(GroupByPathKey, value ? "True" : "False");
        }
    }
}
