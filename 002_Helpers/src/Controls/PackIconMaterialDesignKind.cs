/*
 * Enumerates the icon kinds PackIconMaterialDesign accepts, each with a fixed explicit number.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace VallaTix.Controls
{
    public enum PackIconMaterialDesignKind
    {
        /// <summary>
        /// Zero, so it is both the enum's default and the default of the Kind dependency property;
        /// Map has no arm for it.
        /// </summary>
        None = 0,

        /// <summary>
        /// Numbers run from 1 to 63 without gaps in declaration order; OndemandVideo (9) has no arm
        /// in Map and gets its fallback glyph.
        /// </summary>
        ArrowBack = 1, Settings = 2, Apps = 3, KeyboardArrowLeft = 4, KeyboardArrowRight = 5,
        Folder = 6, Clear = 7, Menu = 8, OndemandVideo = 9, VolumeUp = 10, VolumeDown = 11,
        VolumeMute = 12, Loop = 13, BorderBottom = 14, OpenInBrowser = 15, SpeakerGroup = 16,
        PlaylistAdd = 17, Add = 18, PlayCircleFilled = 19, Close = 20, PlayArrow = 21,
        Pause = 22, ClosedCaption = 23, Audiotrack = 24, Stop = 25, SkipPrevious = 26,
        SkipNext = 27, FastRewind = 28, FastForward = 29, AvTimer = 30, Repeat = 31, RepeatOne = 32,
        AspectRatio = 33, Cast = 34, PictureInPicture = 35, PictureInPictureAlt = 36,
        Fullscreen = 37, History = 38, ClearAll = 39, VideoLibrary = 40, LibraryAdd = 41,
        PlaylistPlay = 42, DeleteForever = 43, ColorLens = 44, Keyboard = 45, Home = 46,
        SpaceBar = 47, Forward5 = 48, Replay5 = 49, Forward30 = 50, Replay30 = 51, RotateRight = 52,
        RotateLeft = 53, ArrowUpward = 54, ArrowDownward = 55, ViewList = 56, ViewComfy = 57,
        Edit = 58, Heart = 59, HeartFill = 60, FavoriteStarFill = 61, Image = 62, Shuffle = 63
    }
}
