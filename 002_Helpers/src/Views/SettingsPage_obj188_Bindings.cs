/*
 * Binds one HomeRailItemViewModel to a Border-rooted row that holds a FontIcon, a TextBlock, a
 * Button and a ToggleSwitch. Connect collects the elements by id. ProcessBindings or
 * DataContextChanged then set the view model as the data root and call Update_, which pushes the
 * glyph, title, command, button visibility and toggle state into the elements. A nested tracking
 * object subscribes to the view model's PropertyChanged, so later changes to IsCustom, IsOn and
 * IsEnabled are pushed again, and a ToggleSwitch callback writes IsOn back to the view model. The
 * tracking object refers to the bindings only weakly, and each root change releases the old
 * subscription before the new one is made.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace VallaTix
{
    namespace Views
    {
        public sealed partial class SettingsPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
        {

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
            [global::WinRT.WinRTExposedType(typeof(global::WinRT.PrisarixPlayerVtableClasses.VallaTix_Controls_TrainView_TrainView_obj11_BindingsWinRTTypeDetails))]
            private class SettingsPage_obj188_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsPage_Bindings
            {
                private global::VallaTix.ViewModels.HomeRailItemViewModel dataRoot;
                private bool initialized;
                /// <summary>
                /// This is the top bit, equal to int.MinValue, and it marks a full, unphased
                /// refresh from Update.
                /// </summary>
                private const int NOT_PHASED = (int)1 << 31;
                /// <summary>
                /// Marks a refresh caused by PropertyChanged; only the IsCustom, IsOn and IsEnabled
                /// setters accept it.
                /// </summary>
                private const int DATA_CHANGED = (int)1 << 30;
                /// <summary>
                /// Holds the resource dictionary of the converter root; it is filled on the first
                /// LookupConverter call and reused after that.
                /// </summary>
                private global::Microsoft.UI.Xaml.ResourceDictionary localResources;
                private global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement> converterLookupRoot;
                private bool removedDataContextHandler = false;
                /// <summary>
                /// The Border root is held weakly, while the child elements below are held
                /// strongly.
                /// </summary>
                private global::System.WeakReference obj188;
                private global::Microsoft.UI.Xaml.Controls.FontIcon obj189;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj190;
                private global::Microsoft.UI.Xaml.Controls.Button obj191;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj192;
                private SettingsPage_obj188_BindingsTracking bindingsTracking;
    
                public SettingsPage_obj188_Bindings()
                {
                    // The tracker needs this instance, so it is built here, before Connect can
                    // register the ToggleSwitch listener.
                    bindingsTracking = new SettingsPage_obj188_BindingsTracking(this);
                }
    
                public void Connect(int connectionId, object target)
                {
                    // Each id stores its element in the matching field; ids not listed are
                    // ignored.
                    switch(connectionId)
                    {
                    case 188:
                        // Stored as a WeakReference to the Border; ProcessBindings reads it
                        // through Target.
                        this.obj188 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Border)target);
                        break;
                    case 189:
                        this.obj189 = (global::Microsoft.UI.Xaml.Controls.FontIcon)target;
                        break;
                    case 190:
                        this.obj190 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                        break;
                    case 191:
                        this.obj191 = (global::Microsoft.UI.Xaml.Controls.Button)target;
                        break;
                    case 192:
                        this.obj192 = (global::Microsoft.UI.Xaml.Controls.ToggleSwitch)target;
                        // Hooks the toggle's IsOn changes to UpdateTwoWay_192_IsOn, which writes
                        // them back to the data root.
                        bindingsTracking.RegisterTwoWayListener_192(this.obj192);
                        break;
                    default:
                        break;
                    }
                }
                
                /// <summary>
                /// GetBindingConnector(int connectionId, object target)
                /// </summary>
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
                {
                    // No element here has its own connector, so null is returned for every id.
                    global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                    return returnValue;
                }
    
                
                public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
                {
                    // A null new DataContext returns false, so the old root and the current
                    // element values remain.
                    if (SetDataRoot(args.NewValue))
                    {
                        // Update pushes all values with NOT_PHASED and sets initialized, which
                        // enables two-way write-back.
                        this.Update();
                    }
                }
                // IDataTemplateExtension
                public bool ProcessBinding(uint phase)
                {
                    // Phased work goes through ProcessBindings; this member always throws.
                    throw new global::System.NotSupportedException();
                }
                public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
                {
                    int nextPhase = -1;
                    ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                    return nextPhase;
                }
                public void ResetTemplate()
                {
                    // Recycle only releases the root subscription; the stored root and the element
                    // values stay until the next ProcessBindings.
                    Recycle();
                }
                /// <summary>
                /// Processes a data item at the specified index and phase value.
                /// </summary>
                /// <param name="item">
                /// The data item to process.
                /// </param>
                /// <param name="itemIndex">
                /// The index of the data item in the items control.
                /// </param>
                /// <param name="phase">
                /// The phase index.
                /// </param>
                /// <param name="nextPhase">
                /// The phase of the processing operation that has not yet occurred. 0 indicates
                /// that the operation is complete.
                /// </param>
                public void ProcessBindings(
                    global::System.Object item,
                     int itemIndex,
                     int phase,
                    out int nextPhase)
                {
                    nextPhase = -1;
                    if (phase == 0)
                    {
                        nextPhase = -1;
                        
                        // Besides storing the item, SetDataRoot drops the PropertyChanged
                        // subscription on the old root.
                        this.SetDataRoot(item);
                        
                        if (!removedDataContextHandler)
                        {
                            removedDataContextHandler = true;
                            // The handler is detached once, on the first phase-0 pass; from then
                            // on the list container drives updates instead of DataContextChanged.
                            if (obj188.Target is global::Microsoft.UI.Xaml.Controls.Border element1Handler) element1Handler.DataContextChanged -= DataContextChangedHandler;
                        }
                        // Marking initialized here lets later toggle changes write back to the new
                        // root.
                        initialized = true;
                    }
                    // For example, phase 0 gives bit 1, which passes both masks in Update_, while
                    // phase 2 gives bit 4, which passes neither, so nothing is set.
                    Update_(item as global::VallaTix.ViewModels.HomeRailItemViewModel, (1 << (int)phase));
                }
                public void Recycle()
                {
                    // Unsubscribes from the current root's PropertyChanged, so a recycled
                    // container stops reacting to its old item.
                    bindingsTracking.ReleaseAllListeners();
                    
                }
                // Update_ methods
                public void Initialize()
                {
                    if (!initialized)
                    {
                        Update();
                    }
                }
                public void Update()
                {
                    
                    
                    Update_(this.dataRoot, NOT_PHASED);
                    // Set only after Update_, so on the first update the toggle change made by
                    // Update_IsOn is not written back to the root.
                    initialized = true;
                }
                
                public void StopTracking()
                {
                    bindingsTracking.ReleaseAllListeners();
                    // Clearing initialized stops UpdateTwoWay_192_IsOn from writing to the root
                    // and lets Initialize run Update again.
                    initialized = false;
                }
                public void DisconnectUnloadedObject(int connectionId)
                {
                    throw new global::System.ArgumentException("No unloadable elements to disconnect.");
                }
                public bool SetDataRoot(object newDataRoot)
                {
                    // Released first, while dataRoot still points to the old root, so that root is
                    // unsubscribed; UpdateChildListeners_ subscribes the new one later in Update_.
                    bindingsTracking.ReleaseAllListeners();
                    if (newDataRoot != null)
                    {
                        // An object of another type becomes a null root but still returns true, so
                        // callers then run an update that sets nothing.
                        this.dataRoot = newDataRoot as global::VallaTix.ViewModels.HomeRailItemViewModel;
                        return true;
                    }
                    return false;
                }

                // Helper to set up converter lookup.
                // Called at the beginning of all {Locator} funtions.
                public void SetConverterLookupRoot(global::Microsoft.UI.Xaml.FrameworkElement rootElement)
                {
                    // Held weakly, so this object does not keep the root element alive before a
                    // converter is first needed.
                    this.converterLookupRoot = new global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement>(rootElement);
                }
                // Helper function to get any converters that this binding references.
                public global::Microsoft.UI.Xaml.Data.IValueConverter LookupConverter(string key)
                {
                    // The root's resources are read once; after that the weak root is dropped and
                    // only localResources is used, so SetConverterLookupRoot must have run before
                    // the first lookup.
                    if (localResources == null)
                    {
                        global::Microsoft.UI.Xaml.FrameworkElement root = null;
                        this.converterLookupRoot.TryGetTarget(out root);
                        localResources = root.Resources;
                        this.converterLookupRoot = null; // we are done with this now, so we drop the tracking ref.
                    }
                    
                    // A key found in the root's resources wins; otherwise the application
                    // resources are searched. For example, "BoolToVisibilityConverter" resolves
                    // from the root element when it defines that key.
                    return (global::Microsoft.UI.Xaml.Data.IValueConverter)(localResources.ContainsKey(key)
                                ? localResources[key]
                                : global::Microsoft.UI.Xaml.Application.Current.Resources[key]);
                }
    

                private void Update_(global::VallaTix.ViewModels.HomeRailItemViewModel obj, int phase)
                {
                    // This runs before the null check, so the subscription moves to obj and
                    // dataRoot is set to obj when obj is not null; with null, the old root is only
                    // unsubscribed.
                    this.bindingsTracking.UpdateChildListeners_(obj);
                    if (obj != null)
                    {
                        // These three values are refreshed only on a full or phase-0 pass;
                        // PropertyChanged_ ignores Title, IconGlyph and RemoveCommand names, so
                        // later changes to them are not pushed.
                        if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                        {
                            Update_IconGlyph(obj.IconGlyph, phase);
                            Update_Title(obj.Title, phase);
                            Update_RemoveCommand(obj.RemoveCommand, phase);
                        }
                        // DATA_CHANGED is accepted here but not above, because (1<<30) & ((1<<31)
                        // | 1) is 0.
                        if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                        {
                            Update_IsCustom(obj.IsCustom, phase);
                            Update_IsOn(obj.IsOn, phase);
                            Update_IsEnabled(obj.IsEnabled, phase);
                        }
                    }
                }
                private void Update_IconGlyph(global::System.String obj, int phase)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        global::VallaTix.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(obj189, obj, null);
                    }
                }
                private void Update_Title(global::System.String obj, int phase)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        global::VallaTix.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj190, obj, null);
                    }
                }
                private void Update_RemoveCommand(global::CommunityToolkit.Mvvm.Input.IRelayCommand obj, int phase)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        global::VallaTix.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_Command(obj191, obj, null);
                    }
                }
                private void Update_IsCustom(System.Boolean obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        // IsCustom controls the Button's Visibility through the
                        // BoolToVisibilityConverter resource, which is looked up by key on each
                        // call while the dictionary stays cached.
                        global::VallaTix.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj191, (global::Microsoft.UI.Xaml.Visibility) LookupConverter("BoolToVisibilityConverter").Convert(obj, typeof(global::Microsoft.UI.Xaml.Visibility), null, null));
                    }
                }
                private void Update_IsOn(System.Boolean obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        // IsOn and IsEnabled both target the same ToggleSwitch, obj192.
                        global::VallaTix.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToggleSwitch_IsOn(obj192, obj);
                    }
                }
                private void Update_IsEnabled(System.Boolean obj, int phase)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        global::VallaTix.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj192, obj);
                    }
                }

                // Update methods for two-way bound properties.
                // These properties update the source only when the binding mode is TwoWay
                // and the data type is non-primitive.
                private void UpdateTwoWay_192_IsOn()
                {
                    // These guards stop write-back before the first update and after StopTracking,
                    // and skip it when no root is set.
                    if (initialized)
                    {
                        if (this.dataRoot != null)
                        {
                            // If the view model raises PropertyChanged for IsOn, PropertyChanged_
                            // then pushes the same value back into obj192.
                            this.dataRoot.IsOn = obj192.IsOn;
                        }
                    }
                }
                [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
                [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
                private class SettingsPage_obj188_BindingsTracking
                {
                    /// <summary>
                    /// Weak, so the view model's PropertyChanged and the toggle callback, which
                    /// both point at this tracker, do not keep the bindings object alive.
                    /// </summary>
                    private global::System.WeakReference<SettingsPage_obj188_Bindings> weakRefToBindingObj; 
                    public SettingsPage_obj188_BindingsTracking(SettingsPage_obj188_Bindings obj)
                    {
                        // The tracker holds the bindings weakly, while the bindings hold the
                        // tracker strongly.
                        weakRefToBindingObj = new global::System.WeakReference<SettingsPage_obj188_Bindings>(obj);
                    }
                    public SettingsPage_obj188_Bindings TryGetBindingObject()
                    {
                        SettingsPage_obj188_Bindings bindingObject = null;
                        if (weakRefToBindingObj != null)
                        {
                            weakRefToBindingObj.TryGetTarget(out bindingObject);
                            if (bindingObject == null)
                            {
                                // Once the bindings are gone the reference is cleared, so every
                                // later call returns null at once.
                                weakRefToBindingObj = null;
                                ReleaseAllListeners();
                            }
                        }
                        return bindingObject;
                    }
                    public void ReleaseAllListeners()
                    {
                        UpdateChildListeners_(null);
                    }
                    
                    public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                    {
                        SettingsPage_obj188_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            
                            string propName = e.PropertyName;
                            // If sender is not a HomeRailItemViewModel, the refresh calls below
                            // are skipped.
                            var element3_obj = sender as global::VallaTix.ViewModels.HomeRailItemViewModel;
                            
                            // A null or empty property name means any property may have changed,
                            // so all three change-tracked values are refreshed.
                            if (string.IsNullOrEmpty(propName))
                            {
                                if (element3_obj != null)
                                {
                                    // Each setter is passed DATA_CHANGED alone, which passes its
                                    // mask.
                                    bindings.Update_IsCustom(element3_obj.IsCustom, DATA_CHANGED);
                                    bindings.Update_IsOn(element3_obj.IsOn, DATA_CHANGED);
                                    bindings.Update_IsEnabled(element3_obj.IsEnabled, DATA_CHANGED);
                                }
                                return;
                            }
                            
                            // Names other than these three are ignored.
                            switch (propName)
                            {
                                case "IsCustom":
                                    if (element3_obj != null)
                                    {
                                        bindings.Update_IsCustom(element3_obj.IsCustom, DATA_CHANGED);
                                    }
                                    break;
                                case "IsOn":
                                    if (element3_obj != null)
                                    {
                                        bindings.Update_IsOn(element3_obj.IsOn, DATA_CHANGED);
                                    }
                                    break;
                                case "IsEnabled":
                                    if (element3_obj != null)
                                    {
                                        bindings.Update_IsEnabled(element3_obj.IsEnabled, DATA_CHANGED);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    public void UpdateChildListeners_(global::VallaTix.ViewModels.HomeRailItemViewModel obj)
                    {
                        SettingsPage_obj188_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            // The handler is removed from the current root before it is added to
                            // obj, so setting the same root again still leaves one subscription.
                            // Both casts throw InvalidCastException if the view model does not
                            // implement INotifyPropertyChanged.
                            if (bindings.dataRoot != null)
                            {
                                ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= PropertyChanged_;     
                            }
                            if (obj != null)
                            {
                                // dataRoot is set here as well, so the next call unsubscribes from
                                // this object.
                                bindings.dataRoot = obj;
                                ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;     
                            }
                        }
                    }
                    
                    public void RegisterTwoWayListener_192(global::Microsoft.UI.Xaml.Controls.ToggleSwitch sourceObject)
                    {
                        // Fires on each IsOn change of the toggle, whether it comes from the user
                        // or from Update_IsOn.
                        sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.ToggleSwitch.IsOnProperty,
                            (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) => {
                                // The callback resolves the bindings weakly each time and does
                                // nothing once they are gone.
                                SettingsPage_obj188_Bindings bindings = TryGetBindingObject();
                                if (bindings != null)
                                {
                                    bindings.UpdateTwoWay_192_IsOn();
                                }
                            }
                        );
                    }
                }
                
            }
        }
    }
}
