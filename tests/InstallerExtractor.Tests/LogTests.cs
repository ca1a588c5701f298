/*
 * Checks two helpers from the Tools namespace. The ToText extension must describe an exception and
 * each of its inner exceptions. The comparer behind EqualityExtensions must treat access rules as
 * equal only when every part matches.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using InstallerExtractor.Tools;
using Xunit;

namespace InstallerExtractor.Tests
{
    public sealed class LogTests
    {
        [Fact]
        public void ExceptionTextNamesEachExceptionInTheChain()
        {
            Exception caught = null;
            try
            {
                try
                {
                    // This exception becomes the InnerException of the outer one, which gives a
                    // two-level chain.
                    throw new ArgumentException("inner");
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("outer", e);
                }
            }
            catch (Exception e)
            {
                caught = e;
            }

            var text = caught.ToText();

            Assert.Contains("Exception: System.InvalidOperationException", text);
            Assert.Contains("Message: outer", text);
            Assert.Contains("Inner exception: System.ArgumentException", text);
            Assert.Contains("Message: inner", text);
            // Both exceptions are thrown inside this method, so its name is the target site.
            Assert.Contains("Target site: " + nameof(ExceptionTextNamesEachExceptionInTheChain), text);
        }

        [Fact]
        public void AccessRulesAreEqualOnlyWhenEveryPartMatches()
        {
            var users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            // The rules differ only in propagation, so the second assertion isolates that single
            // field.
            FileSystemAccessRule Rule(PropagationFlags propagation) =>
                new FileSystemAccessRule(users, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit, propagation, AccessControlType.Allow);

            Assert.True(EqualityExtensions.FileSystemAccessRuleComparer.Equals(Rule(PropagationFlags.InheritOnly), Rule(PropagationFlags.InheritOnly)));
            Assert.False(EqualityExtensions.FileSystemAccessRuleComparer.Equals(Rule(PropagationFlags.InheritOnly), Rule(PropagationFlags.None)));
        }
    }
}
