/*
 * A font icon whose glyph follows the Kind property. The constructor sets the glyph for the
 * default kind, and each later change to Kind goes through the property-changed callback, which
 * maps the new kind to a glyph.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace VallaTix.Controls;

public class PathIconMaterialDesign : FontIcon
{
    public static readonly DependencyProperty KindProperty = 
        DependencyProperty.Register(nameof(Kind), typeof(PackIconMaterialDesignKind), 
            typeof(PathIconMaterialDesign), new PropertyMetadata(PackIconMaterialDesignKind.None, OnKindChanged));

    public PackIconMaterialDesignKind Kind
    {
        get { return (PackIconMaterialDesignKind)GetValue(KindProperty); }
        set { SetValue(KindProperty, value); }
    }

    public PathIconMaterialDesign()
    {
        FontFamily = new FontFamily("Segoe MDL2 Assets");
        // Kind still holds its default of None here, so this sets the glyph for None.
        Glyph = PackIconMaterialDesign.Map(Kind);
    }

    private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FontIcon icon)
        {
            icon.Glyph = PackIconMaterialDesign.Map((PackIconMaterialDesignKind)e.NewValue);
        }
    }
}
