using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json;
using VallaTix.Services;
using Windows.Storage;

namespace VallaTix.Helpers;

/// <summary>Repairs the settings files the program keeps as JSON beside settings.json.</summary>
public static class ManageSettingsFiles
{
    /// <summary>The name the damaged content is kept under, beside the file.</summary>
    public static string BackupPath(string path) => path + ".damaged";

    /// <summary>
    /// Resets a settings file that could not be read: keeps its damaged content in a
    /// ".damaged" copy, writes <paramref name="defaultContent"/> in its place and tells the user
    /// with <paramref name="message"/>.
    /// </summary>
    public static async Task FixCorruptedFile<T>(StorageFile file, T defaultContent, string message)
    {
        // A null file is ignored: nothing is copied, reset or shown.
        if (file == null) return;

        try
        {
            // The copy comes first so the damaged content survives the overwrite; an older
            // .damaged copy is replaced.
            if (File.Exists(file.Path))
                File.Copy(file.Path, BackupPath(file.Path), overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed copy is only logged; the reset still goes ahead.
            StartupDiagnostics.Log($"Could not keep a copy of the damaged settings file '{file.Path}'", ex);
        }

        await FileIO.WriteTextAsync(file, JsonConvert.SerializeObject(defaultContent, Formatting.Indented));
        StartupDiagnostics.Log($"Damaged settings file reset: '{file.Path}'");

        if (!string.IsNullOrWhiteSpace(message))
            await ShowMessageAsync(message);
    }

    private static async Task ShowMessageAsync(string message)
    {
        var dialog = new ContentDialog
        {
            Title = "SettingsFileDamagedTitle".GetLocalized("Settings file reset"),
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK".GetLocalized("OK"),
            DefaultButton = ContentDialogButton.Close,
        };
        DialogHelper.Apply(dialog);
        // With no XamlRoot the dialog can't be shown, so only the log records the reset.
        if (dialog.XamlRoot == null) return;

        try
        {
            await dialog.ShowAsync();
        }
        catch
        {
            // Another dialog is open on this window: the reset is in the log.
        }
    }
}
