/*
 * Drives the install by writing an embedded boot executable into a temporary folder, building that
 * program's command line, starting it elevated, waiting for it and recording its exit code.
 * StartInstall raises the start event and then calls Init. Init extracts the file, schedules the
 * temporary folder for deletion at reboot, runs the process and always finishes with FinalActions.
 * Progress, start and shutdown notifications reach subscribers through WindowInteractionService.
 * CheckMemory separately compares free disk space with the embedded file size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using InstallerExtractor.PInvokeImplementation;
using InstallerExtractor.Resources;
using InstallerExtractorRes;

namespace InstallerExtractor
{
    internal sealed class Runner : IDisposable
    {
        private readonly string _productName;
        /// <summary>
        /// Created by ExtractorTools.GetTemporaryDirectory; boot.exe is written here and the whole
        /// folder is later scheduled for deletion at reboot.
        /// </summary>
        private readonly string _tempFolder;
        /// <summary>
        /// Builds the log file name from the log path and arguments; CreateCmd refreshes it with
        /// the filtered arguments before its flags are read.
        /// </summary>
        private readonly LogFileNameBuilder _logFile;
        private WindowInteractionService _windowInteractionService;

        internal event EventHandler<CurrentProcessEventArgs> CurrentProcessEvent;
        internal event EventHandler<string> StartEvent;
        internal event EventHandler ShutDownEvent;

        /// <summary>
        /// Stays 0 until FinalActions assigns the child's exit code, which is UndefinedError if the
        /// child never ran.
        /// </summary>
        public int ExitCode { get; private set; }

        public Runner(RunnerOptions options, IReadOnlyCollection<string> args)
        {
            _productName = options.ProductName ?? string.Empty;
            _tempFolder = ExtractorTools.GetTemporaryDirectory();
            _logFile = new LogFileNameBuilder(options.LogPath ?? string.Empty, args);
            // Logs any exception that escapes on any thread of this application domain.
            AppDomain.CurrentDomain.UnhandledException += RegisterDomainOnUnhandledException;
        }

        internal async Task StartInstall(IEnumerable<string> args)
        {
            try
            {
                if (ExtractorTools.Properties.IsQuietMode)
                {
                    ExtractorMessages.Log("InstallerExtractorIsQuietMode");
                }
                await RaiseStartEvent();
                await Init(args);
            }
            catch (Exception e)
            {
                LogWrapper.Error(nameof(StartInstall), e);
                // Rethrown after logging so the caller still sees the failure.
                throw;
            }
        }

        private async Task Init(IEnumerable<string> args)
        {
            // The command line is built before extraction, so resume-related registry updates
            // happen even if extraction later fails.
            var logCmd = CreateCmd(args);
            var bootExe = GetBurnTempPath();
            var startInfo = new ProcessStartInfo(bootExe, logCmd)
                            {
                                Verb = "runas"
                            };
            var burnProcess = new Process
                              {
                                  StartInfo = startInfo,
                                  EnableRaisingEvents = true
                              };
            // Stays UndefinedError unless the child actually runs and exits.
            var exitCode = ReturnCodes.UndefinedError;
            try
            {
                var extracted = await ExtractBootExe(this, bootExe);
                // Deletion is only scheduled for the next reboot, so boot.exe is still there for
                // the process started below.
                await DeleteTemporaryData(_tempFolder);
                if (extracted)
                {
                    ExtractorMessages.Log("RunnerInit", true, logCmd);
                    LogWrapper.WriteLine("< ... ");
                    burnProcess.Start();
                    LogWrapper.WriteLine(" ... >");
                    burnProcess.WaitForExit();
                    exitCode = burnProcess.ExitCode;
                }
            }
            catch (Exception e)
            {
                e.HandleException(ExtractorMessages.Get("RunnerInitException"));
            }
            finally
            {
                // Runs even when extraction or launch fails, so ExitCode and the shutdown event
                // are always produced.
                await FinalActions(exitCode);
                burnProcess.Dispose();
            }
        }

        private void RegisterDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // A non-Exception object becomes null here; ToText then yields an empty string, so
            // only the prefix text is logged.
            LogWrapper.Error(
                             $"[{nameof(RegisterDomainOnUnhandledException)}]: {e}{Environment.NewLine}{e.ExceptionObject}{Environment.NewLine}",
                             e.ExceptionObject as Exception);
        }

        private static async Task<bool> ExtractBootExe(Runner runner, string fileName)
        {
            // Runs on a task so the write and the polling loop do not block the caller's thread.
            return await new TaskFactory<bool>().StartNew(
                () =>
                {
                    var source = WixToolsetResources.Boot;
                    var fileSize = source.Length;
                    try
                    {
                        runner.RaiseProcessEvent(null, true, 0);
                        ExtractorMessages.Log("RunnerExtractBootExe", true, Path.GetDirectoryName(fileName));
                        // The whole byte array is written in one call; the loop below then waits
                        // until the file is visible at full size.
                        File.WriteAllBytes(fileName, source);
                    }
                    catch (Exception e)
                    {
                        e.HandleException(ExtractorMessages.Get("RunnerInitException"));
                        return false;
                    }

                    var waitStarted = DateTime.Now;
                    // Polls without delay until the file exists and reaches the source length,
                    // giving up with a logged timeout after two minutes; any other exception is
                    // logged and the loop tries again.
                    while (true)
                    {
                        if (!File.Exists(fileName) && DateTime.Now - waitStarted < TimeSpan.FromMinutes(2))
                        {
                            continue;
                        }

                        try
                        {
                            if (DateTime.Now - waitStarted >= TimeSpan.FromMinutes(2))
                            {
                                throw new TimeoutException();
                            }

                            var currentSize = new FileInfo(fileName).Length;
                            // Example: 50 bytes on disk of a 200-byte source gives 25; a progress
                            // line is logged only when the value is an exact even number, such as
                            // 100.
                            var percents = currentSize/(double) fileSize*100;
                            runner.RaiseProcessEvent(null, true, percents);
                            if (percents%2 == 0)
                            {
                                ExtractorMessages.Log("RunnerExtractionProgress", true, percents);
                            }

                            if (fileSize <= currentSize)
                            {
                                return true;
                            }
                        }
                        catch (TimeoutException e)
                        {
                            e.HandleException(ExtractorMessages.Get("RunnerInitException"));
                            return false;
                        }
                        catch (Exception e)
                        {
                            e.HandleException(ExtractorMessages.Get("RunnerInitException"));
                        }
                        finally
                        {
                            // Runs after every polling pass, including the last one, so
                            // subscribers end with a non-long operation at 100.
                            runner.RaiseProcessEvent(null, false, 100);
                        }
                    }
                });
        }

        private async Task FinalActions(int exitCode)
        {
            // Subscribers are shown the shutdown text before the verbose deletion scheduling and
            // the shutdown event.
            await RaiseProcessEvent(ExtractorMessages.Get("RunnerSplashScreen_ShutDownEvent", false));
            await DeleteTemporaryData(_tempFolder, true);
            RaiseShutDownEvent();
            ExitCode = exitCode;
            ExtractorMessages.SendToLog.LogExitCode(nameof(Runner), ExitCode);
        }

        private Task RaiseStartEvent()
        {
            _windowInteractionService = new WindowInteractionService(this);
            return WindowInteractionService.InvokeAsync
                (
                    () => StartEvent?.Invoke(this, _productName),
                    true
                );
        }

        private Task RaiseProcessEvent(string processDefinition)
        {
            return WindowInteractionService.InvokeAsync
                (
                    () => CurrentProcessEvent?.Invoke(this, new CurrentProcessEventArgs(processDefinition)),
                    true
                );
        }

        private Task RaiseProcessEvent(string processDefinition, bool longOperation, double progress)
        {
            return WindowInteractionService.InvokeAsync
                (
                    () => CurrentProcessEvent?.Invoke(
                                                      this,
                                                      new CurrentProcessEventArgs(processDefinition, longOperation, progress)),
                    true
                );
        }

        private void RaiseShutDownEvent()
        {
            // Uses the synchronous Invoke rather than the awaited InvokeAsync used for the start
            // and progress events.
            WindowInteractionService.Invoke(() => ShutDownEvent?.Invoke(this, EventArgs.Empty), false);
            ExtractorMessages.Log("RunnerFinalActions");
        }

        internal bool CheckMemory()
        {
            ExtractorMessages.SendToLog.LogCheckProcessStarted(nameof(CheckMemory));
            // Free space is measured on the drive that holds the temporary folder.
            var diskRoot = Path.GetPathRoot(_tempFolder);
            var free = ExtractorTools.GetFreeMemory(diskRoot);
            var needToCheckSpace = WixToolsetResources.Boot.Length;
            // Requires one and a half times the embedded file size; e.g. a size of 100 and free
            // space of 140 gives 140 - 150 = -10, so the check fails and the shortage is reported.
            var balance = free - (long) (needToCheckSpace*1.5);
            if (balance <= 0)
            {
                ExtractorMessages.Log("RunnerCheckMemoryInnerException");
                ExtractorMessages.SendToLog.SendNoMemory(_productName, balance);
                return false;
            }
            return true;
        }

        private static async Task DeleteTemporaryData(string folder, bool verbose = false)
        {
            try
            {
                if (verbose)
                {
                    ExtractorMessages.Log("RunnerDeleteTemporaryData", true, folder);
                }
                // The recursive scheduling runs on a task, so the caller only awaits it.
                await new TaskFactory().StartNew(
                    () => DelayRemoveFolder(folder, verbose));
            }
            catch (Exception e)
            {
                e.HandleException(ExtractorMessages.Get("RunnerDeleteTemporaryDataException", true, folder));
            }
        }

        private static void DelayRemoveFolder(string folder, bool verbose = false)
        {
            // Depth-first order: subfolders, then files, then the folder itself, so each folder is
            // registered for removal after its contents and is empty when its turn comes at
            // reboot.
            try
            {
                var dir = new DirectoryInfo(folder);
                foreach (var subFolder in dir.GetDirectories())
                {
                    DelayRemoveFolder(subFolder.FullName, verbose);
                }
                foreach (var file in dir.GetFiles())
                {
                    DelayRemoveFile(file.FullName, verbose);
                }
                if (verbose)
                {
                    ExtractorMessages.Log("RunnerDelayRemoveFolder", true, folder);
                }
                ProcessFile.RemoveDelayed(folder);
            }
            catch (Exception e)
            {
                // A failure is logged and stops scheduling only for this folder; sibling folders
                // handled by the caller's loop continue.
                e.HandleException(ExtractorMessages.Get("RunnerDelayRemoveFolderException", true, folder));
            }
        }

        private static void DelayRemoveFile(string fileName, bool verbose = false)
        {
            if (verbose)
            {
                ExtractorMessages.Log("RunnerDelayRemoveFile", true, fileName);
            }
            ProcessFile.RemoveDelayed(fileName);
        }

        private string GetBurnTempPath()
        {
            return Path.Combine(_tempFolder, "boot.exe");
        }

        private string CreateCmd(IEnumerable<string> argsInit)
        {
            var args = FilterCmdArgs(argsInit);
            _logFile.Update(args);
            var cmd = new StringBuilder();

            // The silent uninstall flags come from the log name builder's reading of the
            // arguments, and both flags may be appended.
            if (_logFile.SilentQ && _logFile.SilentUninstall)
            {
                cmd.Append("-silentuninstall ");
            }

            if (_logFile.SilentQuiet && _logFile.SilentUninstall)
            {
                cmd.Append("-burnsilentuninstall ");
            }

            // Returns the stored resume command line when an interrupted run is being resumed,
            // otherwise null.
            var arguments = CheckRunOnceInterruptedProcess();
            CompileCmdWithArguments(cmd, arguments);

            // User arguments come last, each quoted as needed and followed by a space.
            foreach (var argument in args)
            {
                var arg = $"{PrepareKeyValuePairArgumentToSending(argument)} ";
                cmd.Append(arg);
            }
            return cmd.ToString();
        }

        private static IReadOnlyCollection<string> FilterCmdArgs(IEnumerable<string> args)
        {
            return args.Where(arg => !IsIgnorableArgument(arg)).ToList();
        }

        private static bool IsIgnorableArgument(string argument)
        {
            var ignoreArguments = new[]
                            {
                                "-burn.filehandle.self="
                            };

            // Arguments that start with the burn self file-handle prefix, in any case, are dropped
            // and logged.
            if (!ignoreArguments.Any(ignoreStr => argument.StartsWith(ignoreStr, StringComparison.OrdinalIgnoreCase)))
            return false;

            ExtractorMessages.Log("RunnerIsIgnorableArgument", true, argument);
            return true;
        }

        private void CompileCmdWithArguments(StringBuilder cmd, string arguments)
        {
            if (arguments.IsNotNullOrWhiteSpace())
            {
                cmd.Append(" " + arguments + " ");
            }
            // The default /log, -productPath and -burnTempPath switches are added only when the
            // resume line does not already contain them, and the Contains check is case-sensitive.
            if (string.IsNullOrWhiteSpace(arguments) || !arguments.Contains("/log"))
            {
                cmd.Append("/log " + @"""" + _logFile.GetFullName() + @""" ");
            }
            if (string.IsNullOrWhiteSpace(arguments) || !arguments.Contains("-productPath"))
            {
                // Points the child at this program's own file path; if there is no entry assembly,
                // the value is empty quotes.
                cmd.Append("-productPath=" + @"""" + Assembly.GetEntryAssembly()?.Location + @""" ");
            }
            if (string.IsNullOrWhiteSpace(arguments) || !arguments.Contains("-burnTempPath"))
            {
                cmd.Append("-burnTempPath:" + @"""" + GetBurnTempPath() + @""" ");
            }
        }

        private string CheckRunOnceInterruptedProcess()
        {
            if (!LaunchInfo.Extractor.IsRunOnceInterruptedProcess)
            {
                return null;
            }
            // Matches timestamped Setup.msi log names with optional word suffixes, so the resume
            // line writes to the current log instead of the earlier one.
            var regex = new Regex(@"Setup.msi_\d\d\d\d.\d\d.\d\d_\d\d.\d\d.\d\d((_)*\w+)*.log");
            var resumeCommandLine = regex.Replace(LaunchInfo.Extractor.BundleResumeCommandLine, _logFile.GetName());
            // The updated line is saved back under LaunchInfo.Extractor.ArpRoot, so a later resume
            // also uses the new log name.
            RegistryHelpers.SetStringValue(LaunchInfo.Extractor.ArpRoot, @"BundleResumeCommandLine", resumeCommandLine);
            return resumeCommandLine;
        }

        private static string PrepareKeyValuePairArgumentToSending(string argument)
        {
            if (string.IsNullOrWhiteSpace(argument))
            {
                return string.Empty;
            }

            // Example: LOGDIR=C:\My Dir splits into key LOGDIR and one value containing a space,
            // giving LOGDIR="C:\My Dir"; A=b=c has two value parts and becomes A="b=c"; A= has no
            // value part and is left as is.
            var parts = argument.Split(new[] {"="}, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (parts.Count <= 1)
            {
                return argument;
            }

            // Keys that contain punctuation, spaces, tabs or quotes, such as switches starting
            // with - or /, are passed through untouched; letters, digits and underscores do not
            // trigger this.
            if (Regex.IsMatch(parts.First().Trim(), @"(^[$-/:-?{-~!^_`\[\]@#\\""\t ])?[$-/:-?{-~!^`\[\]@#\\""\t ]"))
            {
                return argument;
            }
            parts.RemoveAt(0);

            var result = new StringBuilder(argument);
            if (parts.Any(c => c.Contains("\"")))
            {
                // Embedded quotes are doubled throughout the whole argument before the value is
                // wrapped.
                result.Replace("\"", @"""""");
            }
            if (parts.Any(c => c.Contains(" ") || c.Contains("\t") || parts.Count > 1))
            {
                // The opening quote goes right after the first equals sign and the closing quote
                // at the end.
                result.Insert(argument.IndexOf(@"=", StringComparison.OrdinalIgnoreCase) + 1, @"""");
                result.Insert(result.Length, @"""");
            }

            return result.ToString();
        }

        /// <summary>
        /// Disposes the window service only if RaiseStartEvent created it.
        /// </summary>
        public void Dispose()
        {
            _windowInteractionService?.Dispose();
        }
    }
}
