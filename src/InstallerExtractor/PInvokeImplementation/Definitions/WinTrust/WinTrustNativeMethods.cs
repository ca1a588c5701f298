/*
 * Mirrors the WinTrust structures and WinVerifyTrust, used to check one file's signature. Both
 * structures are classes with sequential layout, so their field order must match the native
 * structs, and StructSize records each one's marshaled size.
 */
using System;
using System.Runtime.InteropServices;

namespace InstallerExtractor.PInvokeImplementation.Definitions.WinTrust
{
    internal static class WinTrustNativeMethods
    {
        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2.
        /// </summary>
        internal static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WinVerifyTrust(IntPtr hwnd,
                                                  [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
                                                  WinTrustData data);
    }

    /// <summary>
    /// WINTRUST_FILE_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal sealed class WinTrustFileInfo
    {
        public uint StructSize = (uint) Marshal.SizeOf(typeof(WinTrustFileInfo));
        public string FilePath;
        /// <summary>
        /// A zero file handle and a zero subject leave WinTrust to open the file by FilePath.
        /// </summary>
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// WINTRUST_DATA for one file, with no UI.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal sealed class WinTrustData
    {
        public uint StructSize = (uint) Marshal.SizeOf(typeof(WinTrustData));
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice = 2; // WTD_UI_NONE
        public uint RevocationChecks; // WTD_REVOKE_NONE or WTD_REVOKE_WHOLECHAIN
        public uint UnionChoice = 1; // WTD_CHOICE_FILE
        /// <summary>
        /// Must point to an unmanaged WinTrustFileInfo, because UnionChoice selects the file member
        /// of the native union.
        /// </summary>
        public IntPtr FileInfo;
        public uint StateAction; // WTD_STATEACTION_IGNORE
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
