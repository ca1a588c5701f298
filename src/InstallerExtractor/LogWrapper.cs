/*
 * Provides a process-wide logger, created lazily on first use, that appends timestamped lines to a
 * log file under the common application data folder. The factory reads the product name and
 * versions from assembly attributes, creates the log folder and grants authenticated users access
 * to the company folder tree. It then writes a banner along with any warnings collected during
 * that setup. RunnerOptions carries those values and the resulting LogPath; until LogPath is set,
 * WriteDebugLine shows messages in a dialog instead. Every write is serialized on one lock and
 * opens, writes and closes the file, so no handle stays open between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using InstallerExtractor.Tools;

namespace InstallerExtractor
{
    internal sealed class LogWrapper
    {
        private const string LogFileName = "setup.ex.log";

        /// <summary>
        /// Filled in during the factory's setup steps; LogPath is only set once CreateLogsFolder
        /// has run.
        /// </summary>
        internal RunnerOptions Options { get; }

        private LogWrapper()
        {
            Options = new RunnerOptions();
        }

        /// <summary>
        /// Lazy's default thread-safe mode runs the factory once, and if it throws, the same
        /// exception is rethrown on every later access, so callers must expect Instance itself to
        /// throw.
        /// </summary>
        public static LogWrapper Instance
        {
            get { return LoggerFactory.Value; }
        }

        public static void WriteLine(string msg)
        {
            Instance.WriteDebugLine(msg);
        }

        public static void Error(string msg, Exception exception)
        {
            // ToText tolerates a null exception, in which case only the message text is written.
            Instance.WriteDebugLine(msg + " " + exception.ToText());
        }

        internal void WriteDebugLine(string msg)
        {
            lock (SyncObject)
            {
                // Before the log folder exists, or if LogPath stays blank, messages go to a dialog
                // rather than to the file.
                if (Options.LogPath.IsNotNullOrWhiteSpace())
                {
                    // A fresh ExtractorLog is opened for every line and closed in the finally
                    // block, so the file is never held between writes and a failed write still
                    // releases it.
                    var log = new ExtractorLog(Path.Combine(Options.LogPath, LogFileName));
                    try
                    {
                        log.WriteLine(msg);
                    }
                    finally
                    {
                        log.Close();
                    }
                }
                else
                {
                    ShowError(msg);
                }
            }
        }

        /// <summary>
        /// Writes an undated line, used for separators; unlike WriteDebugLine, it drops the message
        /// silently when there is no log path.
        /// </summary>
        internal void WriteDebugWithoutDataLine(string msg)
        {
            lock (SyncObject)
            {
                if (Options.LogPath.IsNotNullOrWhiteSpace())
                {
                    var log = new ExtractorLog(Path.Combine(Options.LogPath, LogFileName));
                    try
                    {
                        log.WriteWithoutDataLine(msg);
                    }
                    finally
                    {
                        log.Close();
                    }
                }
            }
        }

        public static void ShowError(string text)
        {
            // Skips the dialog when the process has no interactive desktop, so the message is then
            // dropped.
            if (!Environment.UserInteractive)
            {
                return;
            }

            var title = AppDomain.CurrentDomain.FriendlyName;
            MessageBox.Show(text,
                            title,
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
        }

        /// <summary>
        /// Must run after CreateLogsFolder, because flushing the collected warnings and writing the
        /// banner both need LogPath to reach the file.
        /// </summary>
        private void InitializationComplete(DateTime start)
        {
            CheckErrors(this);
            WriteDebugWithoutDataLine("----------------------------------------------------------");
            // The resource format string receives the product name, product version, file version,
            // OS version string and the start time formatted as year.month.day_hour.minute.second.
            var text = string.Format(
                ExtractorResourcesManager.Instance["LogWrapperWriteLine_InitializationComplete"],
                Options.ProductName,
                Options.ProductVersion,
                Options.BootsVersion,
                Environment.OSVersion.VersionString,
                $"{start:yyyy.MM.dd_HH.mm.ss}");
            WriteDebugLine(text);
        }

        private void GetAssemblyAttributes()
        {
            lock (SyncObject)
            {
                // Reads only attributes declared on this assembly; a missing version attribute
                // leaves the matching option null, and a missing product attribute leaves the raw
                // name empty.
                var attributes = GetType().Assembly.GetCustomAttributes(false);
                
                var raw = string.Empty;

                foreach (var attribute in attributes)
                {
                    var attributeType = attribute.GetType();

                    if (attributeType == typeof(AssemblyProductAttribute))
                    {
                        raw = ((AssemblyProductAttribute) attribute).Product;
                    }
                    else if (attributeType == typeof(AssemblyInformationalVersionAttribute))
                    {
                        Options.ProductVersion = ((AssemblyInformationalVersionAttribute) attribute).InformationalVersion;
                    }
                    else if (attributeType == typeof(AssemblyFileVersionAttribute))
                    {
                        Options.BootsVersion = ((AssemblyFileVersionAttribute) attribute).Version;
                    }
                }

                Options.ProductName = GetProductFullName(raw);
            }
        }

        private string GetProductFullName(string productName)
        {
            // A product name that already starts with the brand text is used as is; otherwise it
            // is capitalized and inserted into the full-name resource format.
            return productName.StartsWith(GetProductBrand(), StringComparison.Ordinal)
                       ? productName
                       : string.Format(ExtractorResourcesManager.Instance["GetProductFullName"],
                                       productName.FirstCharToUpper());
        }

        private string GetProductBrand()
        {
            return ExtractorResourcesManager.Instance["GetProductBrand"];
        }

        private string GetCompanyFolderName()
        {
            return ExtractorResourcesManager.Instance["GetCompanyFolderName"];
        }

        private string GetLogsRelatedPath()
        {
            return ExtractorResourcesManager.Instance["GetLogsRelatedPath"];
        }

        private void CreateLogsFolder()
        {
            lock (SyncObject)
            {
                // The company folder is created first so the access rule can be applied to it and
                // to every existing subfolder before the product log folder is added.
                var baseFolder = Path.Combine(
                                              Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                              GetCompanyFolderName());
                Directory.CreateDirectory(baseFolder);
                // Authenticated users get read, execute and write rights; InheritOnly with
                // container and object inheritance makes the rule apply to subfolders and files,
                // not to the base folder itself.
                var grants = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                                                      FileSystemRights.ReadAndExecute | FileSystemRights.Write,
                                                      InheritanceFlags.ContainerInherit |
                                                      InheritanceFlags.ObjectInherit,
                                                      PropagationFlags.InheritOnly,
                                                      AccessControlType.Allow);
                RecGrantAccess(baseFolder, grants);
                // The product log folder is the logs resource path formatted with the product name
                // and combined with the common application data folder; setting LogPath here
                // switches later writes from dialogs to the file.
                Options.LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                               string.Format(GetLogsRelatedPath(), Options.ProductName));
                Directory.CreateDirectory(Options.LogPath);
            }
        }

        /// <summary>
        /// Applies the rule to a folder and then recurses into each subfolder; a failure while
        /// listing subfolders is recorded as an initialization warning rather than thrown, and the
        /// rest of that branch is skipped.
        /// </summary>
        private static void RecGrantAccess(string folder, FileSystemAccessRule rule)
        {
            GrantAccess(folder, rule);
            try
            {
                foreach (var subFolder in Directory.GetDirectories(folder))
                {
                    RecGrantAccess(subFolder, rule);
                }
            }
            catch (Exception e)
            {
                InitializationErrors.Add(new KeyValuePair<string, Exception>("RecGrantAccess", e));
            }
        }

        private static void GrantAccess(string fullPath, FileSystemAccessRule rule)
        {
            // Any failure reading or writing the folder's ACL is swallowed, so one inaccessible
            // folder does not stop setup.
            try
            {
                var dInfo = new DirectoryInfo(fullPath);
                var dSecurity = dInfo.GetAccessControl();

                // Skipping a matching rule that already exists avoids adding a duplicate on every
                // run.
                if (AccessRuleExist(dSecurity, rule))
                {
                    return;
                }

                dSecurity.AddAccessRule(rule);
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception)
            {
            }
        }

        private static bool AccessRuleExist(CommonObjectSecurity dSecurity, AuthorizationRule rule)
        {
            // Checks both explicit and inherited rules, keyed by security identifier, using the
            // shared comparer from EqualityExtensions.
            return
                dSecurity.GetAccessRules(true, true, typeof (SecurityIdentifier))
                         .Cast<AuthorizationRule>()
                         .ToList()
                         .Contains(rule, EqualityExtensions.FileSystemAccessRuleComparer);
        }

        /// <summary>
        /// Writes one separator and then a WARNING line per recorded error, then clears the list so
        /// the same errors are never logged twice.
        /// </summary>
        private static void CheckErrors(LogWrapper log)
        {
            if (InitializationErrors.Any())
            {
                log.WriteDebugWithoutDataLine("----------------------------------------------------------");
            }
            foreach (var error in InitializationErrors)
            {
                log.WriteDebugLine(@"WARNING [" + error.Key + @"]: " + error.Value.ToText());
            }
            InitializationErrors.Clear();
        }

        /// <summary>
        /// Static, so errors recorded by the static ACL helpers during setup survive until
        /// CheckErrors writes them through the finished instance.
        /// </summary>
        private static List<KeyValuePair<string, Exception>> InitializationErrors { get; } =
            new List<KeyValuePair<string, Exception>>();

        private static Lazy<LogWrapper> LoggerFactory { get; } = new Lazy<LogWrapper>
            (
                () =>
                {
                    // The start time is taken before any setup step, so the banner reports when
                    // initialization began.
                    var start = DateTime.Now;
                    var logger = new LogWrapper();
                    // Order matters: the attributes supply ProductName for the log folder name,
                    // and the folder must exist before InitializationComplete writes to it.
                    logger.GetAssemblyAttributes();
                    logger.CreateLogsFolder();
                    logger.InitializationComplete(start);
                    return logger;
                }
            );

        /// <summary>
        /// Shared by every caller, so lines written from several threads never interleave in the
        /// file.
        /// </summary>
        private static readonly object SyncObject = new object();
    }

    /// <summary>
    /// Thin wrapper over a synchronized append-mode writer for one log file; File.AppendText
    /// creates the file if it is missing.
    /// </summary>
    internal sealed class ExtractorLog
    {
        private readonly TextWriter _file;

        public ExtractorLog(string pathToLog)
        {
            _file = TextWriter.Synchronized(File.AppendText(pathToLog));
        }

        public void WriteLine(string msg)
        {
            // Each line is prefixed with the local time as year.month.day_hour.minute.second and
            // flushed immediately.
            _file.WriteLine($"{DateTime.Now:yyyy.MM.dd_HH.mm.ss}: {msg}");
            _file.Flush();
        }

        public void WriteWithoutDataLine(string msg)
        {
            // A null message writes an empty line.
            _file.WriteLine(msg ?? "");
            _file.Flush();
        }

        public void Close()
        {
            _file.Close();
        }
    }

    /// <summary>
    /// Plain settings holder; the setters are internal, so only this assembly can change the
    /// values.
    /// </summary>
    internal sealed class RunnerOptions
    {
        public string ProductName { get; internal set; }

        public string ProductVersion { get; internal set; }

        public string BootsVersion { get; internal set; }

        public string LogPath { get; internal set; }
    }
}
