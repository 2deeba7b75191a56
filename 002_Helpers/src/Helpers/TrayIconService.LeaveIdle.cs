using VallaTix.Services;

namespace VallaTix.Helpers
{
    public static partial class TrayIconService
    {
        /// <summary>Back from the tray the idle trim ends, as App.OnLaunched does on a new launch.</summary>
        static partial void OnLeftTray() => IdleMemoryService.ExitIdle();
    }
}
