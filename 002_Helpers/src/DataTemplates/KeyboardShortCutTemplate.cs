using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VallaTix.Models;

namespace VallaTix.DataTemplates
{
    /// <summary>
    /// A tile of the Settings Shortcuts list for one <see cref="KeyboardShortCut"/>: its description, keys and
    /// context, in the colours of the media cards. Its XAML is not in the sources, so the tile is built in code.
    /// </summary>
    // Reached only from code (Frame.Navigate, XamlReader templates): the attribute gives it XAML type info.
    [Microsoft.UI.Xaml.Data.Bindable]
    public sealed partial class KeyboardShortCutTemplate : UserControl
    {
        public static readonly DependencyProperty MyShortCutProperty =
            DependencyProperty.Register(nameof(MyShortCut), typeof(KeyboardShortCut), typeof(KeyboardShortCutTemplate),
                new PropertyMetadata(null, (d, e) => ((KeyboardShortCutTemplate)d).ApplyShortCut()));

        private TextBlock DescriptionText;
        private TextBlock KeysText;
        private TextBlock ContextText;

        public KeyboardShortCut MyShortCut
        {
            get => (KeyboardShortCut)GetValue(MyShortCutProperty);
            set => SetValue(MyShortCutProperty, value);
        }

        public KeyboardShortCutTemplate() => InitializeComponent();

        private void InitializeComponent()
        {
            DescriptionText = new TextBlock { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            KeysText = new TextBlock { FontSize = 12, FontFamily = new FontFamily("Consolas") };
            ContextText = new TextBlock { FontSize = 12, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

            // Description on top, keys and context below: fits the grid's list rows as well as its tiles.
            var keysRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            keysRow.Children.Add(new Border
            {
                Background = VideoTemplate.BadgeBackground,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Child = KeysText
            });
            keysRow.Children.Add(ContextText);

            var panel = new StackPanel { Spacing = 4, Padding = new Thickness(8) };
            panel.Children.Add(DescriptionText);
            panel.Children.Add(keysRow);

            Content = new Border
            {
                Margin = new Thickness(4),
                Background = VideoTemplate.CardBackground,
                CornerRadius = new CornerRadius(8),
                Child = panel
            };
        }

        private void ApplyShortCut()
        {
            DescriptionText.Text = MyShortCut?.Description ?? string.Empty;
            KeysText.Text = MyShortCut?.ShortCut ?? string.Empty;
            ContextText.Text = MyShortCut?.Context ?? string.Empty;
        }
    }
}
