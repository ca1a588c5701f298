using System;
using System.Runtime.InteropServices;

namespace InstallerExtractor.PInvokeImplementation.Definitions
{
    internal static class InteropExtensions
    {
        /// <summary>
        /// returnCode is 0 when the call succeeds, else the last Win32 error. An exception from the
        /// call, such as a missing library, gives its HRESULT instead of escaping.
        /// </summary>
        public static void InvokeMethod(Func<bool> call, out long returnCode, bool logErrors, string methodName,
                                        params long[] ignoreErrors)
        {
            try
            {
                returnCode = call() ? 0 : Marshal.GetLastWin32Error();
            }
            catch (Exception e)
            {
                returnCode = Marshal.GetHRForException(e);
            }

            if (logErrors)
            {
                returnCode.LogError(methodName, ignoreErrors: ignoreErrors);
            }
        }
    }
}
