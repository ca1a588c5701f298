/*
 * Small helpers. SkipErrors swallows only exceptions of the given type and lets all others
 * propagate. GetTemporaryDirectory creates a new folder under the temp path, named by a 32-digit
 * GUID. GetFreeMemory reads the space on the drive that is available to the user.
 */
using System;
using System.IO;

namespace InstallerExtractor
{
    internal static class ExtractorTools
    {
        public static ExtractorProperties Properties => ExtractorProperties.Value;

        public static void SkipErrors<TException>(Action action) where TException : Exception
        {
            try
            {
                action();
            }
            catch (TException)
            {
            }
        }

        public static string GetTemporaryDirectory()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Bytes free for the current user on the drive of diskRoot.
        /// </summary>
        public static long GetFreeMemory(string diskRoot)
        {
            return new DriveInfo(diskRoot).AvailableFreeSpace;
        }
    }
}
