/*
 * Turns an int into Visibility: 0 collapses the button and any other int shows it; null or non-int
 * values also leave it visible.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace VallaTix.Helpers
{
    public class TrainButtonVisibilityConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, string language)
        {
            if (value is int containerType)
            {
                return containerType == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            return Visibility.Visible;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, string language)
        {
            // Only one-way bindings work; a two-way binding would throw here.
            throw new NotSupportedException();
        }
    }
}
