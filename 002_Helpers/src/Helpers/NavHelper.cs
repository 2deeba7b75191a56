/*
 * Defines an attached property that stores a page Type on a NavigationViewItem, read and written
 * through GetNavigateTo and SetNavigateTo; items where it is unset return null.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace VallaTix.Helpers
{
    public class NavHelper
    {
        public static readonly DependencyProperty NavigateToProperty = DependencyProperty.RegisterAttached(
            "NavigateTo", typeof(Type), typeof(NavHelper), new PropertyMetadata(null)
        );

        public static Type GetNavigateTo(NavigationViewItem item) => (Type)item.GetValue(NavigateToProperty);
        public static void SetNavigateTo(NavigationViewItem item, Type value) => item.SetValue(NavigateToProperty, value);
    }
}
