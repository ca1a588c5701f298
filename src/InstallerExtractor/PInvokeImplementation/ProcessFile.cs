/*
 * Schedules a file or folder for deletion at the next reboot by calling MoveFileEx with no
 * destination; blank paths are ignored, and return code 18 is treated as ignorable and is not
 * logged.
 */
using InstallerExtractor.PInvokeImplementation.Definitions;

namespace InstallerExtractor.PInvokeImplementation
{
    internal static class ProcessFile
    {
        public static void RemoveDelayed(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            long returnCode;
            InteropExtensions.InvokeMethod(() => NativeMethods.MoveFileEx(path, null, Win32.MoveFileFlags.DelayUntilReboot), out returnCode, false, nameof(NativeMethods.MoveFileEx), 18L);
            returnCode.LogError(ignoreErrors: new[] {18L});
        }
    }
}
