/*
 * Decides whether the extractor may run by passing one error code through a fixed chain of checks:
 * single instance, signature trust, administrator rights, .NET presence and memory. Each check
 * keeps an error that is already set, so the caller gets the first failure, though later checks
 * may still log their own message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace InstallerExtractor
{
    internal static class LaunchCondition
    {
        public static Runner Validate(WaitHandle mutex, IReadOnlyCollection<string> args,  RunnerOptions options, ExtractorProperties props, out int errorCode)
        {
            errorCode = (int) ExitCode.Ok;

            // Null options or props set RunWithEmptyState, which every later check returns
            // unchanged before touching either argument.
            if (options == null || props == null)
                errorCode = (int) ExitCode.RunWithEmptyState;

            errorCode = CheckInstance( errorCode, mutex, args, options, props );
            errorCode = CheckTrust( errorCode, props );
            errorCode = CheckPrivileges( errorCode, options, props );
            errorCode = CheckDotNet( errorCode, options, props );

            // The Runner is built only on success, since the memory check goes through it.
            var run       = errorCode == 0 ? new Runner( options, args ) : null;
            errorCode = CheckMemory( errorCode, run );

            // With '-checks' the whole chain still runs and errorCode reports its outcome, but no
            // Runner is handed back.
            return ExtractorProperties.IsOnlyChecks( args ) || errorCode != 0 ? null : run;
        }

        private static int CheckMemory(int errorCode, Runner run)
        {
            if( errorCode == (int) ExitCode.RunWithEmptyState ) return errorCode;
            // A null Runner after an earlier failure falls through and keeps that failure.
            // NoMemory is returned only when a Runner existed and its check failed.
            if( run?.CheckMemory() == true ) return errorCode;
            if( errorCode != 0 ) return errorCode;
            
            return (int) ExitCode.NoMemory;
        }

        private static int CheckDotNet(int errorCode, RunnerOptions options, ExtractorProperties props)
        {
            if( errorCode == (int) ExitCode.RunWithEmptyState || props.IsDotNetInstalled ) return errorCode;

            // This is logged even when an earlier check already failed. For example, a non-admin
            // run without .NET logs both messages yet returns NoRightsInstall.
            ExtractorMessages.SendToLog.SendErrorDotNetNotInstalled( props.DotNetVersion,
                                                                     options.ProductName);
            
            if( errorCode != 0 ) return errorCode;

            return (int) ExitCode.DotNetNotInstalled;
        }

        private static int CheckPrivileges(int errorCode, RunnerOptions options, ExtractorProperties props)
        {
            if( errorCode == (int) ExitCode.RunWithEmptyState || props.IsAdmin ) return errorCode;

            ExtractorMessages.SendToLog.SendErrorNoRights( options.ProductName );

            if( errorCode != 0 ) return errorCode;

            return (int) ExitCode.NoRightsInstall;
        }

        private static int CheckTrust(int errorCode, ExtractorProperties props)
        {
            if ( errorCode == (int) ExitCode.RunWithEmptyState || props.InstallerTrustInfo.RunConfirmed ) return errorCode;

            if( errorCode != 0 ) return errorCode;

            return (int) ExitCode.InstallerNotTrusted;
        }

        private static int CheckInstance(int errorCode, WaitHandle mutex, IEnumerable<string> args,
                                         RunnerOptions options, ExtractorProperties props)
        {
            if ( errorCode == (int) ExitCode.RunWithEmptyState ) return errorCode;

            // A zero timeout makes this a non-blocking attempt; false means another holder already
            // has the handle.
            var mutexReleased = mutex.WaitOne( 0, false );

            // Quiet runs carrying the exact '-quiet' flag may proceed alongside another instance.
            // '-q', '-s' or '-silent' get no such allowance, and non-quiet runs never do.
            if ( props.IsQuietMode && !IsUpdateEntity( args ) && !mutexReleased ||
                 !props.IsQuietMode && !mutexReleased )
            {
                ExtractorMessages.SendToLog.SendAttentionAnotherInstance(options.ProductName);
                if (errorCode != 0) return errorCode;
                
                return (int) ExitCode.AlreadyRun;
            }

            return errorCode;
        }

        private static bool IsUpdateEntity( IEnumerable<string> args )
            => args.Any( arg => StringComparer.InvariantCultureIgnoreCase.Equals( arg, "-quiet" ) );
    }
}
