/*
 * Pushes a Folder item into a VideoFolderTemplate element as list containers are filled or
 * refreshed. ProcessBindings is reached from container-content-changing events; it stores the item
 * as the data root, detaches the element's DataContextChanged handler the first time, marks the
 * object initialized and then runs Update_ with a bit built from the phase. Update runs the same
 * path for the stored root with NOT_PHASED. No property-change listeners exist here, so the
 * element changes only when one of these two entry points runs.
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

            private partial class SettingsPage_obj105_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsPage_Bindings
            {
                public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
                {
                    int nextPhase = -1;
                    // nextPhase is -1 on every path of the overload below, so this always returns
                    // -1.
                    ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                    return nextPhase;
                }
                public void ResetTemplate()
                {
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
                        
                        // SetDataRoot ignores a null item, so in that case the previous root stays
                        // stored.
                        this.SetDataRoot(item);
                        
                        // After the first phase-0 pass the handler is detached, so later
                        // DataContextChanged events no longer rerun Update and the list drives
                        // updates from then on.
                        if (!removedDataContextHandler)
                        {
                            removedDataContextHandler = true;
                            if (obj105.Target is global::VallaTix.DataTemplates.VideoFolderTemplate element3Handler) element3Handler.DataContextChanged -= DataContextChangedHandler;
                        }
                        initialized = true;
                    }
                    // The phase becomes a single bit: phase 0 gives 1 and phase 1 gives 2. Only
                    // bit 0 or NOT_PHASED passes the mask in Update_, so later phases set nothing.
                    Update_(item as global::VallaTix.Models.Folder, (1 << (int)phase));
                }
                public void Recycle()
                {
                }
                /// <summary>
                /// Update runs here only while initialized is false; once ProcessBindings phase 0
                /// or Update has set it, this does nothing.
                /// </summary>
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
                    initialized = true;
                }
                public void StopTracking()
                {
                }
                public void DisconnectUnloadedObject(int connectionId)
                {
                    // Any call throws, because this object keeps no elements that can be
                    // disconnected.
                    throw new global::System.ArgumentException("No unloadable elements to disconnect.");
                }
                public bool SetDataRoot(object newDataRoot)
                {
                    if (newDataRoot != null)
                    {
                        // A non-null item that is not a Folder becomes a null root but still
                        // returns true, and Update_ then skips the element.
                        this.dataRoot = newDataRoot as global::VallaTix.Models.Folder;
                        return true;
                    }
                    return false;
                }

                private void Update_(global::VallaTix.Models.Folder obj, int phase)
                {
                    if (obj != null)
                    {
                        if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                        {
                            Update_THIS(obj.THIS, phase);
                        }
                    }
                }
                private void Update_THIS(global::VallaTix.Models.Folder obj, int phase)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        // The element is read through obj105.Target and is skipped if that
                        // reference no longer points to a VideoFolderTemplate.
                        if (obj105.Target is global::VallaTix.DataTemplates.VideoFolderTemplate element3) global::VallaTix.Views.SettingsPage.XamlBindingSetters.Set_VallaTix_DataTemplates_VideoFolderTemplate_MyFolder(element3, obj, null);
                    }
                }
            }
        }
    }
}
