/*
 * Builds the playlist appearance controls: a fixed set of hex colours and symbol glyphs, helpers
 * that turn "#RRGGBB" text into brushes or colours, and two pickers built in code.
 * BuildAppearancePicker creates one AppearancePickerState, and every icon button, palette button
 * and the custom ColorPicker writes into it. After each change the handler repaints the selection
 * borders and reports the current (colour, glyph) pair through the caller's callback. BuildPicker
 * is a lighter variant with no selection state that only reports the clicked palette hex. Colours
 * travel as "#RRGGBB" strings and become brushes only when drawn, falling back to a neutral gray
 * when parsing fails.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VallaTix.Views;
using System;
using System.Collections.Generic;

namespace VallaTix.Helpers
{
    public static class PlaylistColors
    {
        /// <summary>
        /// DefaultHex is also the last entry of PaletteRow1, so a picker opened without an initial
        /// colour highlights that palette button rather than the custom button.
        /// </summary>
        public const string DefaultHex = "#767676";
        /// <summary>
        /// Equal to the second glyph in AvailableIcons, so a picker opened without an initial icon
        /// highlights that button.
        /// </summary>
        public const string DefaultIcon = "\uE8FD";

        /// <summary>
        /// PaletteRow1 and PaletteRow2 drive both pickers row by row; the second row holds seven
        /// entries, and the appearance picker appends its custom button there as an eighth.
        /// </summary>
        public static readonly string[] PaletteRow1 = new[]
        {
            "#E81123", "#CA5010", "#C19C00", "#10893E",
            "#0078D4", "#8764B8", "#C239B3", DefaultHex,
        };
        public static readonly string[] PaletteRow2 = new[]
        {
            "#8B0000", "#9A3806", "#826600", "#0B5A28",
            "#004B87", "#583884", "#861F7A",
        };
        public static readonly string[] Palette = new[]
        {
            "#E81123", "#CA5010", "#C19C00", "#10893E",
            "#0078D4", "#8764B8", "#C239B3", DefaultHex,
            "#8B0000", "#9A3806", "#826600", "#0B5A28",
            "#004B87", "#583884", "#861F7A",
        };

        /// <summary>
        /// Each glyph is paired with a resource key that is passed to GetLocalized for the button
        /// tooltip; BuildAppearancePicker puts the first eight in the top row and the rest below.
        /// </summary>
        public static readonly (string Glyph, string TooltipKey)[] AvailableIcons = new[]
        {
            ("\uE8B7", "PlaylistIconFolder"),
            ("\uE8FD", "PlaylistIconGeneric"),
            ("\uE714", "PlaylistIconVideo"),
            ("\uEB9F", "PlaylistIconImage"),
            ("\uE8D6", "PlaylistIconAudio"),
            ("\uEB52", "PlaylistIconHeart"),
            ("\uE735", "PlaylistIconStar"),
            ("\uE7C1", "PlaylistIconBookmark"),
            ("\uE8EC", "PlaylistIconTag"),
            ("\uE718", "PlaylistIconPin"),
            ("\uE7FC", "PlaylistIconGame"),
            ("\uE774", "PlaylistIconGlobe"),
            ("\uEA80", "PlaylistIconIdea"),
            ("\uE81C", "PlaylistIconClock"),
            ("\uE7F6", "PlaylistIconTrophy"),
            ("\uE72E", "PlaylistIconLock"),
        };

        public static SolidColorBrush Brush(string hex)
        {
            // The fallback channels 118,118,118 are each 0x76, the same colour as DefaultHex, so
            // null, blank or malformed input such as "#FFF" draws the default gray.
            return TryParseHex(hex, out var b) ? b : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 118, 118, 118));
        }

        public static bool TryParseHex(string hex, out SolidColorBrush brush)
        {
            brush = null;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            // TrimStart removes every leading '#', so "##0078D4" also parses; the length check
            // then rejects three-digit shorthand and eight-digit values that carry alpha.
            hex = hex.Trim().TrimStart('#');
            if (hex.Length != 6) return false;
            if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v))
                return false;
            // Each shift plus byte cast keeps the low 8 bits of one channel: "#0078D4" gives v =
            // 0x0078D4, R = 0, G = 0x78 = 120, B = 0xD4 = 212, and alpha is always forced to 255.
            brush = new SolidColorBrush(Windows.UI.Color.FromArgb(
                255, (byte)(v >> 16), (byte)(v >> 8), (byte)v));
            return true;
        }

        public static bool TryParseColor(string hex, out Windows.UI.Color color)
        {
            // Same parsing rules as TryParseHex but yields a Color; on any failure the out value
            // is transparent and the method returns false.
            color = Microsoft.UI.Colors.Transparent;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            hex = hex.Trim().TrimStart('#');
            if (hex.Length != 6) return false;
            if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v))
                return false;
            color = Windows.UI.Color.FromArgb(
                255, (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        /// <summary>
        /// The returned panel holds the whole picker; the callback receives (hex colour, glyph)
        /// after each icon click, palette click or ColorPicker change, and the selection itself
        /// lives only in the closures below.
        /// </summary>
        public static StackPanel BuildAppearancePicker(Action<string, string> onSelectionChanged, string initialColor = null, string initialIcon = null)
        {
            // One state object per call is captured by all handlers, so two pickers built
            // separately never share a selection.
            var state = new AppearancePickerState()
            {
                onSelectionChanged = onSelectionChanged,
                selectedColor = initialColor ?? DefaultHex,
                selectedIcon = initialIcon ?? DefaultIcon
            };

            var root = new StackPanel { Spacing = 14 };

            var iconLabel = new TextBlock
            {
                Text = "PlaylistChooseIcon".GetLocalized(),
                FontSize = 13,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 176, 172, 204)),
            };
            root.Children.Add(iconLabel);

            state.iconButtons = new List<Button>();
            var iconGrid = new StackPanel { Spacing = 6 };
            var iconRow1 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var iconRow2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            for (int i = 0; i < AvailableIcons.Length; i++)
            {
                var (glyph, tooltipKey) = AvailableIcons[i];
                var iconBtn = new Button
                {
                    Width = 34,
                    Height = 34,
                    Padding = new Microsoft.UI.Xaml.Thickness(0),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                    Tag = glyph
                };
                ToolTipService.SetToolTip(iconBtn, tooltipKey.GetLocalized());
                // The click handler captures this per-iteration copy so each button reports its
                // own glyph.
                var g = glyph;
                var iconEl = new FontIcon
                {
                    Glyph = glyph,
                    FontSize = 15,
                    FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SymbolThemeFontFamily"],
                    Foreground = Brush(state.selectedColor),
                };
                iconBtn.Content = iconEl;
                // Stores the glyph first, then repaints, then notifies, so the callback always
                // sees the new icon together with the unchanged current colour.
                iconBtn.Click += (s, e) =>
                {
                    state.selectedIcon = g;
                    state.RefreshIconBorders();
                    state.onSelectionChanged?.Invoke(state.selectedColor, state.selectedIcon);
                };
                state.iconButtons.Add(iconBtn);
                // With the sixteen glyphs defined above this yields two rows of eight.
                if (i < 8)
                    iconRow1.Children.Add(iconBtn);
                else
                    iconRow2.Children.Add(iconBtn);
            }

            iconGrid.Children.Add(iconRow1);
            // The second row is attached only when more than eight icons exist, avoiding an empty
            // row that would still take up spacing.
            if (iconRow2.Children.Count > 0)
                iconGrid.Children.Add(iconRow2);
            root.Children.Add(iconGrid);

            var colorLabel = new TextBlock
            {
                Text = "PlaylistChooseColor".GetLocalized(),
                FontSize = 13,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 176, 172, 204)),
            };
            root.Children.Add(colorLabel);

            var grid = new StackPanel { Spacing = 6 };

            var row1 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
            };

            var row2 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
            };

            state.colorButtons = new List<Button>();

            // Custom button with ColorPicker
            state.customBtn = new Button
            {
                Width = 34,
                Height = 34,
                Padding = new Microsoft.UI.Xaml.Thickness(0),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                Tag = "custom",
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255)),
            };
            // The custom button's Tag is never compared because it is not added to colorButtons;
            // RefreshBorders styles it separately.
            ToolTipService.SetToolTip(state.customBtn, "PlaylistColorCustom".GetLocalized());
            var customGlyph = new FontIcon
            {
                Glyph = "\uE710",
                FontSize = 13,
                FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SymbolThemeFontFamily"],
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            };
            state.customBtn.Content = customGlyph;

            // The picker starts at the selected colour when that parses, otherwise at a fixed
            // violet fallback, while the rest of the UI shows the gray fallback for the same
            // unparseable value.
            state.colorPicker = new ColorPicker
            {
                Color = TryParseColor(state.selectedColor, out var cInit)
                    ? cInit
                    : Windows.UI.Color.FromArgb(255, 118, 91, 232),
                IsAlphaSliderVisible = false,
                IsAlphaTextInputVisible = false,
                IsHexInputVisible = true,
                IsColorSpectrumVisible = true,
                IsColorSliderVisible = true,
            };

            var flyout = new Flyout { Content = state.colorPicker };
            // The flyout opens on click, so the custom button needs no Click handler of its own.
            state.customBtn.Flyout = flyout;
            state.colorPicker.ColorChanged += (sender, args) =>
            {
                // Two uppercase hex digits per channel with alpha dropped, e.g. R=255, G=0, B=128
                // becomes "#FF0080"; RefreshBorders compares case-insensitively, so this still
                // matches palette entries.
                var hex = $"#{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}";
                state.selectedColor = hex;
                state.RefreshBorders();
                onSelectionChanged?.Invoke(state.selectedColor, state.selectedIcon);
            };

            foreach (var color in PaletteRow1)
            {
                var hex = color;
                var btn = new Button
                {
                    Width = 34,
                    Height = 34,
                    Padding = new Microsoft.UI.Xaml.Thickness(0),
                    Background = Brush(hex),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                    Tag = hex,
                };
                btn.Click += (s, e) =>
                {
                    state.selectedColor = hex;
                    // Keeps the ColorPicker in step with the palette choice, so the flyout opens
                    // at the currently selected colour.
                    if (TryParseColor(state.selectedColor, out var c))
                        state.colorPicker.Color = c;
                    state.RefreshBorders();
                    onSelectionChanged?.Invoke(state.selectedColor, state.selectedIcon);
                };
                state.colorButtons.Add(btn);
                row1.Children.Add(btn);
            }

            foreach (var color in PaletteRow2)
            {
                var hex = color;
                var btn = new Button
                {
                    Width = 34,
                    Height = 34,
                    Padding = new Microsoft.UI.Xaml.Thickness(0),
                    Background = Brush(hex),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                    Tag = hex,
                };
                btn.Click += (s, e) =>
                {
                    state.selectedColor = hex;
                    if (TryParseColor(state.selectedColor, out var c))
                        state.colorPicker.Color = c;
                    state.RefreshBorders();
                    onSelectionChanged?.Invoke(state.selectedColor, state.selectedIcon);
                };
                state.colorButtons.Add(btn);
                row2.Children.Add(btn);
            }

            // Appended after the seven row-2 colours so both colour rows show eight buttons.
            row2.Children.Add(state.customBtn);

            grid.Children.Add(row1);
            grid.Children.Add(row2);

            root.Children.Add(grid);

            // Paints the initial selection after all buttons exist; a colour outside the palette
            // lights up the custom button at once.
            state.RefreshBorders();
            state.RefreshIconBorders();
            return root;
        }

        /// <summary>
        /// Builds a stateless grid of smaller borderless palette buttons; each click only passes
        /// that button's hex string to onPicked, with no highlight kept.
        /// </summary>
        public static StackPanel BuildPicker(Action<string> onPicked)
        {
            var root = new StackPanel { Spacing = 6 };
            var row1 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var row2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            foreach (var color in PaletteRow1)
            {
                var c = color;
                var btn = new Button
                {
                    Width = 28,
                    Height = 28,
                    Padding = new Microsoft.UI.Xaml.Thickness(0),
                    Background = Brush(c),
                    BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                };
                // c is captured per iteration, so each button reports its own palette entry.
                btn.Click += (s, e) => onPicked?.Invoke(c);
                row1.Children.Add(btn);
            }
            foreach (var color in PaletteRow2)
            {
                var c = color;
                var btn = new Button
                {
                    Width = 28,
                    Height = 28,
                    Padding = new Microsoft.UI.Xaml.Thickness(0),
                    Background = Brush(c),
                    BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                };
                btn.Click += (s, e) => onPicked?.Invoke(c);
                row2.Children.Add(btn);
            }
            root.Children.Add(row1);
            root.Children.Add(row2);
            return root;
        }

        /// <summary>
        /// Shared mutable state for one appearance picker; the builder must fill every field before
        /// either refresh method runs, since both iterate the button lists and touch customBtn.
        /// </summary>
        private sealed class AppearancePickerState
        {
            public List<Button> iconButtons;
            public string selectedIcon;
            public string selectedColor;
            public Action<string, string> onSelectionChanged;
            public List<Button> colorButtons;
            public Button customBtn;
            public ColorPicker colorPicker;

            public void RefreshIconBorders()
            {
                foreach (var btn in iconButtons)
                {
                    // Icon buttons carry their glyph in Tag; if selectedIcon matches no glyph,
                    // every button is drawn unselected.
                    bool selected = string.Equals((string)btn.Tag, selectedIcon, StringComparison.OrdinalIgnoreCase);
                    btn.BorderBrush = selected
                        ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 118, 91, 232))
                        : new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255));
                    btn.BorderThickness = new Microsoft.UI.Xaml.Thickness(selected ? 2 : 1);
                    btn.Background = new SolidColorBrush(selected
                        ? Windows.UI.Color.FromArgb(50, 118, 91, 232)
                        : Windows.UI.Color.FromArgb(20, 255, 255, 255));
                    // Recolours each glyph with the selected colour as a live preview; an
                    // unparseable colour shows the gray fallback.
                    if (btn.Content is FontIcon icon)
                        icon.Foreground = Brush(selectedColor);
                }
            }

            public void RefreshBorders()
            {
                // Tracks whether any palette button equals selectedColor, which decides how the
                // custom button is drawn below.
                bool matched = false;
                foreach (var btn in colorButtons)
                {
                    bool selected = string.Equals((string)btn.Tag, selectedColor, StringComparison.OrdinalIgnoreCase);
                    if (selected)
                        matched = true;
                    btn.BorderBrush = selected
                        ? new SolidColorBrush(Microsoft.UI.Colors.White)
                        : new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
                    btn.BorderThickness = new Microsoft.UI.Xaml.Thickness(selected ? 2 : 0);
                }

                // No palette match means the colour came from the ColorPicker or an initialColor
                // outside the palette, e.g. "#123456": the custom button then takes that colour as
                // background with a white 2px border.
                if (!matched)
                {
                    customBtn.BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.White);
                    customBtn.BorderThickness = new Microsoft.UI.Xaml.Thickness(2);
                    customBtn.Background = Brush(selectedColor);
                }
                else
                {
                    customBtn.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
                    customBtn.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
                    customBtn.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255));
                }

                // Chained here because a colour change must also recolour the icon glyphs, so
                // colour handlers need only call RefreshBorders.
                RefreshIconBorders();
            }
        }
    }
}
