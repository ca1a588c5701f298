// Stand-in for the installer bundle (boot.exe) that the WiX toolset builds elsewhere. It installs
// nothing: it writes the arguments that it received to the file named by its /log argument and
// exits 0, so that a run can see the command line that the extractor composed.
using System;
using System.IO;

namespace Boot
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var log = Array.FindIndex(args, arg => StringComparer.OrdinalIgnoreCase.Equals(arg, "/log"));
            if (log >= 0 && log + 1 < args.Length)
            {
                File.WriteAllLines(args[log + 1], args);
            }

            return 0;
        }
    }
}
