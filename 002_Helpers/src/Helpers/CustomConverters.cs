/*
 * Converts bound values into brushes, visibility flags and a text label for XAML bindings. Three
 * converters map a bool to the foreground, background and border brushes of a badge. Each returns
 * one of two static brushes, so every binding reuses the same instances. Other converters turn a
 * bool into Visibility or NavigationViewBackButtonVisible, and turn a double weight into a
 * visibility flag or a short label. Only BoolToVisibilityConverter converts back; the rest throw
 * NotSupportedException, so they suit one-way bindings only.
 */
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
        // The pattern match treats null, non-bool values and false the same way, so an unset
        // binding gets the free brush.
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
    /// <summary>
    /// An alpha of 200 out of 255 leaves the background partly see-through, so whatever sits behind
    /// the badge still shows.
    /// </summary>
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

// --- Visibility helpers used by the XAML views ---
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Any value other than Visible, including Collapsed or a non-Visibility object, converts back
    /// to false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => value is Visibility v && v == Visibility.Visible;
}

// NavigationView.IsBackButtonVisible takes NavigationViewBackButtonVisible, not Visibility.
public class BoolToBackVisibileConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is bool b && b
            ? Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible
            : Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

// --- Shuffle priority badge: shown only for a weight above normal (1.0x), e.g. "1.5x" ---
public class ShuffleWeightToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The threshold sits slightly above 1.0 so tiny floating-point noise does not show the badge:
    /// 1.0005 stays collapsed, 1.5 is visible, and non-double input is collapsed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is double w && w > 1.001 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}

public class ShuffleWeightToTextConverter : IValueConverter
{
    /// <summary>
    /// The "0.0#" format keeps one or two decimals in invariant culture, so 1.5 gives "1.5x", 2
    /// gives "2.0x", and 1.256 rounds to "1.26x". Non-double input gives an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is double w ? w.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + "x" : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
