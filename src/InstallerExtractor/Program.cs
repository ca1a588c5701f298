/*
 * Parses the arguments, then holds a mutex named after the product while LaunchCondition decides
 * whether to run. A null runner ends the process with the logged failure code. Otherwise the
 * install runs synchronously, and the runner's exit code is returned after the runner is disposed.
 */
using System.Threading;

namespace InstallerExtractor
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            ExtractorProperties.Value.ParseCmd(args);

            using (var mutex = new Mutex(false, LogWrapper.Instance.Options.ProductName))
            {
                var runner = LaunchCondition.Validate(mutex, args, LogWrapper.Instance.Options, ExtractorProperties.Value, out var code);
                if (runner == null)
                {
                    ExtractorMessages.SendToLog.LogExitCode(nameof(Program), code);
                    return code;
                }

                using (runner)
                {
                    runner.StartInstall(args).GetAwaiter().GetResult();
                }

                return runner.ExitCode;
            }
        }
    }
}
