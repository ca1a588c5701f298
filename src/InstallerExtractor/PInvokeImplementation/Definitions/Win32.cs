/*
 * Flag values for MoveFileEx; only the delay-until-reboot bit is defined.
 */
using System;

namespace InstallerExtractor.PInvokeImplementation.Definitions
{
    internal static class Win32
    {
        [Flags]
        internal enum MoveFileFlags
        {
            DelayUntilReboot = 4 // MOVEFILE_DELAY_UNTIL_REBOOT
        }
    }
}
