using System;
using System.Collections.Generic;
using System.Linq;
using VallaTix.Helpers;

namespace VallaTix.Data
{
    /// <summary>
    /// An action of the player that a keyboard shortcut can run. Its command id is the resource key of its
    /// name; the tip is the key the player uses for it by default.
    /// </summary>
    public sealed class ShortcutAction
    {
        // (command id, context key, default key) in the order the shortcut list shows them.
        private static readonly (string CommandId, string ContextKey, string DefaultKey)[] Actions =
        {
            ("PlayPause", "ShortcutContextPlayback", "SpaceBar"),
            ("MuteUnMute", "ShortcutContextPlayback", "M"),
            ("FullScreen", "ShortcutContextNavigation", "F/Esc"),
            ("VolumeUp", "ShortcutContextPlayback", "Up"),
            ("VolumeDown", "ShortcutContextPlayback", "Down"),
            ("NextTrack", "ShortcutContextNavigation", "NextTrackShortcut"),
            ("PreviousTrack", "ShortcutContextNavigation", "PreviousTrackShortcut"),
            ("MusicNextTrack", "ShortcutContextPlayback", "MusicNextTrackShortcut"),
            ("MusicPreviousTrack", "ShortcutContextPlayback", "MusicPreviousTrackShortcut"),
            ("Seek30Forward", "ShortcutContextPlayback", "Right30"),
            ("Seek30Backward", "ShortcutContextPlayback", "Left30"),
            ("ToggleLooping", "ShortcutContextPlayback", "L"),
            ("DeleteMedia", "ShortcutContextNavigation", "Supr"),
            ("RenamePlaylistShortcutDesc", "ShortcutContextNavigation", "F2"),
            ("ImageCopyClipboard", "ShortcutContextImage", "Ctrl + C"),
            ("ImageZoomNative", "ShortcutContextImage", "0"),
            ("ImageZoomWidth", "ShortcutContextImage", "8"),
            ("ImageZoomFit", "ShortcutContextImage", "9"),
            ("ImageMeta", "ShortcutContextImage", "Tab"),
            ("ImagePrev", "ShortcutContextImage", "ImagePrevShortcut"),
            ("ImageNext", "ShortcutContextImage", "ImageNextShortcut"),
            ("ImageRotateLeft", "ShortcutContextImage", "ImageRotateLeftShortcut"),
            ("ImageRotateRight", "ShortcutContextImage", "ImageRotateRightShortcut"),
            ("ImageMirror", "ShortcutContextImage", "ImageMirrorShortcut"),
            ("ColorPickerTitle", "ShortcutContextImage", "L"),
        };

        private ShortcutAction(string commandId, string context, string title, string tip, bool withTip)
        {
            CommandId = commandId;
            Context = context;
            Title = title;
            Tip = tip;
            Display = withTip ? $"{context}: {title} ({tip})" : $"{context}: {title}";
        }

        /// <summary>The action's id, stored in <see cref="Models.KeyboardShortCut.CommandId"/>.</summary>
        public string CommandId { get; }

        /// <summary>Where the action works (playback, navigation, images).</summary>
        public string Context { get; }

        /// <summary>The action's name in the interface language.</summary>
        public string Title { get; }

        /// <summary>The key the player uses for the action by default.</summary>
        public string Tip { get; }

        /// <summary>The text a list shows for the action.</summary>
        public string Display { get; }

        /// <summary>Every action, shown as "context: name".</summary>
        public static IReadOnlyList<ShortcutAction> FullTitle => Build(withTip: false);

        /// <summary>Every action, shown as "context: name (default key)".</summary>
        public static IReadOnlyList<ShortcutAction> FullTitleWithTip => Build(withTip: true);

        /// <summary>The action with <paramref name="commandId"/> in <paramref name="actions"/>, or null.</summary>
        public static ShortcutAction Find(IEnumerable<ShortcutAction> actions, string commandId) =>
            actions?.FirstOrDefault(a => string.Equals(a.CommandId, commandId, StringComparison.OrdinalIgnoreCase));

        public override string ToString() => Display;

        // Built on each read so the names follow the interface language.
        private static IReadOnlyList<ShortcutAction> Build(bool withTip) =>
            Actions.Select(a => new ShortcutAction(
                    a.CommandId,
                    a.ContextKey.GetLocalized(),
                    a.CommandId.GetLocalized(),
                    a.DefaultKey.GetLocalized(),
                    withTip))
                .ToList();
    }
}
