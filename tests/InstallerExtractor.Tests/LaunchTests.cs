/*
 * Drives the launch checks end to end through Program.Main and LaunchCondition.Validate, reading
 * the captured log. The tests change shared state, namely the ExtractorProperties singleton and
 * the HKLM registry, so they run in the TestEnvironment collection and remove what they write.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace InstallerExtractor.Tests
{
    /// <summary>
    /// xUnit does not run the tests of one collection in parallel, which keeps these registry and
    /// singleton changes from overlapping with RunnerTests.
    /// </summary>
    [Collection(nameof(TestEnvironment))]
    public sealed class LaunchTests
    {
        [Fact]
        public void ChecksRunEveryCheckInOrderAndExitWithTheFirstFailure()
        {
            var code = 0;
            var log = TestEnvironment.LogOf(() => code = Program.Main(new[] { "-checks" }));

            // This machine has no wintrust library, so the trust check is the first to fail.
            Assert.Equal((int) ExitCode.InstallerNotTrusted, code);
            // The first index of each text must exist and must rise, so the checks appear in
            // exactly this order, ending with the exit line.
            var positions = new[] { "'-checks'", "IsQuietMode", "IsAdmin", "InstallerTrustInfo", "IsDotNetInstalled", "Program exits with code 191" }
                            .Select(text => log.IndexOf(text, StringComparison.Ordinal))
                            .ToList();
            Assert.DoesNotContain(-1, positions);
            Assert.Equal(positions.OrderBy(position => position), positions);
        }

        [Fact]
        public void FirstFailureIsKeptWhileLaterChecksStillLog()
        {
            var props = ExtractorProperties.Value;
            props.ParseCmd(new string[0]);
            using (var mutex = new Mutex())
            using (var held = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false))
            {
                // Another thread takes the mutex and keeps it until release is signalled, so
                // Validate finds it held. Waiting on held makes sure the mutex is owned before
                // Validate runs.
                var owner = new Thread(() =>
                                       {
                                           mutex.WaitOne();
                                           held.Set();
                                           release.WaitOne();
                                           mutex.ReleaseMutex();
                                       });
                owner.Start();
                held.WaitOne();

                var code = 0;
                var log = TestEnvironment.LogOf(() => Assert.Null(LaunchCondition.Validate(mutex, new string[0], LogWrapper.Instance.Options, props, out code)));
                // A mutex can be released only by the thread that owns it, so the owner thread
                // must do it; Join then waits for that.
                release.Set();
                owner.Join();

                // The code stays AlreadyRun even though the .NET check, which runs later, also
                // fails and writes to the log.
                Assert.Equal((int) ExitCode.AlreadyRun, code);
                Assert.Contains("[SendAttentionAnotherInstance]", log);
                Assert.Contains("[SendErrorDotNetNotInstalled]", log);

                // The mutex is free again by now, because the owner thread released it and ended.
                Assert.Null(LaunchCondition.Validate(mutex, new string[0], null, props, out code));
                Assert.Equal((int) ExitCode.RunWithEmptyState, code);
            }
        }

        [Theory]
        [InlineData(528040, true, ".NET Framework 4.8 or later is installed.")]
        [InlineData(378388, false, ".NET Framework 4.5 or later is required and was not found.")]
        [InlineData(null, false, ".NET Framework 4.5 or later is required and was not found.")]
        public void DotNetIsDetectedFromTheReleaseValue(int? release, bool installed, string message)
        {
            // Writes Release under the key that the .NET detection reads; in the null case the key
            // is created without a value.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                if (release.HasValue)
                {
                    key.SetValue("Release", release.Value);
                }
            }

            try
            {
                // Upper-case -Q still has to count as a quiet switch.
                ExtractorProperties.Value.ParseCmd(new[] { "-Q" });

                Assert.Equal(installed, ExtractorProperties.Value.IsDotNetInstalled);
                Assert.Equal(message, ExtractorProperties.Value.DotNetVersion);
                // Quiet switches count only in a user-interactive process.
                Assert.Equal(Environment.UserInteractive, ExtractorProperties.Value.IsQuietMode);
            }
            finally
            {
                // Removes the whole tree written above, so that other tests see no Release value.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\NET Framework Setup");
            }
        }
    }
}
