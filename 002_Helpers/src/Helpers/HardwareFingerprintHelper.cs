using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Identifies this computer for the licence: a hash of the Windows installation's machine id,
    /// the computer name and the processor, the same on every start.
    /// </summary>
    public static class HardwareFingerprintHelper
    {
        private static string _fingerprint;

        public static string GetFingerprint()
        {
            if (_fingerprint != null) return _fingerprint;
            string machineGuid = null;
            try
            {
                using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machineGuid = key?.GetValue("MachineGuid") as string;
            }
            catch { }
            var source = string.Join("|", machineGuid ?? string.Empty, Environment.MachineName,
                Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? string.Empty, Environment.ProcessorCount);
            return _fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        }

        /// <summary>The fingerprint as shown in Settings: its first and last four characters.</summary>
        public static string GetMaskedFingerprint()
        {
            var fp = GetFingerprint();
            return fp.Substring(0, 4) + "…" + fp.Substring(fp.Length - 4);
        }

        public static string GetDeviceName() => Environment.MachineName;

        public static string GetOsVersion() => RuntimeInformation.OSDescription;
    }
}
