/*
 * Logs exceptions at the moment they are thrown, before any handler catches them, once Install has
 * hooked the process-wide first-chance event. File-not-found, directory-not-found and two HRESULT
 * codes are skipped as noise.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace VallaTix.Services
{
    public static class FirstChanceLogger
    {
        public static void Install()
        {
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
        }

        private static void OnFirstChance(object? sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            var ex = e.Exception;
            if (ex == null || ex is System.IO.FileNotFoundException || ex is System.IO.DirectoryNotFoundException)
                return;

            var inner = ex;
            // Follows a chain of reflection wrappers down to the first exception that is not one,
            // so the HRESULT check sees the underlying error.
            while (inner is TargetInvocationException tie && tie.InnerException != null)
                inner = tie.InnerException;

            var c = (uint)inner.HResult;
            if (c == 0x800700A1u /* ERROR_BAD_PATHNAME */ || c == 0x80073D54u /* APPMODEL_ERROR_NO_PACKAGE */)
                return;

            // Any failure while logging is swallowed, so the handler itself does not throw.
            try
            {
                var frame = new StackTrace(ex, fNeedFileInfo: true).GetFrame(0);
                var m = frame?.GetMethod();
                var cls = m?.DeclaringType?.FullName ?? "unknown";
                var meth = m?.Name ?? "unknown";
                StartupDiagnostics.Log($"FirstChance {ex.GetType().Name}: 0x{ex.HResult:X8} at {cls}.{meth}");
                StartupDiagnostics.Log("FirstChance stack", ex);
            }
            catch { }
        }
    }
}
