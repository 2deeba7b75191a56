#pragma warning disable 1591

namespace VallaTix.VallaTix_WinUI3_XamlTypeInfo
{
    using global::System;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Automation.Peers;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Interop;
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::System.CodeDom.Compiler;
    using global::System.Collections.Generic;

    internal partial class XamlTypeInfoProvider
    {
        private List<IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if(_otherProviders == null)
                {
                    List<IXamlMetadataProvider> otherProviders = new List<IXamlMetadataProvider>();
                    IXamlMetadataProvider provider;
                    provider = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    otherProviders.Add(provider);
                    provider = new global::LibVLCSharp.LibVLCSharp_WinUI_XamlTypeInfo.XamlMetaDataProvider();
                    otherProviders.Add(provider);
                    provider = new global::LibVLCSharp.LibVLCSharp_XamlTypeInfo.XamlMetaDataProvider();
                    otherProviders.Add(provider);
                    _otherProviders = otherProviders;
                }
                return _otherProviders;
            }
        }

        private IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            IXamlType xamlType = null;
            IXamlType incompleteXamlType = null;
            foreach (IXamlMetadataProvider xmp in OtherProviders)
            {
                xamlType = xmp.GetXamlType(typeName);
                if(xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    incompleteXamlType = xamlType;
                }
            }
            return incompleteXamlType;
        }

        private IXamlType CheckOtherMetadataProvidersForType(Type type)
        {
            IXamlType xamlType = null;
            IXamlType incompleteXamlType = null;
            foreach (IXamlMetadataProvider xmp in OtherProviders)
            {
                xamlType = xmp.GetXamlType(type);
                if(xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    incompleteXamlType = xamlType;
                }
            }
            return incompleteXamlType;
        }

        private object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            return that.UseCompactResources;
        }
        private void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            var typedValue = (bool)Value;
            var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            that.UseCompactResources = typedValue;
        }
        private object get_1_AcrylicBrush_TintColor(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            return that.TintColor;
        }
        private void set_1_AcrylicBrush_TintColor(object instance, object Value)
        {
            var typedValue = (global::Windows.UI.Color)Value;
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            that.TintColor = typedValue;
        }
        private object get_2_AcrylicBrush_TintOpacity(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            return that.TintOpacity;
        }
        private void set_2_AcrylicBrush_TintOpacity(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            that.TintOpacity = typedValue;
        }
        private object get_3_AcrylicBrush_AlwaysUseFallback(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            return that.AlwaysUseFallback;
        }
        private void set_3_AcrylicBrush_AlwaysUseFallback(object instance, object Value)
        {
            var typedValue = (bool)Value;
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            that.AlwaysUseFallback = typedValue;
        }
        private object get_4_AcrylicBrush_TintLuminosityOpacity(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            return that.TintLuminosityOpacity;
        }
        private void set_4_AcrylicBrush_TintLuminosityOpacity(object instance, object Value)
        {
            var typedValue = (global::System.Nullable<double>)Value;
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            that.TintLuminosityOpacity = typedValue;
        }
        private object get_5_AcrylicBrush_TintTransitionDuration(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            return that.TintTransitionDuration;
        }
        private void set_5_AcrylicBrush_TintTransitionDuration(object instance, object Value)
        {
            var typedValue = (global::System.TimeSpan)Value;
            var that = (global::Microsoft.UI.Xaml.Media.AcrylicBrush)instance;
            that.TintTransitionDuration = typedValue;
        }
        private object get_6_PackIconMaterialDesign_Kind(object instance)
        {
            var that = (global::VallaTix.Controls.PackIconMaterialDesign)instance;
            return that.Kind;
        }
        private void set_6_PackIconMaterialDesign_Kind(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Controls.PackIconMaterialDesignKind)Value;
            var that = (global::VallaTix.Controls.PackIconMaterialDesign)instance;
            that.Kind = typedValue;
        }
        private object get_7_ScrollHeader_Mode(object instance)
        {
            var that = (global::VallaTix.Controls.ScrollHeader)instance;
            return that.Mode;
        }
        private void set_7_ScrollHeader_Mode(object instance, object Value)
        {
            var typedValue = (global::System.String)Value;
            var that = (global::VallaTix.Controls.ScrollHeader)instance;
            that.Mode = typedValue;
        }
        private object get_8_AdaptiveGridView_DesiredWidth(object instance)
        {
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            return that.DesiredWidth;
        }
        private void set_8_AdaptiveGridView_DesiredWidth(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            that.DesiredWidth = typedValue;
        }
        private object get_9_AdaptiveGridView_ItemHeight(object instance)
        {
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            return that.ItemHeight;
        }
        private void set_9_AdaptiveGridView_ItemHeight(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            that.ItemHeight = typedValue;
        }
        private object get_10_AdaptiveGridView_StretchContentForSingleRow(object instance)
        {
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            return that.StretchContentForSingleRow;
        }
        private void set_10_AdaptiveGridView_StretchContentForSingleRow(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            that.StretchContentForSingleRow = typedValue;
        }
        private object get_11_AdaptiveGridView_OneRowModeEnabled(object instance)
        {
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            return that.OneRowModeEnabled;
        }
        private void set_11_AdaptiveGridView_OneRowModeEnabled(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            that.OneRowModeEnabled = typedValue;
        }
        private object get_12_AdaptiveGridView_ItemClickCommand(object instance)
        {
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            return that.ItemClickCommand;
        }
        private void set_12_AdaptiveGridView_ItemClickCommand(object instance, object Value)
        {
            var typedValue = (global::System.Windows.Input.ICommand)Value;
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            that.ItemClickCommand = typedValue;
        }
        private object get_13_AdaptiveGridView_ItemWidth(object instance)
        {
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            return that.ItemWidth;
        }
        private void set_13_AdaptiveGridView_ItemWidth(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::VallaTix.Controls.AdaptiveGridView)instance;
            that.ItemWidth = typedValue;
        }
        private object get_14_ReorderGridAnimation_Duration(object instance)
        {
            return global::VallaTix.Helpers.ReorderGridAnimation.GetDuration((global::Microsoft.UI.Xaml.DependencyObject) instance);
        }
        private void set_14_ReorderGridAnimation_Duration(object instance, object Value)
        {
            var typedValue = (global::System.TimeSpan)Value;
            global::VallaTix.Helpers.ReorderGridAnimation.SetDuration((global::Microsoft.UI.Xaml.DependencyObject) instance, typedValue);
        }
        private object get_15_ProgressRing_IsActive(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.IsActive;
        }
        private void set_15_ProgressRing_IsActive(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.IsActive = typedValue;
        }
        private object get_16_ProgressRing_IsIndeterminate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.IsIndeterminate;
        }
        private void set_16_ProgressRing_IsIndeterminate(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.IsIndeterminate = typedValue;
        }
        private object get_17_ProgressRing_Maximum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Maximum;
        }
        private void set_17_ProgressRing_Maximum(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Maximum = typedValue;
        }
        private object get_18_ProgressRing_Minimum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Minimum;
        }
        private void set_18_ProgressRing_Minimum(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Minimum = typedValue;
        }
        private object get_19_ProgressRing_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.TemplateSettings;
        }
        private object get_20_ProgressRing_Value(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Value;
        }
        private void set_20_ProgressRing_Value(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Value = typedValue;
        }
        private object get_21_FluentGridView_SearchBox(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.SearchBox;
        }
        private object get_22_FluentGridView_MyGridView(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.MyGridView;
        }
        private object get_23_FluentGridView_IsLoading(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.IsLoading;
        }
        private void set_23_FluentGridView_IsLoading(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.IsLoading = typedValue;
        }
        private object get_24_FluentGridView_ShowThumbnailSizeControl(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.ShowThumbnailSizeControl;
        }
        private void set_24_FluentGridView_ShowThumbnailSizeControl(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.ShowThumbnailSizeControl = typedValue;
        }
        private object get_25_FluentGridView_MyItemsSource(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.MyItemsSource;
        }
        private void set_25_FluentGridView_MyItemsSource(object instance, object Value)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.MyItemsSource = Value;
        }
        private object get_26_FluentGridView_MyTitle(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.MyTitle;
        }
        private void set_26_FluentGridView_MyTitle(object instance, object Value)
        {
            var typedValue = (global::System.String)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.MyTitle = typedValue;
        }
        private object get_27_FluentGridView_MyDesiredWidth(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.MyDesiredWidth;
        }
        private void set_27_FluentGridView_MyDesiredWidth(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.MyDesiredWidth = typedValue;
        }
        private object get_28_FluentGridView_MyItemHeight(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.MyItemHeight;
        }
        private void set_28_FluentGridView_MyItemHeight(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.MyItemHeight = typedValue;
        }
        private object get_29_FluentGridView_MyItemTemplate(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.MyItemTemplate;
        }
        private void set_29_FluentGridView_MyItemTemplate(object instance, object Value)
        {
            var typedValue = (global::Microsoft.UI.Xaml.DataTemplate)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.MyItemTemplate = typedValue;
        }
        private object get_30_FluentGridView_MyItemTemplateSelector(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.MyItemTemplateSelector;
        }
        private void set_30_FluentGridView_MyItemTemplateSelector(object instance, object Value)
        {
            var typedValue = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.MyItemTemplateSelector = typedValue;
        }
        private object get_31_FluentGridView_MyCustomHeader(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.MyCustomHeader;
        }
        private void set_31_FluentGridView_MyCustomHeader(object instance, object Value)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.MyCustomHeader = Value;
        }
        private object get_32_FluentGridView_MyCustomHeaderIcon(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.MyCustomHeaderIcon;
        }
        private void set_32_FluentGridView_MyCustomHeaderIcon(object instance, object Value)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.MyCustomHeaderIcon = Value;
        }
        private object get_33_FluentGridView_MyCustomViewControls(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.MyCustomViewControls;
        }
        private void set_33_FluentGridView_MyCustomViewControls(object instance, object Value)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.MyCustomViewControls = Value;
        }
        private object get_34_FluentGridView_ItemsCount(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.ItemsCount;
        }
        private void set_34_FluentGridView_ItemsCount(object instance, object Value)
        {
            var typedValue = (global::System.Int32)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.ItemsCount = typedValue;
        }
        private object get_35_FluentGridView_IsGrouped(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.IsGrouped;
        }
        private void set_35_FluentGridView_IsGrouped(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.IsGrouped = typedValue;
        }
        private object get_36_FluentGridView_GroupedItemsSource(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.GroupedItemsSource;
        }
        private void set_36_FluentGridView_GroupedItemsSource(object instance, object Value)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.GroupedItemsSource = Value;
        }
        private object get_37_FluentGridView_GroupedItemTemplate(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.GroupedItemTemplate;
        }
        private void set_37_FluentGridView_GroupedItemTemplate(object instance, object Value)
        {
            var typedValue = (global::Microsoft.UI.Xaml.DataTemplate)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.GroupedItemTemplate = typedValue;
        }
        private object get_38_FluentGridView_RealizedContainerCount(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.RealizedContainerCount;
        }
        private object get_39_FluentGridView_ScrollOffset(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.ScrollOffset;
        }
        private object get_40_FluentGridView_ShowViewToggle(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.ShowViewToggle;
        }
        private void set_40_FluentGridView_ShowViewToggle(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.ShowViewToggle = typedValue;
        }
        private object get_41_FluentGridView_ShowSortControls(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.ShowSortControls;
        }
        private void set_41_FluentGridView_ShowSortControls(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.ShowSortControls = typedValue;
        }
        private object get_42_FluentGridView_ShowRestoreViewButton(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.ShowRestoreViewButton;
        }
        private void set_42_FluentGridView_ShowRestoreViewButton(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.ShowRestoreViewButton = typedValue;
        }
        private object get_43_FluentGridView_ToggleViewCommand(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.ToggleViewCommand;
        }
        private object get_44_FluentGridView_IsTitleEditable(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.IsTitleEditable;
        }
        private void set_44_FluentGridView_IsTitleEditable(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.IsTitleEditable = typedValue;
        }
        private object get_45_FluentGridView_SortMode(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.SortMode;
        }
        private object get_46_FluentGridView_SortDirection(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.SortDirection;
        }
        private object get_47_FluentGridView_AvailableSortModes(object instance)
        {
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            return that.AvailableSortModes;
        }
        private void set_47_FluentGridView_AvailableSortModes(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Helpers.SortMode[])Value;
            var that = (global::VallaTix.Controls.FluentGridView)instance;
            that.AvailableSortModes = typedValue;
        }
        private object get_48_DropShadowPanel_BlurRadius(object instance)
        {
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            return that.BlurRadius;
        }
        private void set_48_DropShadowPanel_BlurRadius(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            that.BlurRadius = typedValue;
        }
        private object get_49_DropShadowPanel_ShadowOpacity(object instance)
        {
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            return that.ShadowOpacity;
        }
        private void set_49_DropShadowPanel_ShadowOpacity(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            that.ShadowOpacity = typedValue;
        }
        private object get_50_DropShadowPanel_OffsetX(object instance)
        {
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            return that.OffsetX;
        }
        private void set_50_DropShadowPanel_OffsetX(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            that.OffsetX = typedValue;
        }
        private object get_51_DropShadowPanel_OffsetY(object instance)
        {
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            return that.OffsetY;
        }
        private void set_51_DropShadowPanel_OffsetY(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            that.OffsetY = typedValue;
        }
        private object get_52_DropShadowPanel_CornerRadius(object instance)
        {
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            return that.CornerRadius;
        }
        private void set_52_DropShadowPanel_CornerRadius(object instance, object Value)
        {
            var typedValue = (global::Microsoft.UI.Xaml.CornerRadius)Value;
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            that.CornerRadius = typedValue;
        }
        private object get_53_DropShadowPanel_IsShadowEnabled(object instance)
        {
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            return that.IsShadowEnabled;
        }
        private void set_53_DropShadowPanel_IsShadowEnabled(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            that.IsShadowEnabled = typedValue;
        }
        private object get_54_DropShadowPanel_Color(object instance)
        {
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            return that.Color;
        }
        private void set_54_DropShadowPanel_Color(object instance, object Value)
        {
            var typedValue = (global::Windows.UI.Color)Value;
            var that = (global::VallaTix.Controls.DropShadowPanel)instance;
            that.Color = typedValue;
        }
        private object get_55_VisualExtensions_Opacity(object instance)
        {
            return global::VallaTix.Helpers.VisualExtensions.GetOpacity((global::Microsoft.UI.Xaml.DependencyObject) instance);
        }
        private void set_55_VisualExtensions_Opacity(object instance, object Value)
        {
            var typedValue = (global::System.Double)Value;
            global::VallaTix.Helpers.VisualExtensions.SetOpacity((global::Microsoft.UI.Xaml.DependencyObject) instance, typedValue);
        }
        private object get_56_VisualExtensions_NormalizedCenterPoint(object instance)
        {
            return global::VallaTix.Helpers.VisualExtensions.GetNormalizedCenterPoint((global::Microsoft.UI.Xaml.DependencyObject) instance);
        }
        private void set_56_VisualExtensions_NormalizedCenterPoint(object instance, object Value)
        {
            var typedValue = (global::System.String)Value;
            global::VallaTix.Helpers.VisualExtensions.SetNormalizedCenterPoint((global::Microsoft.UI.Xaml.DependencyObject) instance, typedValue);
        }
        private object get_57_VideoTemplate_MyVideo(object instance)
        {
            var that = (global::VallaTix.DataTemplates.VideoTemplate)instance;
            return that.MyVideo;
        }
        private void set_57_VideoTemplate_MyVideo(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Models.Video)Value;
            var that = (global::VallaTix.DataTemplates.VideoTemplate)instance;
            that.MyVideo = typedValue;
        }
        private object get_58_VideoTemplate_IgnoreCheckView(object instance)
        {
            var that = (global::VallaTix.DataTemplates.VideoTemplate)instance;
            return that.IgnoreCheckView;
        }
        private void set_58_VideoTemplate_IgnoreCheckView(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.DataTemplates.VideoTemplate)instance;
            that.IgnoreCheckView = typedValue;
        }
        private object get_59_TrainView_IsLoading(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.IsLoading;
        }
        private void set_59_TrainView_IsLoading(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.TrainView)instance;
            that.IsLoading = typedValue;
        }
        private object get_60_TrainView_MyItemsSource(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.MyItemsSource;
        }
        private void set_60_TrainView_MyItemsSource(object instance, object Value)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            that.MyItemsSource = Value;
        }
        private object get_61_TrainView_MyTitle(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.MyTitle;
        }
        private void set_61_TrainView_MyTitle(object instance, object Value)
        {
            var typedValue = (global::System.String)Value;
            var that = (global::VallaTix.Controls.TrainView)instance;
            that.MyTitle = typedValue;
        }
        private object get_62_TrainView_MyKind(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.MyKind;
        }
        private void set_62_TrainView_MyKind(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Controls.PackIconMaterialDesignKind)Value;
            var that = (global::VallaTix.Controls.TrainView)instance;
            that.MyKind = typedValue;
        }
        private object get_63_TrainView_CustomGlyph(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.CustomGlyph;
        }
        private void set_63_TrainView_CustomGlyph(object instance, object Value)
        {
            var typedValue = (global::System.String)Value;
            var that = (global::VallaTix.Controls.TrainView)instance;
            that.CustomGlyph = typedValue;
        }
        private object get_64_TrainView_CustomColorHex(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.CustomColorHex;
        }
        private void set_64_TrainView_CustomColorHex(object instance, object Value)
        {
            var typedValue = (global::System.String)Value;
            var that = (global::VallaTix.Controls.TrainView)instance;
            that.CustomColorHex = typedValue;
        }
        private object get_65_TrainView_MyItemsCount(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.MyItemsCount;
        }
        private void set_65_TrainView_MyItemsCount(object instance, object Value)
        {
            var typedValue = (global::System.Int32)Value;
            var that = (global::VallaTix.Controls.TrainView)instance;
            that.MyItemsCount = typedValue;
        }
        private object get_66_TrainView_IsCollapsed(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.IsCollapsed;
        }
        private void set_66_TrainView_IsCollapsed(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.Controls.TrainView)instance;
            that.IsCollapsed = typedValue;
        }
        private object get_67_TrainView_ViewAllCommand(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.ViewAllCommand;
        }
        private object get_68_TrainView_ScrollCommand(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.ScrollCommand;
        }
        private object get_69_TrainView_ItemClickCommand(object instance)
        {
            var that = (global::VallaTix.Controls.TrainView)instance;
            return that.ItemClickCommand;
        }
        private object get_70_ExcludedFileTemplate_MyVideo(object instance)
        {
            var that = (global::VallaTix.DataTemplates.ExcludedFileTemplate)instance;
            return that.MyVideo;
        }
        private void set_70_ExcludedFileTemplate_MyVideo(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Models.Video)Value;
            var that = (global::VallaTix.DataTemplates.ExcludedFileTemplate)instance;
            that.MyVideo = typedValue;
        }
        private object get_71_ExcludedFolderTemplate_FolderPath(object instance)
        {
            var that = (global::VallaTix.DataTemplates.ExcludedFolderTemplate)instance;
            return that.FolderPath;
        }
        private void set_71_ExcludedFolderTemplate_FolderPath(object instance, object Value)
        {
            var typedValue = (global::System.String)Value;
            var that = (global::VallaTix.DataTemplates.ExcludedFolderTemplate)instance;
            that.FolderPath = typedValue;
        }
        private object get_72_FolderTemplate_MyFolder(object instance)
        {
            var that = (global::VallaTix.DataTemplates.FolderTemplate)instance;
            return that.MyFolder;
        }
        private void set_72_FolderTemplate_MyFolder(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Models.Folder)Value;
            var that = (global::VallaTix.DataTemplates.FolderTemplate)instance;
            that.MyFolder = typedValue;
        }
        private object get_73_HistoryTemplate_MyVideo(object instance)
        {
            var that = (global::VallaTix.DataTemplates.HistoryTemplate)instance;
            return that.MyVideo;
        }
        private void set_73_HistoryTemplate_MyVideo(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Models.Video)Value;
            var that = (global::VallaTix.DataTemplates.HistoryTemplate)instance;
            that.MyVideo = typedValue;
        }
        private object get_74_HistoryTemplate_IsPlaylist(object instance)
        {
            var that = (global::VallaTix.DataTemplates.HistoryTemplate)instance;
            return that.IsPlaylist;
        }
        private void set_74_HistoryTemplate_IsPlaylist(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.DataTemplates.HistoryTemplate)instance;
            that.IsPlaylist = typedValue;
        }
        private object get_75_HistoryTemplate_HistoryDeleteCommand(object instance)
        {
            var that = (global::VallaTix.DataTemplates.HistoryTemplate)instance;
            return that.HistoryDeleteCommand;
        }
        private object get_76_KeyboardShortCutTemplate_MyShortCut(object instance)
        {
            var that = (global::VallaTix.DataTemplates.KeyboardShortCutTemplate)instance;
            return that.MyShortCut;
        }
        private void set_76_KeyboardShortCutTemplate_MyShortCut(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Models.KeyboardShortCut)Value;
            var that = (global::VallaTix.DataTemplates.KeyboardShortCutTemplate)instance;
            that.MyShortCut = typedValue;
        }
        private object get_77_PlaylistTemplate_ViewModel(object instance)
        {
            var that = (global::VallaTix.DataTemplates.PlaylistTemplate)instance;
            return that.ViewModel;
        }
        private object get_78_PlaylistTemplate_MyVideo(object instance)
        {
            var that = (global::VallaTix.DataTemplates.PlaylistTemplate)instance;
            return that.MyVideo;
        }
        private void set_78_PlaylistTemplate_MyVideo(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Helpers.FluentPlaybackItem)Value;
            var that = (global::VallaTix.DataTemplates.PlaylistTemplate)instance;
            that.MyVideo = typedValue;
        }
        private object get_79_VideoFolderTemplate_LibraryFoldersPrivate(object instance)
        {
            var that = (global::VallaTix.DataTemplates.VideoFolderTemplate)instance;
            return that.LibraryFoldersPrivate;
        }
        private void set_79_VideoFolderTemplate_LibraryFoldersPrivate(object instance, object Value)
        {
            var typedValue = (global::System.Collections.ObjectModel.ObservableCollection<global::VallaTix.Models.IVideoFolder>)Value;
            var that = (global::VallaTix.DataTemplates.VideoFolderTemplate)instance;
            that.LibraryFoldersPrivate = typedValue;
        }
        private object get_80_IVideoFolder_Title(object instance)
        {
            var that = (global::VallaTix.Models.IVideoFolder)instance;
            return that.Title;
        }
        private object get_81_IVideoFolder_Thumbnail(object instance)
        {
            var that = (global::VallaTix.Models.IVideoFolder)instance;
            return that.Thumbnail;
        }
        private void set_81_IVideoFolder_Thumbnail(object instance, object Value)
        {
            var typedValue = (global::Microsoft.UI.Xaml.Media.ImageSource)Value;
            var that = (global::VallaTix.Models.IVideoFolder)instance;
            that.Thumbnail = typedValue;
        }
        private object get_82_VideoFolderTemplate_MyFolder(object instance)
        {
            var that = (global::VallaTix.DataTemplates.VideoFolderTemplate)instance;
            return that.MyFolder;
        }
        private void set_82_VideoFolderTemplate_MyFolder(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Models.Folder)Value;
            var that = (global::VallaTix.DataTemplates.VideoFolderTemplate)instance;
            that.MyFolder = typedValue;
        }
        private object get_83_VideoFolderTemplate_ForceListView(object instance)
        {
            var that = (global::VallaTix.DataTemplates.VideoFolderTemplate)instance;
            return that.ForceListView;
        }
        private void set_83_VideoFolderTemplate_ForceListView(object instance, object Value)
        {
            var typedValue = (global::System.Boolean)Value;
            var that = (global::VallaTix.DataTemplates.VideoFolderTemplate)instance;
            that.ForceListView = typedValue;
        }
        private object get_84_VideoFolderTemplate_FolderRemoveCommand(object instance)
        {
            var that = (global::VallaTix.DataTemplates.VideoFolderTemplate)instance;
            return that.FolderRemoveCommand;
        }
        private object get_85_VideoGroupTemplate_Group(object instance)
        {
            var that = (global::VallaTix.DataTemplates.VideoGroupTemplate)instance;
            return that.Group;
        }
        private void set_85_VideoGroupTemplate_Group(object instance, object Value)
        {
            var typedValue = (global::VallaTix.Models.VideoGroup)Value;
            var that = (global::VallaTix.DataTemplates.VideoGroupTemplate)instance;
            that.Group = typedValue;
        }
    }
}

#pragma warning restore 1591
