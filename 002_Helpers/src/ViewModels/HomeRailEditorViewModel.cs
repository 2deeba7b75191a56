using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;

namespace VallaTix.ViewModels
{
    /// <summary>DTO for folder list.</summary>
    public class ExcludedFolderItem
    {
        public string Path { get; set; }
    }

    /// <summary>One row in the ordered rail list (built-in or custom playlist).</summary>
    public partial class HomeRailItemViewModel : ObservableObject
    {
        public string Key { get; set; }       // internal id
        public string IconGlyph { get; set; }  // e.g. "\uE8FD"
        public string Title { get; set; }       // display name
        public bool IsCustom { get; set; }       // custom playlists vs built-ins

        [ObservableProperty] private bool isOn;
        [ObservableProperty] private bool isEnabled = true;

        public Action<HomeRailItemViewModel, bool> OnToggled { get; set; }
        /// <summary>
        /// Fires only when IsOn really changes, after the new value is stored; values set before
        /// OnToggled is assigned raise nothing.
        /// </summary>
        partial void OnIsOnChanged(bool value) => OnToggled?.Invoke(this, value);

        public Action<HomeRailItemViewModel> OnRemoved { get; set; }

        /// <summary>
        /// Generates RemoveCommand, which only passes this row to OnRemoved; the row never removes
        /// itself.
        /// </summary>
        [RelayCommand]
        void Remove() => OnRemoved?.Invoke(this);
    }


    /// <summary>Custom playlist entry with an on/off toggle.</summary>
    public partial class HomeCustomPlaylistItem : ObservableObject
    {
        public string Name { get; set; }
        [ObservableProperty] private bool isOn;
        [ObservableProperty] private bool isEnabled = true;

        public Action<HomeCustomPlaylistItem, bool> OnToggled { get; set; }
        /// <summary>
        /// As in the rail row: silent until OnToggled is set, and only on a real change.
        /// </summary>
        partial void OnIsOnChanged(bool value) => OnToggled?.Invoke(this, value);

        public Action<HomeCustomPlaylistItem> OnRemoved { get; set; }

        [RelayCommand]
        void Remove() => OnRemoved?.Invoke(this);
    }
}
