/*
 * Exercises Runner, LaunchInfo, RegistryHelpers and ProcessFile against the HKLM registry and the
 * embedded bundle. WriteBundle stores a bundle under Uninstall and, optionally, names it in
 * RunOnce, which is the state LaunchInfo treats as an interrupted install. Each test deletes the
 * SOFTWARE\Microsoft\Windows tree afterwards.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using InstallerExtractor.PInvokeImplementation;
using InstallerExtractor.Resources;
using Microsoft.Win32;
using Xunit;

namespace InstallerExtractor.Tests
{
    [Collection(nameof(TestEnvironment))]
    public sealed class RunnerTests
    {
        /// <summary>
        /// Serves both as the name of the Uninstall subkey and as the name of the RunOnce value
        /// that points to it.
        /// </summary>
        private const string BundleId = "{5D1F3C2A-0B7E-4F6A-9C1D-2E8B7A6F4C3D}";
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + BundleId;
        private const string RunOnce = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

        [Fact]
        public void DiskSpaceIsCheckedAgainstTheEmbeddedBundle()
        {
            // An executable image starts with the bytes M and Z, so this shows the bundle was
            // embedded and read.
            Assert.Equal(new[] { (byte) 'M', (byte) 'Z' }, WixToolsetResources.Boot.Take(2));
            // Runner is not disposed: Dispose reaches the WPF window service, which Mono can't load.
            Assert.True(new Runner(LogWrapper.Instance.Options, new string[0]).CheckMemory());
        }

        [Fact]
        public void CommandLineResumesTheInterruptedInstallUnderTheNewLogName()
        {
            var options = LogWrapper.Instance.Options;
            // The resume line carries an old log name, and the bundle is listed in RunOnce, so the
            // runner sees an interrupted install.
            WriteBundle(options.ProductName, @"-burn.runonce -log ""C:\Temp\Setup.msi_2020.01.01_10.00.00.log""", true);
            try
            {
                var runner = new Runner(options, new string[0]);
                var args = new[] { "-burn.filehandle.self=1000", @"PROP=a ""b"" c", "KEY=x=y", "-productName=a b", "-Q", "-Uninstall" };
                // CreateCmd is private, so it is reached by reflection.
                var cmd = (string) typeof(Runner).GetMethod("CreateCmd", BindingFlags.NonPublic | BindingFlags.Instance)
                                                 .Invoke(runner, new object[] { args });

                string resume;
                using (var bundle = Registry.LocalMachine.OpenSubKey(Uninstall))
                {
                    // Read after the runner exists, because the assertions below expect the value
                    // rewritten with a new log name.
                    resume = (string) bundle.GetValue("BundleResumeCommandLine");
                }

                var logName = Regex.Match(resume, @"Setup\.msi_[\d._]+\.log").Value;
                Assert.NotEqual("Setup.msi_2020.01.01_10.00.00.log", logName);
                // Both -Q and -Uninstall are in args; the expected prefix keeps two spaces before
                // the resume line.
                Assert.StartsWith("-silentuninstall  " + resume, cmd);
                Assert.DoesNotContain("-burnsilentuninstall", cmd);
                // The log path joins options.LogPath with the new name, not the old C:\Temp path.
                Assert.Contains($@"/log ""{Path.Combine(options.LogPath, logName)}"" -productPath=", cmd);
                Assert.Contains(@"-burnTempPath:""" + Path.GetTempPath(), cmd);
                Assert.DoesNotContain("-burn.filehandle.self", cmd);
                // Expected forwarding: a KEY=value argument is quoted with its inner quotes
                // doubled, so PROP=a "b" c becomes PROP="a ""b"" c". Arguments that start with a
                // dash pass unchanged, and every argument is followed by a space.
                Assert.EndsWith(@"boot.exe"" PROP=""a """"b"""" c"" KEY=""x=y"" -productName=a b -Q -Uninstall ", cmd);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows");
            }
        }

        [Fact]
        public void OnlyThisProductsBundleNamedInRunOnceIsInterrupted()
        {
            var productName = LogWrapper.Instance.Options.ProductName;
            try
            {
                WriteBundle(productName, "-burn.runonce", false);
                // The product's bundle exists but is absent from RunOnce, so there is no
                // interrupted install.
                Assert.False(new LaunchInfo(productName).IsRunOnceInterruptedProcess);

                // Now the bundle is in RunOnce, but its DisplayName belongs to another product, so
                // it still does not match.
                WriteBundle("Another Product", "-burn.runonce", true);
                Assert.False(new LaunchInfo(productName).IsRunOnceInterruptedProcess);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows");
            }
        }

        [Fact]
        public void AMissingKeyReadsAsNullAndIsCreatedWhenAValueIsSet()
        {
            try
            {
                // Reading a value from a key that does not exist returns null rather than
                // throwing.
                Assert.Null(RegistryHelpers.GetRegistryValue(Uninstall, "BundleResumeCommandLine", RegistryView.Registry32));

                RegistryHelpers.SetStringValue(Uninstall, "BundleResumeCommandLine", "-burn.runonce");
                using (var bundle = Registry.LocalMachine.OpenSubKey(Uninstall))
                {
                    Assert.Equal("-burn.runonce", bundle.GetValue("BundleResumeCommandLine"));
                }
            }
            finally
            {
                // Passing false lets the cleanup succeed when the tree was never created.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows", false);
            }
        }

        [Fact]
        public void DelayedRemovalLogsAFailedCallInsteadOfThrowing()
        {
            // A real, empty folder under the temp path gives RemoveDelayed a target that exists.
            var folder = ExtractorTools.GetTemporaryDirectory();

            var log = TestEnvironment.LogOf(() => ProcessFile.RemoveDelayed(folder));

            // This machine has no kernel32, so the call fails and its code is logged.
            Assert.Contains("ReturnCode - ", log);
        }

        private static void WriteBundle(string displayName, string resumeCommandLine, bool inRunOnce)
        {
            using (var bundle = Registry.LocalMachine.CreateSubKey(Uninstall))
            {
                bundle.SetValue("DisplayName", displayName);
                bundle.SetValue("BundleResumeCommandLine", resumeCommandLine);
            }

            // RunOnce is created even when the bundle is not listed, so LaunchInfo can open it and
            // finds no matching value.
            using (var runOnce = Registry.LocalMachine.CreateSubKey(RunOnce))
            {
                if (inRunOnce)
                {
                    runOnce.SetValue(BundleId, "boot.exe -burn.runonce");
                }
            }
        }
    }
}
