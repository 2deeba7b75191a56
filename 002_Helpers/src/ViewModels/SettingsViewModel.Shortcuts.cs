using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VallaTix.Helpers;
using VallaTix.Models;

namespace VallaTix.ViewModels;

public partial class SettingsViewModel
{
    /// <summary>
    /// The shortcuts the user created (keyboard-shortcuts.json, written by the settings page): each shows its keys
    /// on the built-in entry of its action, or is listed as an entry of its own.
    /// </summary>
    private void AddStoredShortCuts()
    {
        var file = Path.Combine(AppSettings.Instance.SettingsFolder, KeyboardShortCut.KeyShortCutsFileName);
        if (!File.Exists(file)) return;
        KeyboardShortCut[] stored;
        try { stored = JsonConvert.DeserializeObject<KeyboardShortCut[]>(File.ReadAllText(file)) ?? []; }
        catch (JsonException) { return; }

        foreach (var shortcut in stored.Where(s => !string.IsNullOrEmpty(s.CommandId) && !string.IsNullOrEmpty(s.KeyCode)))
        {
            shortcut.Description = ResourceExtensions.GetLocalized(shortcut.CommandId);
            // Modifiers always come in the order Ctrl, Shift, Alt, then the key. Ctrl and Alt with
            // key "K" give "Ctrl + Alt + K".
            shortcut.ShortCut = string.Join(" + ", new[] { shortcut.Ctrl ? "Ctrl" : null, shortcut.Shift ? "Shift" : null, shortcut.Alt ? "Alt" : null, shortcut.KeyCode }.Where(k => k != null));
            // A stored shortcut whose localized description equals a built-in entry's (CommandId
            // null) replaces that entry's keys. Otherwise it is added as a row of its own.
            var builtIn = KeyboardShortCutsPrivate.FirstOrDefault(k => k.CommandId == null && k.Description == shortcut.Description);
            if (builtIn != null)
                builtIn.ShortCut = shortcut.ShortCut;
            else
                KeyboardShortCutsPrivate.Add(shortcut);
        }
    }
}
