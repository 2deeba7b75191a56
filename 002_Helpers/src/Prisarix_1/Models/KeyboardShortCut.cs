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

        public KeyboardShortCut THIS { get { return this; } }
    }
}
