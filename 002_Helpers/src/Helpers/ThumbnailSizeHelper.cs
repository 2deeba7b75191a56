/*
 * Maps a user-chosen size level to thumbnail width and height. The level is read lazily from
 * AppSettings on first access and then kept in memory, so later reads skip the settings store.
 * SetLevel updates that cached value, writes the level back as its integer string and raises
 * SizeLevelChanged so listeners can re-query DesiredWidth and ItemHeight. The file also carries a
 * small helper that sets ExtendsContentIntoTitleBar on the main window's title bar when that bar
 * exists.
 */
using System;

namespace VallaTix.Helpers;

/// <summary>
/// User-selectable thumbnail size levels (persisted in AppSettings).
/// </summary>
public static class ThumbnailSizeHelper
{
    private const string SettingKey = "ThumbnailSizeLevel";

    /// <summary>
    /// Indexed by the level's integer value, so only 0 to 3 are valid; for example, index 2 yields
    /// 270 by 217.
    /// </summary>
    public static readonly (double Width, double Height)[] Sizes =
    {
        (180, 145),
        (224, 180),
        (270, 217),
        (320, 257),
    };

    private static ThumbnailSizeLevel? _currentLevel;
    public static event Action? SizeLevelChanged;

    public static ThumbnailSizeLevel CurrentLevel
    {
        get
        {
            if (_currentLevel == null)
            {
                // A missing, non-string, unparsable or out-of-range stored value, such as "7",
                // falls back to Normal.
                if (AppSettings.Values.TryGetValue(SettingKey, out var raw) &&
                    raw is string s &&
                    int.TryParse(s, out var v) &&
                    v >= 0 && v < Sizes.Length)
                {
                    _currentLevel = (ThumbnailSizeLevel)v;
                }
                else
                {
                    _currentLevel = ThumbnailSizeLevel.Normal;
                }
            }
            return _currentLevel.Value;
        }
    }

    public static double DesiredWidth => Sizes[(int)CurrentLevel].Width;
    public static double ItemHeight => Sizes[(int)CurrentLevel].Height;

    public static void SetLevel(ThumbnailSizeLevel level)
    {
        // This skips only when a level is already cached; before the first read, any call persists
        // the level and notifies.
        if (_currentLevel.HasValue && _currentLevel.Value == level)
            return;

        _currentLevel = level;
        AppSettings.Values[SettingKey] = ((int)level).ToString();
        SizeLevelChanged?.Invoke();
    }
}

/// <summary>
/// Sets ExtendsContentIntoTitleBar on the main window's title bar when the window is available.
/// </summary>
public static class ApplicationViewExtensions
{
    public static void SetExtendViewIntoTitleBar(Microsoft.UI.Xaml.Controls.Page page, bool value)
    {
        var titleBar = WindowHelper.MainWindow?.AppWindow?.TitleBar;
        if (titleBar != null) titleBar.ExtendsContentIntoTitleBar = value;
    }
}
