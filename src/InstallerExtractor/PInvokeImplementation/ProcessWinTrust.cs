/*
 * Copies the path into an unmanaged WinTrustFileInfo, points a WinTrustData at it and calls
 * WinVerifyTrust with the generic verify action. Only a return of zero counts as trusted.
 */
using System;
using System.Runtime.InteropServices;
using InstallerExtractor.PInvokeImplementation.Definitions.WinTrust;

namespace InstallerExtractor.PInvokeImplementation
{
    internal static class ProcessWinTrust
    {
        /// <summary>
        /// Verifies the file's embedded Authenticode signature. Any failure, a missing wintrust
        /// library included, is logged with its code and gives RunConfirmed false.
        /// </summary>
        public static VerifyTrustResult VerifyEmbeddedSignature(string fileName, bool checkRevocation)
        {
            long returnCode;
            var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            // This copies the Unicode path into native memory, so DestroyStructure must free that
            // copy before FreeHGlobal releases the block.
            Marshal.StructureToPtr(new WinTrustFileInfo { FilePath = fileName }, fileInfo, false);
            try
            {
                var data = new WinTrustData
                           {
                               FileInfo = fileInfo,
                               RevocationChecks = checkRevocation ? 1u : 0u
                           };
                returnCode = WinTrustNativeMethods.WinVerifyTrust(IntPtr.Zero, WinTrustNativeMethods.GenericVerifyV2, data);
            }
            catch (Exception e)
            {
                // An exception, such as a failure to load wintrust, becomes its HRESULT, which is
                // nonzero and so makes the file untrusted.
                returnCode = Marshal.GetHRForException(e);
            }
            finally
            {
                Marshal.DestroyStructure(fileInfo, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfo);
            }

            returnCode.LogError(ExtractorMessages.Get("ProcessWinTrustVerifyEmbeddedSignature", true, fileName));
            return new VerifyTrustResult(returnCode == 0);
        }
    }
}
