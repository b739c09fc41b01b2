/*
 * Declares kernel32 entry points for opening a device path and reading the last error, plus
 * DeviceManagement, whose Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RALMEDEX.DASLib.Connection.USBFramework
{
    /// <summary>
    /// Opens a device path through kernel32.
    /// </summary>
    internal static class FileIO
    {
        /// <summary>
        /// Sequential layout keeps the fields in their declared order, so the struct marshals to
        /// the native SECURITY_ATTRIBUTES layout that CreateFile takes by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SECURITY_ATTRIBUTES
        {
            internal int nLength;
            internal IntPtr lpSecurityDescriptor;
            internal int bInheritHandle;
        }

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error read the failure code after the call.
        /// The returned SafeFileHandle closes the native handle when it is disposed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, ref SECURITY_ATTRIBUTES lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);
    }

    internal static class FileIODeclarations
    {
        [DllImport("kernel32.dll")]
        internal static extern int GetLastError();
    }

    internal static class DeviceManagementDeclarations
    {
        [DllImport("kernel32.dll")]
        internal static extern int GetLastError();
    }

    /// <summary>
    /// Held by WINUSBConnection for its lifetime and disposed with it. It holds no resource.
    /// </summary>
    internal sealed class DeviceManagement : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
