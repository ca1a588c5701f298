/*
 * Names the process exit codes, each tied to a ReturnCodes value, so Main and the tests can
 * compare them as integers.
 */
namespace InstallerExtractor
{
    internal enum ExitCode
    {
        Ok = ReturnCodes.ErrorSuccess,
        RunWithEmptyState = ReturnCodes.UndefinedError,
        NoMemory = ReturnCodes.NotEnoughMemory,
        AlreadyRun = ReturnCodes.AlreadyExists,
        InstallerNotTrusted = ReturnCodes.InvalidExeSignature,
        DotNetNotInstalled = ReturnCodes.SxSAssemblyNotFound,
        NoRightsInstall = ReturnCodes.CustomErrorNoRights
    }
}
