/*
 * Declares the bindings object whose data root is the SettingsPage itself. It keeps the page as
 * dataRoot, the same NOT_PHASED and DATA_CHANGED flag bits, a converter resource dictionary with
 * the weak root it is read from, and strong references to the page's bound controls, each field
 * named by its connection id. The constructor creates the nested tracking object and hands it this
 * instance, so the tracking helper exists as soon as the object does.
 */
using System;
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
            [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IComponentConnector")]
            [global::WinRT.WinRTExposedType(typeof(global::WinRT.PrisarixPlayerVtableClasses.VallaTix_DataTemplates_KeyboardShortCutTemplate_KeyboardShortCutTemplate_obj1_BindingsWinRTTypeDetails))]
            private partial class SettingsPage_obj1_Bindings: global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsPage_Bindings
            {
                /// <summary>
                /// The page instance whose properties feed the controls below; it is typed as
                /// SettingsPage rather than as a view model.
                /// </summary>
                private global::VallaTix.Views.SettingsPage dataRoot;
                private bool initialized;
                /// <summary>
                /// 1&lt;&lt;31 is int.MinValue, the bit that marks a full, unphased refresh.
                /// </summary>
                private const int NOT_PHASED = (int)1 << 31;
                /// <summary>
                /// 1&lt;&lt;30 is the bit that marks a refresh caused by a property change.
                /// </summary>
                private const int DATA_CHANGED = (int)1 << 30;
                /// <summary>
                /// Holds the resource dictionary that converter keys are resolved against.
                /// </summary>
                private global::Microsoft.UI.Xaml.ResourceDictionary localResources;
                /// <summary>
                /// Held weakly, so the bindings object does not keep that root element alive.
                /// </summary>
                private global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement> converterLookupRoot;
    
                /// <summary>
                /// The fields from obj21 to obj186 hold the bound controls strongly and are named
                /// by connection id; numbers not listed are elements this object keeps no field
                /// for.
                /// </summary>
                private global::Microsoft.UI.Xaml.Controls.StackPanel obj21;
                private global::Microsoft.UI.Xaml.Controls.StackPanel obj22;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj29;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj33;
                private global::Microsoft.UI.Xaml.Controls.Border obj35;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj36;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj37;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj53;
                /// <summary>
                /// FluentGridView, used here and for obj103, is a control type of this app, unlike
                /// the platform GridView used for obj93.
                /// </summary>
                private global::VallaTix.Controls.FluentGridView obj58;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj61;
                private global::Microsoft.UI.Xaml.Controls.Button obj67;
                private global::Microsoft.UI.Xaml.Controls.StackPanel obj68;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj69;
                private global::Microsoft.UI.Xaml.Controls.ProgressBar obj70;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj71;
                private global::Microsoft.UI.Xaml.Controls.Button obj72;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj76;
                private global::Microsoft.UI.Xaml.Controls.StackPanel obj77;
                private global::Microsoft.UI.Xaml.Controls.Slider obj78;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj80;
                private global::Microsoft.UI.Xaml.Controls.ComboBox obj82;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj92;
                private global::Microsoft.UI.Xaml.Controls.GridView obj93;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj96;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj97;
                private global::Microsoft.UI.Xaml.Controls.ItemsControl obj98;
                private global::Microsoft.UI.Xaml.Controls.TextBlock obj101;
                private global::VallaTix.Controls.FluentGridView obj103;
                private global::Microsoft.UI.Xaml.Controls.AppBarButton obj107;
                private global::Microsoft.UI.Xaml.Controls.Border obj111;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj136;
                private global::Microsoft.UI.Xaml.Controls.NumberBox obj137;
                private global::Microsoft.UI.Xaml.Controls.Button obj138;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj140;
                private global::Microsoft.UI.Xaml.Controls.ComboBox obj141;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj144;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj145;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj146;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj147;
                private global::Microsoft.UI.Xaml.Controls.ComboBox obj148;
                private global::Microsoft.UI.Xaml.Controls.ComboBox obj149;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj161;
                private global::Microsoft.UI.Xaml.Controls.ComboBox obj162;
                private global::Microsoft.UI.Xaml.Controls.ComboBox obj163;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj180;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj181;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj182;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj183;
                private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj184;
                private global::Microsoft.UI.Xaml.Controls.ItemsControl obj186;
                /// <summary>
                /// Holds the tracking helper that is built in the constructor.
                /// </summary>
                private SettingsPage_obj1_BindingsTracking bindingsTracking;
    
                public SettingsPage_obj1_Bindings()
                {
                    // The tracker receives this instance at construction, so it can reach these
                    // bindings when it reacts to changes.
                    bindingsTracking = new SettingsPage_obj1_BindingsTracking(this);
                }
    
            }
        }
    }
}
