using CommunityToolkit.Mvvm.ComponentModel;
using VallaTix.Helpers;

namespace VallaTix.DataTemplates.ViewModels
{
    /// <summary>
    /// Which layout a <see cref="PlaylistTemplate"/> row shows: the card (GridVieww) while the
    /// playlist bar is a single row, else the list row (ListVieww).
    /// </summary>
    public partial class PlaylistTemplateViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool listViewwVisibility = true;

        [ObservableProperty]
        private bool gridViewwVisibility;

        /// <summary>Re-reads the playlist bar's mode (<see cref="PlaylistBarLayout.IsOneRow"/>).</summary>
        public void Initialize()
        {
            bool oneRow = PlaylistBarLayout.IsOneRow;
            GridViewwVisibility = oneRow;
            ListViewwVisibility = !oneRow;
        }
    }
}
