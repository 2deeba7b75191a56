using VallaTix.Controls;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using VallaTix.Services;

namespace VallaTix.Views
{
    public sealed partial class HomePage : Page
    {
        public static HomePage? Current { get; private set; }
        public HomeViewModel ViewModel { get; } = new();

        /// <summary>
        /// Skip LoadedCommand on back navigation when the privacy mode has not changed
        /// since the page was last shown.
        /// </summary>
        private bool _skipLoadedRefill;

        // Last observed PrivacyManager.ModeEpoch (-1 = never observed). A change since the
        // previous navigation means the privacy mode flipped while the page was away — if so,
        // reload the home sections so histories/favorites/ratings don't show the previous mode’s
        // data on return.
        private int _modeEpoch = -1;

        public HomePage()
        {
            Current = this;

            // Startup diagnostics around the home page's InitializeComponent.
            StartupDiagnostics.Log("HomePage: before InitializeComponent");

            InitializeComponent();

            StartupDiagnostics.Log("HomePage: InitializeComponent complete");

            // Pages are kept across navigations (NavigationCacheMode.Required) so back from a
            // video/detail doesn't rebuild the rails.
            NavigationCacheMode = NavigationCacheMode.Required;
        }

        /// <summary>Reapplies localized labels when the active language changes.</summary>
        public void ApplyLocalization()
        {
            try
            {
                TrainLibrary?.ApplyLocalization();
                TrainHistory?.ApplyLocalization();
                TrainFavorites?.ApplyLocalization();
                TrainRated?.ApplyLocalization();
            }
            catch { /* best-effort UI refresh */ }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            ApplyLocalization();

            // Refresh the history rail if it changed while the page was away.
            ViewModel.RefreshHistoryIfDirty();
            // Sync per-item heart/rating to the actual DB state, so cards reflect changes
            // made elsewhere.
            ViewModel.RefreshFavoritesFlagsAsync();

            // Privacy mode flipped while the page was away → repopulate the sections.
            if (_modeEpoch != PrivacyManager.ModeEpoch)
            {
                _modeEpoch = PrivacyManager.ModeEpoch;
                ViewModel.ReloadHome();
            }

            // Decided here so the Loaded handler knows whether to re-run the initial fill.
            _skipLoadedRefill = e.NavigationMode == NavigationMode.Back
                                && _modeEpoch == PrivacyManager.ModeEpoch;

            // Re-decode thumbnails for any rail left without visible ones.
            ViewModel.EnsureAllVisibleThumbnails();

            // Coalesced memory trim keeps the working set bounded.
            MemoryCleanupHelper.ScheduleTrim(800);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // Coalesced memory trim between navigations.
            MemoryCleanupHelper.ScheduleTrim(800);
        }

        // Evicts the video's thumbnail and counts it.
        private static void EvictRailThumbnail(Video? video, ref int evicted)
        {
            if (video is not null) { video.EvictThumbnail(); evicted++; }
        }

        // ── XAML plumbing ──────────────────────────────────────────────────────

        /// <summary>
        /// Loaded re-fill is skipped when NavigationMode was Back and PrivacyManager.ModeEpoch is unchanged.
        /// _skipLoadedRefill is computed in OnNavigatedTo only.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyLocalization();
            if (_skipLoadedRefill) return;

            ViewModel.LoadedCommand.Execute(null);
        }
    }
}
