/*
 * Gathers, once per process, the facts the launcher checks before running: whether only checks
 * were asked for, whether a silent flag applies, whether the user is an administrator, the result
 * of verifying the running executable's embedded signature, and whether .NET Framework 4.5 or
 * later is present. One shared instance is exposed through Value. Its setters are private, so
 * every property keeps its default (false or null) until ParseCmd fills it. ParseCmd must
 * therefore run before LaunchCondition.Validate reads the instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using InstallerExtractor.PInvokeImplementation;
using InstallerExtractor.PInvokeImplementation.Definitions.WinTrust;
using Microsoft.Win32;

namespace InstallerExtractor
{
    internal sealed class ExtractorProperties : ICloneable
    {
        /// <summary>
        /// The constructor is private, so instances come only from the lazy factory below or from
        /// Clone.
        /// </summary>
        private ExtractorProperties()
        {
        }

        public VerifyTrustResult InstallerTrustInfo { get; private set; }

        public bool IsQuietMode { get; private set; }

        public bool IsAdmin { get; private set; }

        public bool IsDotNetInstalled { get; private set; }

        public bool IsTestChecksRun { get; private set; }

        public string DotNetVersion { get; private set; }



        public void ParseCmd(IReadOnlyCollection<string> args)
        {
            IsTestChecksRun = IsOnlyChecks( args );

            IsQuietMode = CheckIsQuietMode( args );

            IsAdmin = CheckIsAdmin();

            InstallerTrustInfo = CheckIsTrust();
            
            IsDotNetInstalled = Check45PlusFromRegistry( out string dotNetVersion );
            DotNetVersion = dotNetVersion;
        }

        private static VerifyTrustResult CheckIsTrust()
        {
            ExtractorMessages.SendToLog.LogCheckProcessStarted("InstallerTrustInfo" );
            // Verifies the executable of the current process. If the main module is unavailable,
            // the path passed is null and the outcome rests on VerifyEmbeddedSignature.
            return ProcessWinTrust.VerifyEmbeddedSignature( Process.GetCurrentProcess().MainModule?.FileName, true );
        }

        internal static bool IsOnlyChecks( IEnumerable<string> args )
        {
            // Matches the whole argument ignoring case, so '-CHECKS' counts but '/checks' does
            // not. The method is internal because LaunchCondition also calls it on the raw
            // arguments.
            var result = args.Any( arg => StringComparer.InvariantCultureIgnoreCase.Equals( arg, "-checks" ) );

            if ( result )
                LogWrapper.WriteLine( "'-checks'..." );

            return result;
        }

        private static bool CheckIsQuietMode( IEnumerable<string> args )
        {
            ExtractorMessages.SendToLog.LogCheckProcessStarted( "IsQuietMode" );

            // Quiet mode needs both a silent flag and an interactive session. When
            // Environment.UserInteractive is false, the result is false even with '-s' given.
            var isTestMode = !Environment.UserInteractive;

            string[] silentModes =
                   {
                       "-q",
                       "-s",
                       "-quiet",
                       "-silent"
                   };

            // Example: args {'-S'} in an interactive session give true, while empty args give
            // false.
            return args.Any( arg => silentModes.Any( flag => StringComparer.InvariantCultureIgnoreCase.Equals( arg,
                                                                                                              flag ) )
                          )
                && !isTestMode;
        }

        private static bool Check45PlusFromRegistry(out string version)
        {
            ExtractorMessages.SendToLog.LogCheckProcessStarted( "IsDotNetInstalled" );

            var isDetected = false;
            var dotNetVersion = string.Empty;

            using ( var ndpKey = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\" ) )
            {
                if ( ndpKey?.GetValue( "Release" ) != null )
                {
                    // A present Release value is unboxed to int and mapped to the highest version
                    // whose threshold it reaches.
                    isDetected = CheckFor45PlusVersion( (int)ndpKey.GetValue( "Release" ), out dotNetVersion );
                }
            }

            // The out text is a message, not a bare version: Release 528040 passes '4.8 or later'
            // with true, and a missing key passes the fixed '4.5' with false.
            version = ExtractorMessages.Export.DotNetDetectedMessage( isDetected ? dotNetVersion : "4.5", isDetected );

            return isDetected;
        }

        /// <summary>
        /// Thresholds are tested from highest to lowest, so the first match is the newest version
        /// reached; reordering them would report an older one. Example: 461310 fails 461808 but
        /// passes 461308, giving '4.7.1 or later'.
        /// </summary>
        private static bool CheckFor45PlusVersion(int releaseKey, out string version)
        {
            if ( releaseKey >= 533320 )
            {
                version = "4.8.1 or later";
                return true;
            }

            if ( releaseKey >= 528040 )
            {
                version = "4.8 or later";
                return true;
            }

            if ( releaseKey >= 461808 )
            {
                version = "4.7.2 or later";
                return true;
            }

            if ( releaseKey >= 461308 )
            {
                version = "4.7.1 or later";
                return true;
            }

            if ( releaseKey >= 460798)
            {
                version = "4.7 or later";
                return true;
            }

            if ( releaseKey >= 394802 )
            {
                version = "4.6.2 or later";
                return true;
            }

            if ( releaseKey >= 394254 )
            {
                version = "4.6.1 or later";
                return true;
            }


            if ( releaseKey >= 393295 )
            {
                version = "4.6 or later";
                return true;
            }

            if ( releaseKey >= 379893 )
            {
                version = "4.5.2 or later";
                return true;
            }

            if ( releaseKey >= 378675 )
            {
                version = "4.5.1 or later";
                return true;
            }

            if ( releaseKey >= 378389 )
            {
                version = "4.5 or later";
                return true;
            }
            // This code should never execute. A non-null release key should mean
            // that 4.5 or later is installed.

            version = "No 4.5 or later version detected";
            return false;
        }

        private static bool CheckIsAdmin()
        {
            ExtractorMessages.SendToLog.LogCheckProcessStarted( "IsAdmin" );

            // Checks membership in the built-in Administrators role through the current token.
            // Under UAC, a non-elevated process gets false here even for an administrator account.
            using ( var identity = WindowsIdentity.GetCurrent() )
            {
                var principal = new WindowsPrincipal( identity );

                return principal.IsInRole( WindowsBuiltInRole.Administrator );
            }
        }

        /// <summary>
        /// The Lazy is declared before Value, so static initialisation creates it first. Value
        /// reads it during type initialisation, so the instance exists as soon as the class is
        /// first used, and every caller of Value shares it.
        /// </summary>
        private static Lazy<ExtractorProperties> PropertiesFactory { get; } =
            new Lazy<ExtractorProperties>(() => new ExtractorProperties() );
        public static readonly ExtractorProperties Value = PropertiesFactory.Value;

        /// <summary>
        /// Returns a separate snapshot of five properties; IsTestChecksRun is not copied and stays
        /// false in the copy.
        /// </summary>
        public object Clone()
        {
            return new ExtractorProperties()
                   {
                       IsQuietMode = IsQuietMode,
                       IsAdmin = IsAdmin,
                       IsDotNetInstalled = IsDotNetInstalled,
                       DotNetVersion = DotNetVersion,
                       InstallerTrustInfo = InstallerTrustInfo
                   };
        }
    }
}
