/*
 * Looks for a RunOnce value whose name is an Uninstall subkey that has this product's DisplayName
 * and a BundleResumeCommandLine; the first such match fills ArpRoot and the resume line. The keys
 * from GetRegistryKey32 are searched first, and the GetRegistryKey pair only when that search
 * finds nothing or a key can't be opened. Extractor builds one instance lazily from the logged
 * product name.
 */
using System;
using Microsoft.Win32;

namespace InstallerExtractor
{
    /// <summary>
    /// Tells whether a restart interrupted an earlier install of this product: RunOnce then holds a
    /// value named after the bundle's Uninstall key.
    /// </summary>
    internal sealed class LaunchInfo
    {
        private const string RunOncePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        internal LaunchInfo(string productName)
        {
            if (!Read(RegistryHelpers.GetRegistryKey32(RunOncePath), RegistryHelpers.GetRegistryKey32(UninstallPath), productName))
            {
                Read(RegistryHelpers.GetRegistryKey(RunOncePath), RegistryHelpers.GetRegistryKey(UninstallPath), productName);
            }
        }

        public bool IsRunOnceInterruptedProcess { get; private set; }

        public string ArpRoot { get; private set; }

        public string BundleResumeCommandLine { get; private set; }

        private bool Read(RegistryKey runOnce, RegistryKey uninstall, string productName)
        {
            using (runOnce)
            using (uninstall)
            {
                // A missing RunOnce or Uninstall key counts as no match, which lets the
                // constructor fall back to the other pair of keys.
                if (runOnce == null || uninstall == null)
                {
                    return false;
                }

                foreach (var bundleId in runOnce.GetValueNames())
                {
                    using (var bundle = uninstall.OpenSubKey(bundleId))
                    {
                        if (bundle != null &&
                            bundle.GetValue("DisplayName") as string == productName &&
                            bundle.GetValue("BundleResumeCommandLine") is string resumeCommandLine)
                        {
                            // ArpRoot is relative to the hive: bundle id B gives
                            // SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\B.
                            ArpRoot = UninstallPath + @"\" + bundleId;
                            BundleResumeCommandLine = resumeCommandLine;
                            IsRunOnceInterruptedProcess = true;
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        private static Lazy<LaunchInfo> ExtractorFactory { get; } =
            new Lazy<LaunchInfo>(() => new LaunchInfo(LogWrapper.Instance.Options.ProductName));

        public static LaunchInfo Extractor => ExtractorFactory.Value;
    }
}
