namespace InstallerExtractor.PInvokeImplementation.Definitions.WinTrust
{
    internal sealed class VerifyTrustResult
    {
        public VerifyTrustResult(bool runConfirmed)
        {
            RunConfirmed = runConfirmed;
        }

        /// <summary>
        /// True only when WinVerifyTrust returned 0.
        /// </summary>
        public bool RunConfirmed { get; }
    }
}
