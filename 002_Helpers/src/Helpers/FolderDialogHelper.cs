/*
 * Shows the Windows shell folder picker through COM interop and returns the chosen file-system
 * path, or null on cancel. PickFolder calls ShowDialog directly when the calling thread is a
 * single-threaded apartment. Otherwise it runs ShowDialog on a new single-threaded background
 * thread, waits for it, and rethrows any exception from it on the caller's thread. ShowDialog adds
 * folder-only options to the dialog's defaults, shows it modal to the given window, and reads the
 * selected item's file-system name. Check turns failing HRESULTs into exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The Windows folder picker (the shell's IFileOpenDialog in folder mode), modal to a window
    /// and synchronous: it returns once the user has chosen or cancelled.
    /// </summary>
    public static class FolderDialogHelper
    {
        /// <summary>
        /// Option flags OR-ed onto the dialog's own defaults: folders only, file-system items only,
        /// the path must exist, and the process's current directory is left unchanged.
        /// </summary>
        private const uint FosNoChangeDir = 0x00000008;
        private const uint FosPickFolders = 0x00000020;
        private const uint FosForceFileSystem = 0x00000040;
        private const uint FosPathMustExist = 0x00000800;
        private const uint SigdnFileSysPath = 0x80058000;
        /// <summary>
        /// The HRESULT that Show returns when the user cancels; ShowDialog maps it to null instead
        /// of throwing.
        /// </summary>
        private const int ErrorCancelled = unchecked((int)0x800704C7);

        /// <summary>
        /// Shows the folder picker owned by <paramref name="hwnd"/>, with <paramref name="title"/>
        /// as its caption when given. Returns the chosen folder's path, or null on cancel.
        /// </summary>
        public static string PickFolder(IntPtr hwnd, string title)
        {
            // The shell dialogs need a single-threaded apartment; the UI thread is one.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                return ShowDialog(hwnd, title);

            // Both are captured by the lambda, written on the dialog thread and read only after
            // Join returns.
            string result = null;
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try { result = ShowDialog(hwnd, title); }
                catch (Exception ex) { failure = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Join blocks the caller until the dialog closes, so the method stays synchronous on
            // any thread.
            thread.Join();
            if (failure != null) throw failure;
            return result;
        }

        private static string ShowDialog(IntPtr hwnd, string title)
        {
            var dialog = (IFileOpenDialog)new FileOpenDialogComObject();
            IShellItem item = null;
            try
            {
                Check(dialog.GetOptions(out var options));
                // The current options are read first so that the dialog's defaults are kept and
                // these flags are added to them.
                Check(dialog.SetOptions(options | FosPickFolders | FosForceFileSystem | FosPathMustExist | FosNoChangeDir));
                if (!string.IsNullOrEmpty(title))
                    Check(dialog.SetTitle(title));

                int hr = dialog.Show(hwnd);
                // Cancel is tested before Check so that it returns null; any other failing HRESULT
                // throws.
                if (hr == ErrorCancelled) return null;
                Check(hr);

                Check(dialog.GetResult(out item));
                // The shell allocates this string with the COM task allocator, so the finally
                // below frees it even if the conversion fails.
                Check(item.GetDisplayName(SigdnFileSysPath, out var namePtr));
                try
                {
                    var path = Marshal.PtrToStringUni(namePtr);
                    return string.IsNullOrEmpty(path) ? null : path;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(namePtr);
                }
            }
            finally
            {
                // item stays null when the dialog was cancelled or a step before GetResult failed;
                // the dialog itself is released on every path.
                if (item != null) Marshal.ReleaseComObject(item);
                Marshal.ReleaseComObject(dialog);
            }
        }

        private static void Check(int hr)
        {
            // Negative HRESULTs are failures; zero and positive success codes pass through.
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }

        // Shell interfaces: only the methods used, earlier vtable slots as placeholders.

        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialogComObject
        {
        }

        /// <summary>
        /// COM calls these methods by vtable slot, so they must keep this exact order; the
        /// placeholders hold the slots that are not called.
        /// </summary>
        [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            // IModalWindow
            [PreserveSig] int Show(IntPtr parent);

            // IFileDialog
            void SetFileTypes();
            void SetFileTypeIndex();
            void GetFileTypeIndex();
            void Advise();
            void Unadvise();
            [PreserveSig] int SetOptions(uint options);
            [PreserveSig] int GetOptions(out uint options);
            void SetDefaultFolder();
            void SetFolder();
            void GetFolder();
            void GetCurrentSelection();
            void SetFileName();
            void GetFileName();
            [PreserveSig] int SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel();
            void SetFileNameLabel();
            [PreserveSig] int GetResult(out IShellItem item);
        }

        /// <summary>
        /// GetDisplayName must stay the third method, after the two placeholders.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler();
            void GetParent();
            [PreserveSig] int GetDisplayName(uint sigdnName, out IntPtr name);
        }
    }
}
