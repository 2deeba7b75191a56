/*
 * Maps XAML type names and runtime Type objects to integer positions in lazily built lookup
 * tables. It also supplies, for many types, a small factory method and a method that triggers the
 * type's static constructor. The two lookup methods share the _typeNameTable and _typeTable
 * arrays, build them on first use through InitTypeTables, and report -1 when nothing matches. Each
 * Activate_ method creates a fresh instance and returns it as object, so a caller can build an
 * element without knowing its static type. Each StaticInitializer_ method makes a type's static
 * state exist before any instance or member of that type is used.
 */
namespace VallaTix.VallaTix_WinUI3_XamlTypeInfo
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Runtime.CompilerServices;

    internal partial class XamlTypeInfoProvider
    {
        /// <summary>
        /// Returns the position of the first entry in _typeNameTable equal to typeName, or -1 when
        /// there is none. The scan is linear, so its cost grows with the table size. When names
        /// repeat, the lowest index wins: with entries {"A", "B", "B"}, a lookup of "B" returns 1
        /// and index 2 is never reached.
        /// </summary>
        private int LookupTypeIndexByName(string typeName)
        {
            // Only the name table is tested here. The loop below relies on InitTypeTables leaving
            // _typeNameTable non-null; otherwise reading Length throws NullReferenceException.
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }

            for (int i = 0; i < _typeNameTable.Length; i++)
            {
                // Ordinal comparison matches exact UTF-16 code units, so it is case-sensitive and
                // ignores culture: "Foo" and "foo" do not match. A null typeName compares equal
                // only to a null entry, and to no other string.
                if (string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }

            // -1 is the not-found sentinel. A caller must test for it before using the result as
            // an array index, because indexing with -1 throws IndexOutOfRangeException.
            return -1;
        }

        /// <summary>
        /// Returns the position of the first slot in _typeTable that holds exactly this Type, or
        /// -1. Matching is by type identity, not by assignability. A derived class or an interface
        /// implementation does not match its base entry, and a closed generic matches only that
        /// same construction: List&lt;int&gt; does not match List&lt;string&gt;.
        /// </summary>
        private int LookupTypeIndexByType(Type type)
        {
            // Mirrors the name lookup: only _typeTable is checked here, and InitTypeTables has to
            // fill it before the loop reads Length.
            if (_typeTable == null)
            {
                InitTypeTables();
            }

            for (int i = 0; i < _typeTable.Length; i++)
            {
                // The equality operator on Type compares the runtime type objects, so two
                // references to the same type compare equal. A null argument matches only a null
                // slot, so the method returns -1 for null unless the table holds one.
                if (type == _typeTable[i])
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Every Activate_ method builds a new, separate instance on each call through the type's
        /// parameterless constructor and returns it typed as object, so the caller must cast it.
        /// Any exception thrown by that constructor reaches the caller unchanged, and nothing is
        /// cached here.
        /// </summary>
        private object Activate_0_XamlControlsResources()
        {
            return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources();
        }

        private object Activate_6_AcrylicBrush()
        {
            return new global::Microsoft.UI.Xaml.Media.AcrylicBrush();
        }

        private object Activate_13_DesktopAcrylicBackdrop()
        {
            return new global::Microsoft.UI.Xaml.Media.DesktopAcrylicBackdrop();
        }

        /// <summary>
        /// Types from the app's own namespaces use exactly the same shape as the framework controls
        /// above. A type can be created this way only while it keeps a parameterless constructor;
        /// giving it required constructor arguments would break this method at compile time.
        /// </summary>
        private object Activate_15_PackIconMaterialDesign()
        {
            return new global::VallaTix.Controls.PackIconMaterialDesign();
        }

        private object Activate_20_BoolToVisibilityConverter()
        {
            return new global::VallaTix.Helpers.BoolToVisibilityConverter();
        }

        private object Activate_21_ScrollHeader()
        {
            return new global::VallaTix.Controls.ScrollHeader();
        }

        private object Activate_24_AdaptiveGridView()
        {
            return new global::VallaTix.Controls.AdaptiveGridView();
        }

        private object Activate_30_ProgressRing()
        {
            return new global::Microsoft.UI.Xaml.Controls.ProgressRing();
        }

        private object Activate_33_FluentGridView()
        {
            return new global::VallaTix.Controls.FluentGridView();
        }

        private object Activate_43_NoVisibilityConverter()
        {
            return new global::VallaTix.Helpers.NoVisibilityConverter();
        }

        private object Activate_44_TrainButtonVisibilityConverter()
        {
            return new global::VallaTix.Helpers.TrainButtonVisibilityConverter();
        }

        private object Activate_45_DropShadowPanel()
        {
            return new global::VallaTix.Controls.DropShadowPanel();
        }

        /// <summary>
        /// Data template classes follow the identical pattern. Each call yields an independent
        /// object, so state set on one returned template is not visible through another.
        /// </summary>
        private object Activate_48_VideoTemplate()
        {
            return new global::VallaTix.DataTemplates.VideoTemplate();
        }

        private object Activate_51_TrainView()
        {
            return new global::VallaTix.Controls.TrainView();
        }

        private object Activate_52_ExcludedFileTemplate()
        {
            return new global::VallaTix.DataTemplates.ExcludedFileTemplate();
        }

        private object Activate_53_ExcludedFolderTemplate()
        {
            return new global::VallaTix.DataTemplates.ExcludedFolderTemplate();
        }

        private object Activate_54_FolderTemplate()
        {
            return new global::VallaTix.DataTemplates.FolderTemplate();
        }

        /// <summary>
        /// Not every activated type is a visual element. Plain model classes such as Folder and
        /// KeyboardShortCut, and the view models further down, go through the same factory shape
        /// and need nothing beyond a parameterless constructor.
        /// </summary>
        private object Activate_55_Folder()
        {
            return new global::VallaTix.Models.Folder();
        }

        private object Activate_56_NotEmptyToVisibilityConverter()
        {
            return new global::VallaTix.Helpers.NotEmptyToVisibilityConverter();
        }

        private object Activate_57_HistoryTemplate()
        {
            return new global::VallaTix.DataTemplates.HistoryTemplate();
        }

        private object Activate_58_KeyboardShortCutTemplate()
        {
            return new global::VallaTix.DataTemplates.KeyboardShortCutTemplate();
        }

        private object Activate_59_KeyboardShortCut()
        {
            return new global::VallaTix.Models.KeyboardShortCut();
        }

        private object Activate_60_PlaylistTemplate()
        {
            return new global::VallaTix.DataTemplates.PlaylistTemplate();
        }

        private object Activate_61_PlaylistTemplateViewModel()
        {
            return new global::VallaTix.DataTemplates.ViewModels.PlaylistTemplateViewModel();
        }

        private object Activate_63_VideoFolderTemplate()
        {
            return new global::VallaTix.DataTemplates.VideoFolderTemplate();
        }

        /// <summary>
        /// Returns an empty ObservableCollection&lt;IVideoFolder&gt;. The element type is fixed in
        /// this method, so a collection with a different element type would need a factory of its
        /// own.
        /// </summary>
        private object Activate_64_ObservableCollection()
        {
            return new global::System.Collections.ObjectModel.ObservableCollection<global::VallaTix.Models.IVideoFolder>();
        }

        /// <summary>
        /// Unlike the ObservableCollection above, Collection&lt;T&gt; raises no change
        /// notifications. Items added to it later are not announced to anything bound to it.
        /// </summary>
        private object Activate_65_Collection()
        {
            return new global::System.Collections.ObjectModel.Collection<global::VallaTix.Models.IVideoFolder>();
        }

        private object Activate_68_BoolToChevronConverter()
        {
            return new global::VallaTix.Helpers.BoolToChevronConverter();
        }

        private object Activate_69_VideoGroupTemplate()
        {
            return new global::VallaTix.DataTemplates.VideoGroupTemplate();
        }

        private object Activate_71_ShellPage()
        {
            return new global::VallaTix.Views.ShellPage();
        }

        private object Activate_73_ShellViewModel()
        {
            return new global::VallaTix.ViewModels.ShellViewModel();
        }

        private object Activate_77_MainWindow()
        {
            return new global::VallaTix.MainWindow();
        }

        private object Activate_80_InAppNotification()
        {
            return new global::VallaTix.Controls.InAppNotification();
        }

        private object Activate_85_FluentMtc()
        {
            return new global::VallaTix.FluentMtc();
        }

        private object Activate_91_ProgressBar()
        {
            return new global::Microsoft.UI.Xaml.Controls.ProgressBar();
        }

        private object Activate_93_PathIconMaterialDesign()
        {
            return new global::VallaTix.Controls.PathIconMaterialDesign();
        }

        /// <summary>
        /// The new List&lt;DeviceInformation&gt; starts empty, with zero capacity, and allocates
        /// its backing array on the first Add.
        /// </summary>
        private object Activate_94_List()
        {
            return new global::System.Collections.Generic.List<global::Windows.Devices.Enumeration.DeviceInformation>();
        }

        private object Activate_104_VrGogglesIcon()
        {
            return new global::VallaTix.Controls.VrGogglesIcon();
        }

        private object Activate_106_DropDownButton()
        {
            return new global::Microsoft.UI.Xaml.Controls.DropDownButton();
        }

        private object Activate_107_ExternalFolderGridDialog()
        {
            return new global::VallaTix.Views.ExternalFolderGridDialog();
        }

        private object Activate_109_HistoryPage()
        {
            return new global::VallaTix.Views.HistoryPage();
        }

        private object Activate_110_HistoryViewModel()
        {
            return new global::VallaTix.ViewModels.HistoryViewModel();
        }

        private object Activate_111_HomeHistoryViewModel()
        {
            return new global::VallaTix.ViewModels.HomeHistoryViewModel();
        }

        private object Activate_112_HomePage()
        {
            return new global::VallaTix.Views.HomePage();
        }

        private object Activate_113_HomeViewModel()
        {
            return new global::VallaTix.ViewModels.HomeViewModel();
        }

        private object Activate_114_ShuffleWeightToVisibilityConverter()
        {
            return new global::VallaTix.Helpers.ShuffleWeightToVisibilityConverter();
        }

        private object Activate_115_ShuffleWeightToTextConverter()
        {
            return new global::VallaTix.Helpers.ShuffleWeightToTextConverter();
        }

        private object Activate_116_MusicPage()
        {
            return new global::VallaTix.Views.MusicPage();
        }

        private object Activate_117_MusicViewModel()
        {
            return new global::VallaTix.ViewModels.MusicViewModel();
        }

        private object Activate_118_PlusOneConverter()
        {
            return new global::VallaTix.Helpers.PlusOneConverter();
        }

        /// <summary>
        /// BehaviorCollection and ActionCollection from Microsoft.Xaml.Interactivity come back as
        /// empty containers. Their members are added after construction, so this factory supplies
        /// only the container.
        /// </summary>
        private object Activate_120_BehaviorCollection()
        {
            return new global::Microsoft.Xaml.Interactivity.BehaviorCollection();
        }

        /// <summary>
        /// EventTriggerBehavior and InvokeCommandAction are created with their default property
        /// values. Any event name, command or parameter they use has to be assigned after this call
        /// returns.
        /// </summary>
        private object Activate_122_EventTriggerBehavior()
        {
            return new global::Microsoft.Xaml.Interactivity.EventTriggerBehavior();
        }

        private object Activate_125_ActionCollection()
        {
            return new global::Microsoft.Xaml.Interactivity.ActionCollection();
        }

        private object Activate_126_InvokeCommandAction()
        {
            return new global::Microsoft.Xaml.Interactivity.InvokeCommandAction();
        }

        private object Activate_128_PlayerPage()
        {
            return new global::VallaTix.Views.PlayerPage();
        }

        private object Activate_129_PlayerViewModel()
        {
            return new global::VallaTix.ViewModels.PlayerViewModel();
        }

        private object Activate_130_InverseBoolToVisibilityConverter()
        {
            return new global::VallaTix.Helpers.InverseBoolToVisibilityConverter();
        }

        private object Activate_131_BoolToProBadgeBackgroundConverter()
        {
            return new global::VallaTix.Helpers.BoolToProBadgeBackgroundConverter();
        }

        private object Activate_132_BoolToProBadgeBorderConverter()
        {
            return new global::VallaTix.Helpers.BoolToProBadgeBorderConverter();
        }

        private object Activate_133_BoolToProBadgeForegroundConverter()
        {
            return new global::VallaTix.Helpers.BoolToProBadgeForegroundConverter();
        }

        private object Activate_135_NumberBox()
        {
            return new global::Microsoft.UI.Xaml.Controls.NumberBox();
        }

        private object Activate_142_WebView2()
        {
            return new global::Microsoft.UI.Xaml.Controls.WebView2();
        }

        private object Activate_146_UniformGrid()
        {
            return new global::VallaTix.Controls.UniformGrid();
        }

        private object Activate_148_SettingsPage()
        {
            return new global::VallaTix.Views.SettingsPage();
        }

        private object Activate_149_SettingsViewModel()
        {
            return new global::VallaTix.ViewModels.SettingsViewModel();
        }

        private object Activate_150_BoolToBackVisibileConverter()
        {
            return new global::VallaTix.Helpers.BoolToBackVisibileConverter();
        }

        private object Activate_151_NavigationView()
        {
            return new global::Microsoft.UI.Xaml.Controls.NavigationView();
        }

        private object Activate_162_NavigationViewTemplateSettings()
        {
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings();
        }

        private object Activate_163_NavigationViewItem()
        {
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewItem();
        }

        private object Activate_166_InfoBadge()
        {
            return new global::Microsoft.UI.Xaml.Controls.InfoBadge();
        }

        private object Activate_167_NavHelper()
        {
            return new global::VallaTix.Helpers.NavHelper();
        }

        private object Activate_170_TestGalleryPage()
        {
            return new global::VallaTix.Views.TestGalleryPage();
        }

        private object Activate_171_VrCinemaPage()
        {
            return new global::VallaTix.Views.VrCinemaPage();
        }

        private object Activate_172_NavigationViewItemSeparator()
        {
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewItemSeparator();
        }

        /// <summary>
        /// VideoView comes from the LibVLCSharp assembly. Calling this method loads that assembly
        /// if it is not already loaded, so a missing or failing assembly surfaces here as an
        /// exception instead of at startup.
        /// </summary>
        private object Activate_173_VideoView()
        {
            return new global::LibVLCSharp.Platforms.Windows.VideoView();
        }

        private object Activate_181_WebMediaViewerPage()
        {
            return new global::VallaTix.Views.WebMediaViewerPage();
        }

        /// <summary>
        /// TreeViewNode is a data node, not a control. Its creation here follows the same rules as
        /// every other Activate_ method.
        /// </summary>
        private object Activate_182_TreeViewNode()
        {
            return new global::Microsoft.UI.Xaml.Controls.TreeViewNode();
        }

        /// <summary>
        /// Each StaticInitializer_ method calls RuntimeHelpers.RunClassConstructor, which runs the
        /// type's static constructor and static field initializers unless they have already run.
        /// The runtime runs them at most once per type: a repeated call returns at once, and a
        /// concurrent caller waits until the first run finishes. If that static constructor throws,
        /// the call raises TypeInitializationException, and later uses of the type keep failing in
        /// the same way.
        /// </summary>
        private void StaticInitializer_0_XamlControlsResources()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle);
        }

        private void StaticInitializer_6_AcrylicBrush()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.AcrylicBrush).TypeHandle);
        }

        /// <summary>
        /// Value types are handled the same way. For a struct such as Color, this forces its static
        /// members to initialize without creating any value.
        /// </summary>
        private void StaticInitializer_8_Color()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle);
        }

        /// <summary>
        /// System base types such as ValueType can be passed as well. When a type has no type
        /// initializer, the call only makes sure the type is loaded.
        /// </summary>
        private void StaticInitializer_9_ValueType()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle);
        }

        /// <summary>
        /// typeof(Nullable&lt;double&gt;) names one closed generic, so only that construction is
        /// initialized. Nullable&lt;int&gt;, for example, would need a separate call.
        /// </summary>
        private void StaticInitializer_11_Nullable()
        {
            RuntimeHelpers.RunClassConstructor(typeof(Nullable<double>).TypeHandle);
        }

        private void StaticInitializer_12_TimeSpan()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::System.TimeSpan).TypeHandle);
        }

        private void StaticInitializer_13_DesktopAcrylicBackdrop()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.DesktopAcrylicBackdrop).TypeHandle);
        }

        private void StaticInitializer_15_PackIconMaterialDesign()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Controls.PackIconMaterialDesign).TypeHandle);
        }

        private void StaticInitializer_17_PackIconMaterialDesignKind()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Controls.PackIconMaterialDesignKind).TypeHandle);
        }

        /// <summary>
        /// Enum is abstract, and RunClassConstructor still accepts it, because no instance is ever
        /// created. The same holds for enum types and for Array below.
        /// </summary>
        private void StaticInitializer_18_Enum()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle);
        }

        private void StaticInitializer_20_BoolToVisibilityConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.BoolToVisibilityConverter).TypeHandle);
        }

        private void StaticInitializer_21_ScrollHeader()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Controls.ScrollHeader).TypeHandle);
        }

        private void StaticInitializer_24_AdaptiveGridView()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Controls.AdaptiveGridView).TypeHandle);
        }

        /// <summary>
        /// Interface types such as ICommand and IVideoFolder are accepted too. An interface without
        /// a static constructor simply has nothing to run.
        /// </summary>
        private void StaticInitializer_27_ICommand()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::System.Windows.Input.ICommand).TypeHandle);
        }

        private void StaticInitializer_28_ReorderGridAnimation()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.ReorderGridAnimation).TypeHandle);
        }

        private void StaticInitializer_30_ProgressRing()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }

        private void StaticInitializer_32_ProgressRingTemplateSettings()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_33_FluentGridView()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Controls.FluentGridView).TypeHandle);
        }

        private void StaticInitializer_39_SortMode()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.SortMode).TypeHandle);
        }

        private void StaticInitializer_40_SortDirection()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.SortDirection).TypeHandle);
        }

        private void StaticInitializer_42_Array()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::System.Array).TypeHandle);
        }

        private void StaticInitializer_43_NoVisibilityConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.NoVisibilityConverter).TypeHandle);
        }

        private void StaticInitializer_44_TrainButtonVisibilityConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.TrainButtonVisibilityConverter).TypeHandle);
        }

        private void StaticInitializer_45_DropShadowPanel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Controls.DropShadowPanel).TypeHandle);
        }

        private void StaticInitializer_46_CornerRadius()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.CornerRadius).TypeHandle);
        }

        private void StaticInitializer_47_VisualExtensions()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.VisualExtensions).TypeHandle);
        }

        private void StaticInitializer_48_VideoTemplate()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.DataTemplates.VideoTemplate).TypeHandle);
        }

        private void StaticInitializer_49_Video()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Models.Video).TypeHandle);
        }

        private void StaticInitializer_50_ObservableObject()
        {
            // Running ObservableObject's type initializer does not run the initializers of types
            // derived from it. Each type that needs its static state ready has to appear in its
            // own call, as the app's view-model types do.
            RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject).TypeHandle);
        }

        private void StaticInitializer_51_TrainView()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Controls.TrainView).TypeHandle);
        }

        private void StaticInitializer_52_ExcludedFileTemplate()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.DataTemplates.ExcludedFileTemplate).TypeHandle);
        }

        private void StaticInitializer_53_ExcludedFolderTemplate()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.DataTemplates.ExcludedFolderTemplate).TypeHandle);
        }

        private void StaticInitializer_54_FolderTemplate()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.DataTemplates.FolderTemplate).TypeHandle);
        }

        private void StaticInitializer_55_Folder()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Models.Folder).TypeHandle);
        }

        private void StaticInitializer_56_NotEmptyToVisibilityConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.NotEmptyToVisibilityConverter).TypeHandle);
        }

        private void StaticInitializer_57_HistoryTemplate()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.DataTemplates.HistoryTemplate).TypeHandle);
        }

        private void StaticInitializer_58_KeyboardShortCutTemplate()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.DataTemplates.KeyboardShortCutTemplate).TypeHandle);
        }

        private void StaticInitializer_59_KeyboardShortCut()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Models.KeyboardShortCut).TypeHandle);
        }

        private void StaticInitializer_60_PlaylistTemplate()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.DataTemplates.PlaylistTemplate).TypeHandle);
        }

        private void StaticInitializer_61_PlaylistTemplateViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.DataTemplates.ViewModels.PlaylistTemplateViewModel).TypeHandle);
        }

        private void StaticInitializer_62_FluentPlaybackItem()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.FluentPlaybackItem).TypeHandle);
        }

        private void StaticInitializer_63_VideoFolderTemplate()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.DataTemplates.VideoFolderTemplate).TypeHandle);
        }

        private void StaticInitializer_64_ObservableCollection()
        {
            // As with the factory for this collection, only the exact closed type
            // ObservableCollection<IVideoFolder> is initialized. Other element types are
            // unaffected.
            RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::VallaTix.Models.IVideoFolder>).TypeHandle);
        }

        private void StaticInitializer_65_Collection()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::VallaTix.Models.IVideoFolder>).TypeHandle);
        }

        private void StaticInitializer_66_IVideoFolder()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Models.IVideoFolder).TypeHandle);
        }

        private void StaticInitializer_68_BoolToChevronConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.BoolToChevronConverter).TypeHandle);
        }

        private void StaticInitializer_69_VideoGroupTemplate()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.DataTemplates.VideoGroupTemplate).TypeHandle);
        }

        private void StaticInitializer_70_VideoGroup()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Models.VideoGroup).TypeHandle);
        }

        private void StaticInitializer_71_ShellPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Views.ShellPage).TypeHandle);
        }

        private void StaticInitializer_73_ShellViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.ViewModels.ShellViewModel).TypeHandle);
        }

        private void StaticInitializer_77_MainWindow()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.MainWindow).TypeHandle);
        }

        private void StaticInitializer_80_InAppNotification()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Controls.InAppNotification).TypeHandle);
        }

        private void StaticInitializer_84_Thickness()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Thickness).TypeHandle);
        }

        private void StaticInitializer_85_FluentMtc()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.FluentMtc).TypeHandle);
        }

        private void StaticInitializer_91_ProgressBar()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle);
        }

        private void StaticInitializer_93_PathIconMaterialDesign()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Controls.PathIconMaterialDesign).TypeHandle);
        }

        private void StaticInitializer_94_List()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.List<global::Windows.Devices.Enumeration.DeviceInformation>).TypeHandle);
        }

        /// <summary>
        /// Windows Runtime types such as DeviceInformation and its related enumeration types are
        /// passed the same way. No device object or other instance is created by these calls.
        /// </summary>
        private void StaticInitializer_95_DeviceInformation()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Devices.Enumeration.DeviceInformation).TypeHandle);
        }

        private void StaticInitializer_96_EnclosureLocation()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Devices.Enumeration.EnclosureLocation).TypeHandle);
        }

        private void StaticInitializer_97_DeviceInformationKind()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Devices.Enumeration.DeviceInformationKind).TypeHandle);
        }

        private void StaticInitializer_98_DeviceInformationPairing()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Devices.Enumeration.DeviceInformationPairing).TypeHandle);
        }

        private void StaticInitializer_99_IReadOnlyDictionary()
        {
            // The argument is a closed generic interface, IReadOnlyDictionary<string, object>.
            // Only that exact construction is targeted, and as with other interfaces there may be
            // nothing to run.
            RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, object>).TypeHandle);
        }

        private void StaticInitializer_102_ProgressBarTemplateSettings()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle);
        }

        private void StaticInitializer_104_VrGogglesIcon()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Controls.VrGogglesIcon).TypeHandle);
        }

        private void StaticInitializer_106_DropDownButton()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.DropDownButton).TypeHandle);
        }

        private void StaticInitializer_107_ExternalFolderGridDialog()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Views.ExternalFolderGridDialog).TypeHandle);
        }

        private void StaticInitializer_109_HistoryPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Views.HistoryPage).TypeHandle);
        }

        private void StaticInitializer_110_HistoryViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.ViewModels.HistoryViewModel).TypeHandle);
        }

        private void StaticInitializer_111_HomeHistoryViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.ViewModels.HomeHistoryViewModel).TypeHandle);
        }

        private void StaticInitializer_112_HomePage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Views.HomePage).TypeHandle);
        }

        private void StaticInitializer_113_HomeViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.ViewModels.HomeViewModel).TypeHandle);
        }

        private void StaticInitializer_114_ShuffleWeightToVisibilityConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.ShuffleWeightToVisibilityConverter).TypeHandle);
        }

        private void StaticInitializer_115_ShuffleWeightToTextConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.ShuffleWeightToTextConverter).TypeHandle);
        }

        private void StaticInitializer_116_MusicPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Views.MusicPage).TypeHandle);
        }

        private void StaticInitializer_117_MusicViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.ViewModels.MusicViewModel).TypeHandle);
        }

        private void StaticInitializer_118_PlusOneConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.PlusOneConverter).TypeHandle);
        }

        private void StaticInitializer_119_Interaction()
        {
            // Interaction, Trigger and Behavior have a static initializer here but no Activate_
            // method, while types such as Color have a static initializer but no factory. The two
            // method sets therefore differ, and neither can be derived from the other when a type
            // is added.
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Xaml.Interactivity.Interaction).TypeHandle);
        }

        private void StaticInitializer_120_BehaviorCollection()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Xaml.Interactivity.BehaviorCollection).TypeHandle);
        }

        private void StaticInitializer_122_EventTriggerBehavior()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Xaml.Interactivity.EventTriggerBehavior).TypeHandle);
        }

        private void StaticInitializer_123_Trigger()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Xaml.Interactivity.Trigger).TypeHandle);
        }

        private void StaticInitializer_124_Behavior()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Xaml.Interactivity.Behavior).TypeHandle);
        }

        private void StaticInitializer_125_ActionCollection()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Xaml.Interactivity.ActionCollection).TypeHandle);
        }

        private void StaticInitializer_126_InvokeCommandAction()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Xaml.Interactivity.InvokeCommandAction).TypeHandle);
        }

        private void StaticInitializer_128_PlayerPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Views.PlayerPage).TypeHandle);
        }

        private void StaticInitializer_129_PlayerViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.ViewModels.PlayerViewModel).TypeHandle);
        }

        private void StaticInitializer_130_InverseBoolToVisibilityConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.InverseBoolToVisibilityConverter).TypeHandle);
        }

        private void StaticInitializer_131_BoolToProBadgeBackgroundConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.BoolToProBadgeBackgroundConverter).TypeHandle);
        }

        private void StaticInitializer_132_BoolToProBadgeBorderConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.BoolToProBadgeBorderConverter).TypeHandle);
        }

        private void StaticInitializer_133_BoolToProBadgeForegroundConverter()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::VallaTix.Helpers.BoolToProBadgeForegroundConverter).TypeHandle);
        }

        private void StaticInitializer_134_Byte()
        {
            // Primitive types are accepted like any other. Passing typeof(byte) creates no byte
            // value and only ensures the type's static initialization has happened.
            RuntimeHelpers.RunClassConstructor(typeof(byte).TypeHandle);
        }

        private void StaticInitializer_135_NumberBox()
        {
            // NumberBox is the last type with a static initializer. Types activated further up,
            // such as WebView2, NavigationView and VideoView, have no StaticInitializer_ method
            // among these, so their static constructors run only when the runtime first needs
            // them.
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBox).TypeHandle);
        }
    }
}
