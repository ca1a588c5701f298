/*
 * Turns resource keys into log lines and display text. Get looks the key up through
 * ExtractorResourcesManager, fills in the arguments with string.Format and, for log lines, puts
 * the key in brackets in front. Log passes that line to LogWrapper. SendToLog and Export use
 * nameof, so each method's name is also its resource key.
 */
namespace InstallerExtractor
{
    internal static class ExtractorMessages
    {
        /// <summary>
        /// Returns the string of the key formatted with args. With withKey the text is tagged with
        /// its key, as every log line is.
        /// </summary>
        public static string Get(string key, bool withKey = true, params object[] args)
        {
            // A key that is missing from the resources gives a null format string, and
            // string.Format then throws ArgumentNullException.
            var text = string.Format(ExtractorResourcesManager.Instance[key], args);
            // For example, the key SendErrorNoRights yields a line starting with
            // "[SendErrorNoRights] ", which is the text the tests search the log for.
            return withKey ? $"[{key}] {text}" : text;
        }

        public static void Log(string key, bool withKey = true, params object[] args)
        {
            LogWrapper.WriteLine(Get(key, withKey, args));
        }

        internal static class SendToLog
        {
            public static void LogCheckProcessStarted(string checkName)
            {
                // Renaming any of these methods changes the key that is looked up, so the matching
                // resource entry must be renamed with it.
                Log(nameof(LogCheckProcessStarted), true, checkName);
            }

            public static void SendErrorDotNetNotInstalled(string dotNetVersion, string productName)
            {
                Log(nameof(SendErrorDotNetNotInstalled), true, dotNetVersion, productName);
            }

            public static void SendErrorNoRights(string productName)
            {
                Log(nameof(SendErrorNoRights), true, productName);
            }

            public static void SendAttentionAnotherInstance(string productName)
            {
                Log(nameof(SendAttentionAnotherInstance), true, productName);
            }

            public static void SendNoMemory(string productName, long balance)
            {
                Log(nameof(SendNoMemory), true, productName, balance);
            }

            public static void LogExitCode(string source, int exitCode)
            {
                Log(nameof(LogExitCode), true, source, exitCode);
            }
        }

        internal static class Export
        {
            public static string DotNetDetectedMessage(string version, bool isDetected)
            {
                // The detected and not-detected texts come from two keys; the second is a literal
                // because no method carries its name.
                return Get(isDetected ? nameof(DotNetDetectedMessage) : "DotNetNotDetectedMessage", false, version);
            }

            public static string WindowDefinition(string productName)
            {
                return Get(nameof(WindowDefinition), false, productName);
            }
        }
    }
}
