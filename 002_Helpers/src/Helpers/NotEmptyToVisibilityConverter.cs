/*
 * Binding converter that shows an element only when the bound value is a string with at least one
 * non-whitespace character; one-way only.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System;

namespace VallaTix.Helpers
{
    public class NotEmptyToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // Non-string values become null here, so they collapse too.
            var str = value as string;
            return str != null && !string.IsNullOrWhiteSpace(str)
                ? Microsoft.UI.Xaml.Visibility.Visible
                : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }
}
