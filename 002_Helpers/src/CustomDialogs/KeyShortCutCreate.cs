using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using VallaTix.Data;
using VallaTix.Helpers;
using Windows.System;
using Windows.UI.Core;

namespace VallaTix.CustomDialogs
{
    /// <summary>
    /// The dialog that creates a keyboard shortcut (an action, a key and its modifiers) or changes the
    /// modifiers of a stored one. The caller fills it before <see cref="ShowAsync"/> and reads the choice
    /// from <see cref="DialogResult"/>, <see cref="CommandIdText"/>, <see cref="KeyCode"/> and the check boxes.
    /// </summary>
    public static class KeyShortCutCreate
    {
        private static readonly HashSet<VirtualKey> ModifierKeys = new()
        {
            VirtualKey.Control, VirtualKey.LeftControl, VirtualKey.RightControl,
            VirtualKey.Shift, VirtualKey.LeftShift, VirtualKey.RightShift,
            VirtualKey.Menu, VirtualKey.LeftMenu, VirtualKey.RightMenu,
            VirtualKey.LeftWindows, VirtualKey.RightWindows,
        };

        private static CheckBox _isCtrl;
        private static CheckBox _isShift;
        private static CheckBox _isAlt;
        private static InfoBar _contentBox;

        /// <summary>The actions offered for a new shortcut; for an edited one, where its action's name is found.</summary>
        public static IReadOnlyList<ShortcutAction> ShortCutActions { get; set; }

        /// <summary>The action of the shortcut being edited (shown, not editable); null for a new shortcut.</summary>
        public static TextBlock EditShortcutCommandId { get; set; }

        /// <summary>The key of the shortcut being edited (shown, not editable); null for a new shortcut.</summary>
        public static TextBlock EditShortcutKeyCode { get; set; }

        public static CheckBox IsCtrl => _isCtrl ??= new CheckBox { Content = "Ctrl" };
        public static CheckBox IsShift => _isShift ??= new CheckBox { Content = "Shift" };
        public static CheckBox IsAlt => _isAlt ??= new CheckBox { Content = "Alt" };

        /// <summary>The message bar of the dialog: says what is missing when Save is pressed too early.</summary>
        public static InfoBar ContentBox => _contentBox ??= new InfoBar
        {
            Severity = InfoBarSeverity.Warning,
            IsClosable = true,
            IsOpen = false,
        };

        /// <summary>How the last <see cref="ShowAsync"/> was closed.</summary>
        public static ContentDialogResult DialogResult { get; private set; }

        /// <summary>The chosen key; <see cref="VirtualKey.None"/> until one is pressed.</summary>
        public static VirtualKey KeyCode { get; private set; }

        /// <summary>The command id of the chosen action; null until one is chosen.</summary>
        public static string CommandIdText { get; private set; }

        /// <summary>Shows the dialog on the main window and waits until it is closed.</summary>
        public static async Task ShowAsync()
        {
            DialogResult = ContentDialogResult.None;
            CommandIdText = EditShortcutCommandId?.Text;
            KeyCode = EditShortcutKeyCode != null && Enum.TryParse(EditShortcutKeyCode.Text, true, out VirtualKey stored)
                ? stored
                : VirtualKey.None;

            var content = new StackPanel { Spacing = 12, MinWidth = 360 };
            content.Children.Add(BuildActionPart());
            content.Children.Add(BuildKeyPart());

            var modifiers = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            foreach (var box in new[] { IsCtrl, IsShift, IsAlt })
                modifiers.Children.Add(Detached(box));
            content.Children.Add(modifiers);
            content.Children.Add(Detached(ContentBox));

            var dialog = new ContentDialog
            {
                Title = EditShortcutCommandId == null
                    ? "KeyShortCutCreate_NewTitle".GetLocalized("New keyboard shortcut")
                    : "KeyShortCutCreate_EditTitle".GetLocalized("Edit keyboard shortcut"),
                Content = content,
                PrimaryButtonText = "KeyShortCutCreate_Save".GetLocalized("Save"),
                CloseButtonText = "Cancel".GetLocalized("Cancel"),
                DefaultButton = ContentDialogButton.Primary,
            };
            dialog.PrimaryButtonClick += OnPrimaryButtonClick;
            DialogHelper.Apply(dialog);

            try
            {
                DialogResult = await dialog.ShowAsync();
            }
            finally
            {
                dialog.PrimaryButtonClick -= OnPrimaryButtonClick;
                // The controls are shown again next time: free them from this dialog.
                content.Children.Clear();
                modifiers.Children.Clear();
            }
        }

        private static FrameworkElement BuildActionPart()
        {
            var part = new StackPanel { Spacing = 4 };
            part.Children.Add(new TextBlock { Text = "KeyShortCutCreate_Action".GetLocalized("Action") });

            if (EditShortcutCommandId != null)
            {
                part.Children.Add(Detached(EditShortcutCommandId));
                var action = ShortcutAction.Find(ShortCutActions, EditShortcutCommandId.Text);
                if (action != null)
                    part.Children.Add(new TextBlock { Text = action.Display, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
                return part;
            }

            var actions = new ComboBox
            {
                ItemsSource = ShortCutActions,
                PlaceholderText = "KeyShortCutCreate_ChooseAction".GetLocalized("Choose an action"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            actions.SelectionChanged += (_, _) =>
            {
                CommandIdText = (actions.SelectedItem as ShortcutAction)?.CommandId;
                ContentBox.IsOpen = false;
            };
            part.Children.Add(actions);
            return part;
        }

        private static FrameworkElement BuildKeyPart()
        {
            var part = new StackPanel { Spacing = 4 };
            part.Children.Add(new TextBlock { Text = "KeyShortCutCreate_Key".GetLocalized("Key") });

            if (EditShortcutKeyCode != null)
            {
                part.Children.Add(Detached(EditShortcutKeyCode));
                return part;
            }

            var keyBox = new TextBox
            {
                IsReadOnly = true,
                PlaceholderText = "KeyShortCutCreate_PressKey".GetLocalized("Press a key"),
            };
            // PreviewKeyDown sees the keys a text box would otherwise keep for itself (arrows, Back, Tab).
            keyBox.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == VirtualKey.Escape) return;   // Escape still closes the dialog
                e.Handled = true;
                if (ModifierKeys.Contains(e.Key))
                {
                    ReadModifiers();
                    return;
                }
                KeyCode = e.Key;
                keyBox.Text = e.Key.ToString();
                ReadModifiers();
                ContentBox.IsOpen = false;
            };
            part.Children.Add(keyBox);
            return part;
        }

        // The modifiers held with the key are ticked; the boxes can still be changed by hand.
        private static void ReadModifiers()
        {
            IsCtrl.IsChecked = IsDown(VirtualKey.Control);
            IsShift.IsChecked = IsDown(VirtualKey.Shift);
            IsAlt.IsChecked = IsDown(VirtualKey.Menu);
        }

        private static bool IsDown(VirtualKey key) =>
            InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

        private static void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            string missing = null;
            if (string.IsNullOrEmpty(CommandIdText))
                missing = "KeyShortCutCreate_NoAction".GetLocalized("Choose the action the shortcut runs.");
            else if (KeyCode == VirtualKey.None)
                missing = "KeyShortCutCreate_NoKey".GetLocalized("Press the key of the shortcut.");
            if (missing == null) return;

            ContentBox.Message = missing;
            ContentBox.IsOpen = true;
            args.Cancel = true;
        }

        // An element shown by an earlier dialog is still its child until that dialog's panel lets it go.
        private static T Detached<T>(T element) where T : FrameworkElement
        {
            if (element.Parent is Panel panel)
                panel.Children.Remove(element);
            return element;
        }
    }
}
