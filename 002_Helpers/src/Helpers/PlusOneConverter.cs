/*
 * Shows a zero-based int as one-based text, so 0 becomes "1". The value must be a boxed int, and
 * ConvertBack always throws.
 */
using Microsoft.UI.Xaml.Data;
using System;

namespace VallaTix.Helpers
{
    public class PlusOneConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            return ((int)value + 1).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }
}
