/*
 * A content control that stays hidden until it is shown. Show can put a message in Content before
 * making the control visible, and Dismiss collapses it again. Its look comes from the default
 * style keyed on this type.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace VallaTix.Controls;

public class InAppNotification : ContentControl
{
    public static readonly DependencyProperty AnimationDurationProperty = 
        DependencyProperty.Register(nameof(AnimationDuration), typeof(double), 
            typeof(InAppNotification), new PropertyMetadata(100.0));

    public static readonly DependencyProperty ShowDismissButtonProperty = 
        DependencyProperty.Register(nameof(ShowDismissButton), typeof(bool), 
            typeof(InAppNotification), new PropertyMetadata(true));

    public double AnimationDuration
    {
        get => (double)GetValue(AnimationDurationProperty);
        set => SetValue(AnimationDurationProperty, value);
    }

    public bool ShowDismissButton
    {
        get => (bool)GetValue(ShowDismissButtonProperty);
        set => SetValue(ShowDismissButtonProperty, value);
    }

    public InAppNotification()
    {
        DefaultStyleKey = typeof(InAppNotification);
        // Starts collapsed, so nothing appears until Show is called.
        Visibility = Visibility.Collapsed;
    }

    public void Show(string message)
    {
        // Replaces any earlier content, including non-string content set elsewhere.
        Content = message;
        Show();
    }

    public void Show()
    {
        Visibility = Visibility.Visible;
    }

    public void Dismiss()
    {
        Visibility = Visibility.Collapsed;
    }
}
