/*
 * A content control with a string Mode property that defaults to "Sticky"; it takes its look from
 * the default style keyed on this type.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace VallaTix.Controls
{
    public class ScrollHeader : ContentControl
    {
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
            nameof(Mode), typeof(string), typeof(ScrollHeader), new PropertyMetadata("Sticky"));

        public ScrollHeader()
        {
            DefaultStyleKey = typeof(ScrollHeader);
        }

        public string Mode
        {
            get => (string)GetValue(ModeProperty);
            set => SetValue(ModeProperty, value);
        }
    }
}
