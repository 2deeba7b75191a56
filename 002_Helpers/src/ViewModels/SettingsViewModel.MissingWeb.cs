using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using VallaTix.Models;

namespace VallaTix.ViewModels;

/// <summary>
/// The missing-files rows behind the web table of the settings page: the rows of the selected section, the
/// text filter the table applies to them, and whether the table or this view model shows them.
/// </summary>
public partial class SettingsViewModel
{
    private static bool _missingWebActive;

    /// <summary>All rows of the selected section, before the text filter.</summary>
    private List<MissingMediaLogItemViewModel> _missingDetailsAll = new();

    /// <summary>True while the web table shows the rows: the view model then keeps <see cref="MissingFilesLogs"/> empty.</summary>
    public static bool IsMissingWebActive => _missingWebActive;

    /// <summary>The web table took over the rows (true) or gave them back (false).</summary>
    public static void SetMissingWebActive(bool active) => _missingWebActive = active;

    /// <summary>True when the web table has been blanked (after a section restore) until it loads again.</summary>
    [ObservableProperty]
    private bool isMissingWebBlocked;

    /// <summary>The text the web table filters its rows by (file name, folder or section); empty for none.</summary>
    [ObservableProperty]
    private string activeMissingFilesFilter;

    /// <summary>The rows of the selected section that pass <see cref="ActiveMissingFilesFilter"/>.</summary>
    [ObservableProperty]
    private IReadOnlyList<MissingMediaLogItemViewModel> missingDetails = Array.Empty<MissingMediaLogItemViewModel>();

    /// <summary>
    /// Reads the rows of the selected section from the database (file, folder, section, date, playlist) and
    /// applies the text filter.
    /// </summary>
    public async Task PrefetchMissingMetadataAsync()
    {
        var allLocalized = Helpers.ResourceExtensions.GetLocalized("Settings_MissingFiles_FilterAll", "All");
        string section = string.IsNullOrEmpty(SelectedMissingFilesSection)
                         || SelectedMissingFilesSection.Equals("All", StringComparison.OrdinalIgnoreCase)
                         || SelectedMissingFilesSection.Equals(allLocalized, StringComparison.OrdinalIgnoreCase)
            ? null
            : SelectedMissingFilesSection;

        var rows = await Database.DbHelper.GetMissingMediaLogsAsync(section);
        _missingDetailsAll = rows.Select(r => new MissingMediaLogItemViewModel
        {
            Id = r.Id,
            Section = r.Section,
            Path = r.Path,
            DetectedDate = r.DetectedDate,
            OriginalPlaylist = r.OriginalPlaylist,
            OriginalId = r.OriginalId
        }).ToList();
        IsMissingWebBlocked = false;
        FilterMissingDetails();
    }

    /// <summary>
    /// Keeps the rows whose file name, path or section holds <see cref="ActiveMissingFilesFilter"/>; when the
    /// web table is not showing them, <see cref="MissingFilesLogs"/> lists them.
    /// </summary>
    public void FilterMissingDetails()
    {
        string filter = ActiveMissingFilesFilter?.Trim();
        var filtered = string.IsNullOrEmpty(filter)
            ? _missingDetailsAll.ToList()
            : _missingDetailsAll.Where(d =>
                    (d.Path ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    (d.DisplaySection ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase))
                .ToList();
        MissingDetails = filtered;

        if (_missingWebActive) return;
        MissingFilesLogs.Clear();
        foreach (var row in filtered)
            MissingFilesLogs.Add(row);
    }
}
