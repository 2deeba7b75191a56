using System;
using System.Threading.Tasks;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;

namespace VallaTix.Models;

public partial class Video
{
    /// <summary>
    /// Sets the stereo packing of this file (2D, SBS_LR, SBS_RL, TB_OU) chosen by the user:
    /// shown at once through <see cref="StereoMode"/>, stored in the database, and, when it
    /// changed, the thumbnail (cropped to one eye for 3D) is redrawn here and in the gallery.
    /// </summary>
    public async Task SetStereoModeAsync(string mode)
    {
        var path = Path;
        if (string.IsNullOrEmpty(path)) return;

        var normalized = StereoModes.Normalize(mode);
        var previous = StereoModes.Normalize(DbHelper.GetMediaStereoModeCached(path) ?? StereoMode);

        await DispatcherHelper.ExecuteOnUIThreadAsync(() => StereoMode = normalized);
        await DbHelper.SetMediaStereoModeAsync(path, normalized);

        if (string.Equals(previous, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        try { MediaGalleryServer.Instance?.InvalidateThumb(path); }
        catch { }
        // The version goes up, so every view showing this file redraws it, and this item reloads its thumbnail.
        CoverArtResolver.NotifyCoverChanged(path);
        await DispatcherHelper.ExecuteOnUIThreadAsync(EnsureThumbnailAsync);
    }
}
