/*
 * Holds Win32-style result codes and logs non-zero ones together with the system's message text
 * for the code.
 */
using System.ComponentModel;
using System.Linq;

namespace InstallerExtractor
{
    internal static class ReturnCodes
    {
        public const int ErrorSuccess = 0;
        public const int UndefinedError = 1;
        public const int NotEnoughMemory = 8; // ERROR_NOT_ENOUGH_MEMORY
        public const int AlreadyExists = 183; // ERROR_ALREADY_EXISTS
        public const int InvalidExeSignature = 191; // ERROR_INVALID_EXE_SIGNATURE
        public const int SxSAssemblyNotFound = 14003; // ERROR_SXS_ASSEMBLY_NOT_FOUND
        public const int CustomErrorNoRights = 536870917;

        public static long LogError(this long returnCode, string message = null,
                               bool successOperation = true, long invalidCode = UndefinedError,
                               params long[] ignoreErrors)
        {
            // A successful operation contributes no fallback code; a failed one supplies
            // UndefinedError, which is used when the native call itself returned 0.
            long actualReturnCode = successOperation ? ErrorSuccess : UndefinedError;

            // The private overload receives references to this method's own copies, so the
            // caller's variables never change; only the return value carries the result.
            return LogError(ref returnCode, ref actualReturnCode, message, ignoreErrors);
        }

        private static long LogError(this ref long returnCode, ref long outerErrorCode, string message = null, params long[] ignoreErrors)
        {
            var innerReturnCode = returnCode;
            // Example: returnCode 0 with successOperation false becomes 1 and logs "PInvokeCode -
            // 0. Actual error code - 1."; returnCode 5 with success logs "ReturnCode - 5. Actual
            // error code - 0.".
            returnCode = returnCode == 0 && outerErrorCode != 0
                             ? outerErrorCode
                             : returnCode;
            if (returnCode == 0)
            {
                return returnCode;
            }

            // Ignored codes are reset to 0, so the caller sees success and nothing is logged.
            if ( ignoreErrors.Contains(returnCode) )
            {
                returnCode = 0;
                return returnCode;
            }

            if (message.IsNotNullOrWhiteSpace())
            {
                LogWrapper.WriteLine(message);
            }

            LogWrapper.WriteLine((outerErrorCode == 0
                                       ? $"ReturnCode - {returnCode}. Actual error code - {outerErrorCode}."
                                       : $"PInvokeCode - {innerReturnCode}. Actual error code - {returnCode}.") +
                                 " " +
                                 new Win32Exception((int) returnCode).Message);
            return returnCode;
        }
    }
}
