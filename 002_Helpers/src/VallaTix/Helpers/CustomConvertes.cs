using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System;

namespace VallaTix.Helpers;

// --- Pro badge colour helpers (purchased = green accent, otherwise muted) ---
public class BoolToProBadgeForegroundConverter : IValueConverter
{
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ProBrush =
        new(Windows.UI.Color.FromArgb(255, 74, 222, 128)); // green-400
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush FreeBrush =
        new(Windows.UI.Color.FromArgb(255, 169, 177, 203)); // muted slate

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        bool isPro = value is bool b && b;
        return isPro ? ProBrush : FreeBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public class BoolToProBadgeBackgroundConverter : IValueConverter
{
    // Translucent tints
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ProBrush =
        new(Windows.UI.Color.FromArgb(200, 22, 60, 38));
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush FreeBrush =
        new(Windows.UI.Color.FromArgb(200, 37, 45, 68));

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        bool isPro = value is bool b && b;
        return isPro ? ProBrush : FreeBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public class BoolToProBadgeBorderConverter : IValueConverter
{
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ProBrush =
        new(Windows.UI.Color.FromArgb(255, 34, 197, 94)); // green
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush FreeBrush =
        new(Windows.UI.Color.FromArgb(255, 86, 106, 138));  // slate-500

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        bool isPro = value is bool b && b;
        return isPro ? ProBrush : FreeBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
