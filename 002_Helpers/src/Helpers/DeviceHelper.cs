using System;
using VallaTix.Enums;
using Windows.System.Profile;

namespace VallaTix.Helpers
{
    /// <summary>The kind of device the program runs on, read once from Windows' device family.</summary>
    public static class DeviceHelper
    {
        private static Device? _device;

        public static Device GetDevice() => _device ??= FromDeviceFamily(ReadDeviceFamily());

        private static string ReadDeviceFamily()
        {
            try
            {
                return AnalyticsInfo.VersionInfo.DeviceFamily;
            }
            catch
            {
                // A desktop process that cannot read the family is still on a computer.
                return "Windows.Desktop";
            }
        }

        /// <summary>Maps a device family name ("Windows.Desktop", "Windows.Xbox", ...) to a <see cref="Device"/>.</summary>
        internal static Device FromDeviceFamily(string deviceFamily)
        {
            switch (deviceFamily?.Trim().ToLowerInvariant())
            {
                case "windows.desktop":
                    return Device.Computer;
                case "windows.xbox":
                    return Device.Xbox;
                case "windows.holographic":
                    return Device.HoloLens;
                case "windows.team":
                    return Device.SurfaceHub;
                case "windows.iot":
                case "windows.iotuap":
                    return Device.IoT;
                case "windows.mobile":
                    return Device.Phone;
                default:
                    return Device.Unknown;
            }
        }
    }
}
