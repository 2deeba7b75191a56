namespace VallaTix.Models
{
    public class KeyboardShortCut
    {
        public string? Description { get; set; }
        public string? ShortCut { get; set; }
        public string? Context { get; set; }

        // Icon of the shortcut, with its path data and badge text.
        public VallaTix.Controls.PackIconMaterialDesignKind Kind { get; set; }
        public string? IconPathData { get; set; }
        public string? BadgeText { get; set; }

        // A shortcut the user created: the action it runs, its key (a VirtualKey name) and modifiers.
        public string? CommandId { get; set; }
        public string? KeyCode { get; set; }
        public bool Ctrl { get; set; }
        public bool Shift { get; set; }
        public bool Alt { get; set; }
        public string? Name { get; set; }

        /// <summary>The file that stores the user's shortcuts (a JSON array), made with an empty list when missing.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public Windows.Storage.StorageFile KeyShortCutsConfigFile
        {
            get
            {
                // Every read of this property touches the disk and may create the file.
                var path = System.IO.Path.Combine(VallaTix.Helpers.AppSettings.Instance.SettingsFolder, KeyShortCutsFileName);
                if (!System.IO.File.Exists(path))
                    System.IO.File.WriteAllText(path, "[]");
                // Blocks the calling thread until the asynchronous WinRT lookup completes.
                return Windows.Storage.StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
            }
        }

        public const string KeyShortCutsFileName = "keyboard-shortcuts.json";

        /// <summary>
        /// Kept out of JSON because it refers back to the object itself.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public KeyboardShortCut THIS { get { return this; } }
    }
}
