/*
 * Reads the embedded boot.exe once, on the first access to Boot, and keeps the bytes. A missing
 * resource gives a null stream and so an empty array. Every caller gets the same array instance.
 */
using System;
using System.IO;

namespace InstallerExtractor.Resources
{
    internal static class WixToolsetResources
    {
        private static readonly Lazy<byte[]> BootFactory = new Lazy<byte[]>
            (
            () =>
            {
                using (var stream = typeof(WixToolsetResources).Assembly
                                                               .GetManifestResourceStream("InstallerExtractor.Resources.boot.exe"))
                using (var bytes = new MemoryStream())
                {
                    stream?.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
            );

        /// <summary>
        /// The installer bundle that the build embeds in this assembly.
        /// </summary>
        public static byte[] Boot => BootFactory.Value;
    }
}
