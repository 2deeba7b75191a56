/*
 * Passes a single Video to event handlers as an EventArgs payload.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Text;
using VallaTix.Models;

namespace VallaTix.DataTemplates;

public class VideoGroupClickedEventArgs : EventArgs
{
    /// <summary>
    /// Callers must assign Video after construction; the default! initializer suppresses nullable
    /// warnings.
    /// </summary>
    public Video Video { get; set; } = default!;
}
