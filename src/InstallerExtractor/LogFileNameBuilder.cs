/*
 * Holds the log folder and the time of creation, and reports whether the -q, -quiet and -uninstall
 * switches were given. Update recomputes the switches from a new argument list, while the file
 * name stays fixed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace InstallerExtractor
{
    /// <summary>
    /// Names the bundle's log after the time the builder was made.
    /// </summary>
    internal sealed class LogFileNameBuilder
    {
        private readonly string _logPath;
        private readonly DateTime _created = DateTime.Now;

        public LogFileNameBuilder(string logPath, IEnumerable<string> args)
        {
            _logPath = logPath;
            Update(args);
        }

        public bool SilentQ { get; private set; }

        public bool SilentQuiet { get; private set; }

        public bool SilentUninstall { get; private set; }

        public void Update(IEnumerable<string> args)
        {
            var list = args.ToList();
            SilentQ = HasSwitch(list, "-q");
            SilentQuiet = HasSwitch(list, "-quiet");
            SilentUninstall = HasSwitch(list, "-uninstall");
        }

        public string GetName()
        {
            // The stamp is zero-padded and uses the 24-hour clock, so every call on one builder
            // returns the same name, whenever it is made.
            return $"Setup.msi_{_created:yyyy.MM.dd_HH.mm.ss}.log";
        }

        public string GetFullName()
        {
            return Path.Combine(_logPath, GetName());
        }

        private static bool HasSwitch(IEnumerable<string> args, string flag)
        {
            // Each argument must match the whole switch, ignoring case: "-Q" sets SilentQ, but
            // "-quiet" does not.
            return args.Any(arg => StringComparer.InvariantCultureIgnoreCase.Equals(arg, flag));
        }
    }
}
