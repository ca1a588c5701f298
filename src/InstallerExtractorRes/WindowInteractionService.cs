/*
 * Connects a Runner to the splash window: it subscribes to the runner's start, progress and
 * shutdown events on construction and unsubscribes in Dispose. The window is created on the first
 * start event unless quiet mode is on. In quiet mode it stays null, and every later
 * null-conditional call does nothing. The static Invoke helpers run actions on STA threads, which
 * WPF windows need.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InstallerExtractor;

namespace InstallerExtractorRes
{
    internal sealed class WindowInteractionService: IDisposable
    {
        private readonly Runner _runner;
        private SplashScreen _splashWindow;

        public WindowInteractionService( Runner runner )
        {
            _runner = runner;
            SubscribeEvents();
        }

        private SplashScreen CreateWindow()
        {
            // Returns the existing window, or null in quiet mode, so at most one window is made.
            if ( _splashWindow != null || ExtractorTools.Properties.IsQuietMode ) return _splashWindow;
            
            return new SplashScreen();
        }

        private void ShowWindow()
        {
            ExtractorMessages.Log( "RunnerShowWindow" );

            // Sets the initial status without showing the window. StartWindow then shows it and
            // blocks this thread in the dispatcher loop until the window closes.
            UpdateProcess( new CurrentProcessEventArgs( ExtractorMessages.Get( "RunnerSplashScreen", false ) ),false );
            _splashWindow?.StartWindow();
        }

        private void UpdateProcess(CurrentProcessEventArgs args, bool showWindow)
        {
            _splashWindow?.SetProcessDefinition( args, showWindow );
        }

        private void CloseWindow()
        {
            ExtractorMessages.Log( "SplashScreenClose" );

            _splashWindow?.ShutDownWindow();
        }

        /// <summary>
        /// The event argument is the product name. This handler does not return until the window
        /// closes, because ShowWindow enters StartWindow's loop.
        /// </summary>
        private void RunnerOnStartEvent(object sender, string eventArgs)
        {
            _splashWindow = _splashWindow ?? CreateWindow();
            _splashWindow?.InitSplashScreen( eventArgs );

            ShowWindow();
        }

        private void RunnerOnCurrentProcessEvent(object sender, CurrentProcessEventArgs eventArgs)
        {
            UpdateProcess( eventArgs, !ExtractorTools.Properties.IsQuietMode );
        }

        private void RunnerOnShutDownEvent(object sender, EventArgs eventArgs)
        {
            CloseWindow();
        }

        private void SubscribeEvents()
        {
            if( _runner == null ) return;

            _runner.StartEvent += RunnerOnStartEvent;
            _runner.CurrentProcessEvent += RunnerOnCurrentProcessEvent;
            _runner.ShutDownEvent += RunnerOnShutDownEvent;
        }

        private void UnsubscribeEvents()
        {
            if ( _runner == null ) return;

            _runner.StartEvent -= RunnerOnStartEvent;
            _runner.CurrentProcessEvent -= RunnerOnCurrentProcessEvent;
            _runner.ShutDownEvent -= RunnerOnShutDownEvent;
        }

        internal static async Task InvokeAsync( Action eventAction, bool background = true )
        {
            await InternalInvoke( eventAction, background );
        }

        internal static void Invoke(Action eventAction, bool background = false)
        {
            InternalInvoke( eventAction, background ).GetAwaiter().GetResult();
        }

        private static Task InternalInvoke(Action eventAction, bool background = false, CancellationToken ct = default )
        {
            return new TaskFactory( ct ).StartNew( () =>
            {
                // The task completes as soon as the thread starts, not when eventAction finishes,
                // so Invoke waits only for the start.
                var thread = new Thread( eventAction.Invoke )
                             {
                                 IsBackground = background
                             };

                // STA apartment state is needed to host WPF windows. IsBackground decides whether
                // the thread keeps the process alive: Invoke defaults to foreground threads,
                // InvokeAsync to background ones.
                thread.SetApartmentState( ApartmentState.STA );

                thread.Start();
            }, ct );
        }

        public void Dispose()
        {
            UnsubscribeEvents();
        }
    }
}
