/*
 * Exposes one shared FileSystemAccessRuleComparer built through a Lazy that the static field reads
 * during type initialization, so the property initializer must stay above the field.
 */
using System;

namespace InstallerExtractor.Tools
{
    internal static class EqualityExtensions
    {
        private static Lazy<FileSystemAccessRuleComparer> FileSystemAccessRuleComparerFactory { get; } = new Lazy<FileSystemAccessRuleComparer>
            (
            () => new FileSystemAccessRuleComparer()
            );

        public static readonly FileSystemAccessRuleComparer FileSystemAccessRuleComparer =
            FileSystemAccessRuleComparerFactory.Value;
    }
}
