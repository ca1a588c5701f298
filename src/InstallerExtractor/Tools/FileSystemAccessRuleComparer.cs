/*
 * Compares access rules field by field, for use wherever rules are matched by equality or by hash.
 */
using System.Collections.Generic;
using System.Security.AccessControl;

namespace InstallerExtractor.Tools
{
    /// <summary>
    /// Two rules are equal when identity, rights, inheritance, propagation and access type all match.
    /// </summary>
    internal sealed class FileSystemAccessRuleComparer : IEqualityComparer<AuthorizationRule>
    {
        public bool Equals(AuthorizationRule x, AuthorizationRule y)
        {
            // This also makes two nulls equal; a single null fails the type tests below.
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            // A rule that is not a FileSystemAccessRule never equals any other instance.
            return x is FileSystemAccessRule left
                && y is FileSystemAccessRule right
                && left.IdentityReference == right.IdentityReference
                && left.FileSystemRights == right.FileSystemRights
                && left.InheritanceFlags == right.InheritanceFlags
                && left.PropagationFlags == right.PropagationFlags
                && left.AccessControlType == right.AccessControlType;
        }

        public int GetHashCode(AuthorizationRule rule)
        {
            // Hashes the identity only, so equal rules hash alike, while rules for one account
            // that differ in rights share a hash.
            return rule?.IdentityReference.GetHashCode() ?? 0;
        }
    }
}
