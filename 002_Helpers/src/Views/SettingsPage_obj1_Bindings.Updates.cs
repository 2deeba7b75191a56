/*
 * Keeps the settings page's controls in step with its SettingsViewModel in both directions. The
 * Update_ViewModel_* methods take a view-model value and a phase flag, and write that value onto a
 * control through XamlBindingSetters only when the phase shares a bit with the method's mask. The
 * UpdateTwoWay_* methods run the other way: they copy a control's current IsOn, Value or
 * SelectedIndex into the matching view-model property, but only once the bindings are initialized
 * and a data root with a view model exists. The nested tracking class holds the bindings object
 * only weakly and releases every collection listener once that object has been collected.
 */
using VallaTix.Controls;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using VallaTix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Collections.ObjectModel;
using System.Linq;
using Windows.Storage;

namespace VallaTix.Views;

public sealed partial class SettingsPage : Page
{

    partial class SettingsPage_obj1_Bindings
    {
        /// <summary>
        /// Sets the loading flag on obj103. The same control also receives the folder count, the
        /// items source and the title below, so all four library-folder values meet on this one
        /// grid.
        /// </summary>
        void Update_ViewModel_LibraryLoading(bool obj, int phase)
        {
            // The phase test is a bitwise AND with a fixed mask. When phase and mask share no bit,
            // nothing is written and the control keeps the value it already holds; the other
            // one-way updates below follow the same pattern.
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_VallaTix_Controls_FluentGridView_IsLoading(this.obj103, obj);
            }
        }
        /// <summary>
        /// The tracking object is updated before the null check, so it is handed the new collection
        /// even when that collection is null.
        /// </summary>
        void Update_ViewModel_LibraryFoldersPrivate(global::System.Collections.ObjectModel.ObservableCollection<global::VallaTix.Models.IVideoFolder> obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_ViewModel_LibraryFoldersPrivate(obj);
            // With a null collection the count step is skipped, so the grid's ItemsCount keeps its
            // previous value rather than dropping to zero.
            if (obj != null)
            {
                if ((phase & -1073741823) != 0)
                {
                    // The count is read at this moment only. For example, a collection holding
                    // three folders under a passing phase yields ItemsCount 3 on obj103.
                    Update_ViewModel_LibraryFoldersPrivate_Count(obj.Count, phase);
                }
            }
        }
        void Update_ViewModel_LibraryFoldersPrivate_Count(int obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_VallaTix_Controls_FluentGridView_ItemsCount(this.obj103, obj);
            }
        }
        /// <summary>
        /// The AdvancedCollectionView instance itself becomes MyItemsSource. Unlike the collection
        /// path above there is no null check, so a null view reaches both the listener update and
        /// the setter.
        /// </summary>
        void Update_ViewModel_LibraryFolders(global::VallaTix.Helpers.AdvancedCollectionView obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_ViewModel_LibraryFolders(obj);
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_VallaTix_Controls_FluentGridView_MyItemsSource(this.obj103, obj, null);
            }
        }
        void Update_ViewModel_VideoFoldersTitle(global::System.String obj, int phase)
        {
            // Unlike the other updates here, this check uses the mask (1 | 2147483648). Because
            // 2147483648 is outside the int range, the expression is a long and phase is widened
            // before the AND.
            if ((phase & (1 | 2147483648)) != 0)
            {
                XamlBindingSetters.Set_VallaTix_Controls_FluentGridView_MyTitle(this.obj103, obj, null);
            }
        }
        /// <summary>
        /// Copies the toggle's IsOn into VrCurvatureEnabled. A change made before initialization,
        /// or while dataRoot or its ViewModel is null, is not carried to the view model. The other
        /// UpdateTwoWay methods use the same guard.
        /// </summary>
        void UpdateTwoWay_76_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.VrCurvatureEnabled = obj76.IsOn;
                }
            }
        }
        /// <summary>
        /// obj78.Value goes into VrCurvatureAmount unchanged. No clamping or rounding happens here,
        /// so any range limit has to come from the control or the property setter.
        /// </summary>
        void UpdateTwoWay_78_Value()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.VrCurvatureAmount = obj78.Value;
                }
            }
        }
        /// <summary>
        /// SelectedIndex is written as-is. A Selector with nothing selected reports -1, and that -1
        /// is what VrInitialModeIndex receives.
        /// </summary>
        void UpdateTwoWay_82_SelectedIndex()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.VrInitialModeIndex = obj82.SelectedIndex;
                }
            }
        }
        /// <summary>
        /// The async command object is handed to obj107's Command property without changes. Whether
        /// the button can run, and what happens when it does, is left to the command.
        /// </summary>
        void Update_ViewModel_AddFoldersCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj, int phase)
        {
            if ((phase & (1 | 2147483648)) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(this.obj107, obj, null);
            }
        }
        /// <summary>
        /// BoolToVisibilityConverter is looked up by key on every update, and its object result is
        /// cast to Visibility. A result of any other type makes that cast throw at this point.
        /// </summary>
        void Update_ViewModel_IsPrivateMode(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj111, (global::Microsoft.UI.Xaml.Visibility)this.LookupConverter("BoolToVisibilityConverter").Convert(obj, typeof(global::Microsoft.UI.Xaml.Visibility), null, null));
            }
        }
        /// <summary>
        /// One flag drives three controls. obj136 shows it as IsOn, and obj137 and obj138 are
        /// enabled only while it is true. Turning history off therefore disables the max-entries
        /// box obj137 and obj138 in the same pass.
        /// </summary>
        void Update_ViewModel_HistoryEnabled(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj136, obj);
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(this.obj137, obj);
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(this.obj138, obj);
            }
        }
        /// <summary>
        /// Only HistoryEnabled is written here. The enabled state of obj137 and obj138 changes only
        /// when Update_ViewModel_HistoryEnabled runs again with the new value.
        /// </summary>
        void UpdateTwoWay_136_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.HistoryEnabled = obj136.IsOn;
                }
            }
        }
        /// <summary>
        /// The entry limit travels as a double because NumberBox.Value is a double. A limit of 50
        /// is set as 50.0.
        /// </summary>
        void Update_ViewModel_HistoryMaxEntries(double obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_NumberBox_Value(this.obj137, obj);
            }
        }
        void Update_ViewModel_InvertWheelActions(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj140, obj);
            }
        }
        void UpdateTwoWay_140_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.InvertWheelActions = obj140.IsOn;
                }
            }
        }
        /// <summary>
        /// The index is set on obj141 without checking it against the selector's item count.
        /// </summary>
        void Update_ViewModel_ContentBarPositionIndex(int obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedIndex(this.obj141, obj);
            }
        }
        /// <summary>
        /// The reverse path for the same selector. If the user clears the selection, -1 is stored
        /// in ContentBarPositionIndex.
        /// </summary>
        void UpdateTwoWay_141_SelectedIndex()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.ContentBarPositionIndex = obj141.SelectedIndex;
                }
            }
        }
        void Update_ViewModel_RememberViewStates(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj144, obj);
            }
        }
        void UpdateTwoWay_144_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.RememberViewStates = obj144.IsOn;
                }
            }
        }

        /// <summary>
        /// obj145 is fed by two separate properties: IsOn comes from PrioritizeCustomOrder, and
        /// IsEnabled comes from IsPrioritizeCustomOrderEnabled in the method below. A disabled
        /// switch still shows the stored setting.
        /// </summary>
        void Update_ViewModel_PrioritizeCustomOrder(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj145, obj);
            }
        }
        /// <summary>
        /// Only IsOn flows back to the view model. The enabled state of obj145 is one-way, from
        /// IsPrioritizeCustomOrderEnabled.
        /// </summary>
        void UpdateTwoWay_145_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.PrioritizeCustomOrder = obj145.IsOn;
                }
            }
        }
        /// <summary>
        /// Sets IsEnabled on the same obj145 that PrioritizeCustomOrder sets IsOn on. Neither
        /// update checks the other, so the two values can change in either order.
        /// </summary>
        void Update_ViewModel_IsPrioritizeCustomOrderEnabled(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(this.obj145, obj);
            }
        }
        void Update_ViewModel_ShowTrackingListIndicator(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj146, obj);
            }
        }
        void UpdateTwoWay_146_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.ShowTrackingListIndicator = obj146.IsOn;
                }
            }
        }
        void Update_ViewModel_ShowTrackingListTint(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj147, obj);
            }
        }
        void UpdateTwoWay_147_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.ShowTrackingListTint = obj147.IsOn;
                }
            }
        }
        /// <summary>
        /// An int index for the external-open layout selector obj148. Its two-way partner below
        /// writes the selection back into the same property.
        /// </summary>
        void Update_ViewModel_ExternalOpenLayoutIndex(int obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedIndex(this.obj148, obj);
            }
        }
        void UpdateTwoWay_148_SelectedIndex()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.ExternalOpenLayoutIndex = obj148.SelectedIndex;
                }
            }
        }
        /// <summary>
        /// The UI scale is stored as a selector index, not as a scale factor. Mapping the index to
        /// an actual scale is not done here.
        /// </summary>
        void Update_ViewModel_UiScaleIndex(int obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedIndex(this.obj149, obj);
            }
        }
        void UpdateTwoWay_149_SelectedIndex()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.UiScaleIndex = obj149.SelectedIndex;
                }
            }
        }
        void Update_ViewModel_Autoplay(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj161, obj);
            }
        }
        void UpdateTwoWay_161_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.Autoplay = obj161.IsOn;
                }
            }
        }
        /// <summary>
        /// Sets the slideshow index on obj162. Like the other selectors, its reverse method can
        /// store -1 when the selection is cleared.
        /// </summary>
        void Update_ViewModel_ImageSlideshowIndex(int obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedIndex(this.obj162, obj);
            }
        }
        void UpdateTwoWay_162_SelectedIndex()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.ImageSlideshowIndex = obj162.SelectedIndex;
                }
            }
        }
        void Update_ViewModel_MediaScopeIndex(int obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedIndex(this.obj163, obj);
            }
        }
        void UpdateTwoWay_163_SelectedIndex()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.MediaScopeIndex = obj163.SelectedIndex;
                }
            }
        }
        /// <summary>
        /// The window and startup toggles from here down (obj180 to obj184) follow the plain IsOn
        /// pattern. Each has a matching UpdateTwoWay method that writes the toggle back to one
        /// bool.
        /// </summary>
        void Update_ViewModel_MinimizeToTrayOnClose(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj180, obj);
            }
        }
        void UpdateTwoWay_180_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.MinimizeToTrayOnClose = obj180.IsOn;
                }
            }
        }
        void Update_ViewModel_StartWithWindows(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj181, obj);
            }
        }
        /// <summary>
        /// Only the view-model property is assigned here. Any effect outside the page is up to that
        /// property's setter.
        /// </summary>
        void UpdateTwoWay_181_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.StartWithWindows = obj181.IsOn;
                }
            }
        }
        void Update_ViewModel_CloseOnEscape(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj182, obj);
            }
        }
        void UpdateTwoWay_182_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.CloseOnEscape = obj182.IsOn;
                }
            }
        }
        void Update_ViewModel_OpenExternalMediaInFullScreen(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj183, obj);
            }
        }
        void UpdateTwoWay_183_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.OpenExternalMediaInFullScreen = obj183.IsOn;
                }
            }
        }
        void Update_ViewModel_ShowNavigationLoopOsd(bool obj, int phase)
        {
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(this.obj184, obj);
            }
        }
        void UpdateTwoWay_184_IsOn()
        {
            if (this.initialized && this.dataRoot != null)
            {
                if (this.dataRoot.ViewModel != null)
                {
                    this.dataRoot.ViewModel.ShowNavigationLoopOsd = obj184.IsOn;
                }
            }
        }
        /// <summary>
        /// The listener update runs before the phase check, so it happens even when the ItemsSource
        /// of obj186 is left untouched.
        /// </summary>
        void Update_ViewModel_AllHomeRails(global::System.Collections.ObjectModel.ObservableCollection<global::VallaTix.ViewModels.HomeRailItemViewModel> obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_ViewModel_AllHomeRails(obj);
            if ((phase & -1073741823) != 0)
            {
                XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj186, obj, null);
            }
        }
        private partial class SettingsPage_obj1_BindingsTracking
        {
            /// <summary>
            /// A weak reference, so the tracking object does not keep the bindings object alive.
            /// The bindings object can be collected even while this object still holds collection
            /// listeners.
            /// </summary>
            global::System.WeakReference<SettingsPage_obj1_Bindings> weakRefToBindingObj;

            public SettingsPage_obj1_BindingsTracking(SettingsPage_obj1_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<SettingsPage_obj1_Bindings>(obj);
            }

            /// <summary>
            /// Returns the bindings object, or null once it has been collected. The first call that
            /// finds it gone clears the reference and releases all listeners. Later calls skip
            /// TryGetTarget and return null without releasing a second time.
            /// </summary>
            public SettingsPage_obj1_Bindings TryGetBindingObject()
            {
                SettingsPage_obj1_Bindings bindingObject = null;
                if (weakRefToBindingObj != null)
                {
                    weakRefToBindingObj.TryGetTarget(out bindingObject);
                    if (bindingObject == null)
                    {
                        weakRefToBindingObj = null;
                        ReleaseAllListeners();
                    }
                }
                return bindingObject;
            }

            /// <summary>
            /// Calls every UpdateChildListeners method with null. The eight paths match the eight
            /// cache fields below, from the view model itself through to the home-rail collection.
            /// </summary>
            public void ReleaseAllListeners()
            {
                UpdateChildListeners_ViewModel(null);
                UpdateChildListeners_ViewModel_KeyboardShortCutsPrivate(null);
                UpdateChildListeners_ViewModel_KeyboardShortCuts(null);
                UpdateChildListeners_ViewModel_ExcludedFiles(null);
                UpdateChildListeners_ViewModel_ExcludedFolders(null);
                UpdateChildListeners_ViewModel_LibraryFoldersPrivate(null);
                UpdateChildListeners_ViewModel_LibraryFolders(null);
                UpdateChildListeners_ViewModel_AllHomeRails(null);
            }

            /// <summary>
            /// There is one field per tracked path, typed like the value passed to that path's
            /// UpdateChildListeners method. The two AdvancedCollectionView fields sit beside the
            /// ObservableCollection fields of the same name with the Private suffix.
            /// </summary>
            SettingsViewModel cache_ViewModel;
            ObservableCollection<VallaTix.Models.KeyboardShortCut> cache_ViewModel_KeyboardShortCutsPrivate;
            AdvancedCollectionView cache_ViewModel_KeyboardShortCuts;
            ObservableCollection<VallaTix.Models.Video> cache_ViewModel_ExcludedFiles;
            ObservableCollection<VallaTix.ViewModels.ExcludedFolderItem> cache_ViewModel_ExcludedFolders;
            ObservableCollection<VallaTix.Models.IVideoFolder> cache_ViewModel_LibraryFoldersPrivate;
            AdvancedCollectionView cache_ViewModel_LibraryFolders;
            ObservableCollection<VallaTix.ViewModels.HomeRailItemViewModel> cache_ViewModel_AllHomeRails;
        }
    }
}
