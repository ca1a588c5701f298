/*
 * Declares kernel32 MoveFileEx with Unicode strings; SetLastError keeps the Win32 error readable
 * after a false return.
 */
using System.Runtime.InteropServices;

namespace InstallerExtractor.PInvokeImplementation.Definitions
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool MoveFileEx(string existingFileName, string newFileName, Win32.MoveFileFlags flags);
    }
}
