/*
 * Formats exceptions into readable multi-line text and provides small string helpers for logging
 * and file naming. HandleException passes a message and an exception to LogWrapper.Error, and if
 * logging itself throws, it shows the ToText output in a dialog instead.
 */
using System;
using System.Text;

namespace InstallerExtractor
{
    internal static class ExtractorExtensions
    {
        public static void HandleException(this Exception ex, string message)
        {
            // Logging can throw here, for example when the logger's lazy setup failed, so this
            // catch stops error reporting from raising a second exception.
            try
            {
                LogWrapper.Error(message, ex);
            }
            catch (Exception)
            {
                LogWrapper.ShowError(ToText(ex));
            }
        }

        /// <summary>
        /// Walks the InnerException chain from the outer exception inward; a null exception yields
        /// an empty string because the loop never runs.
        /// </summary>
        public static string ToText(this Exception exception)
        {
            var result = new StringBuilder();
            var inner = false;

            var innerExceptionLocalized = ExtractorResourcesManager.Instance["LogWrapperToText_InnerException"];
            var exceptionLocalized = ExtractorResourcesManager.Instance["LogWrapperToText_Exception"];
            var messageLocalized = ExtractorResourcesManager.Instance["LogWrapperToText_Message"];
            var sourceLocalized = ExtractorResourcesManager.Instance["LogWrapperToText_Source"];
            var targetSiteLocalized = ExtractorResourcesManager.Instance["LogWrapperToText_TargetSite"];

            while (exception != null)
            {
                // Only the first block gets the plain exception label; every later block in the
                // chain is labelled as an inner exception.
                var exceptionPresentation = inner
                                                ? $"{innerExceptionLocalized} {exception.GetType()}"
                                                : $"{exceptionLocalized} {exception.GetType()}";
                result.AppendLine(exceptionPresentation);
                result.AppendLine(messageLocalized + @": " + exception.Message);
                // Source and target-site lines are written only when they hold non-blank text, so
                // each block has two to four lines followed by two blank lines.
                if (exception.Source.IsNotNullOrWhiteSpace())
                    result.AppendLine(sourceLocalized + @": " + exception.Source);
                if (exception.TargetSite?.Name.IsNotNullOrWhiteSpace() ?? false)
                    result.AppendLine(targetSiteLocalized + @": " + exception.TargetSite?.Name);
                result.AppendLine();
                result.AppendLine();

                exception = exception.InnerException;
                inner = true;
            }

            return result.ToString();
        }

        public static bool IsNotNullOrWhiteSpace(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        public static string FirstCharToUpper(this string value)
        {
            // Null or empty input is returned as is; otherwise only the first character changes,
            // e.g. "setup" becomes "Setup", using invariant casing.
            return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        public static string EncryptGuidName(this string name)
        {
            try
            {
                Guid guid;
                // Names that do not parse as a GUID come back unchanged.
                if (!Guid.TryParse(name, out guid)) return name;
                // Drops the first and last characters, then returns the four characters that start
                // at index 4 of what remains; any exception returns the name unchanged.
                name = name.Remove(0, 1);
                name = name.Remove(name.Length - 1, 1);
                return name.Substring(4, 4);
            }
            catch (Exception)
            {
                return name;
            }
        }
    }
}
