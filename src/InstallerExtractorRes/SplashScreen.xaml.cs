/*
 * Runs the splash window that shows the product name, a status line and progress. After the first
 * Loaded event, a background thread waits on two manual-reset events. One is a named, system-wide
 * event that another process can set to hide the window; the other is a local event set by
 * ShutDownWindow to close it. Hiding restarts the wait, while closing shuts down the dispatcher,
 * ending the message loop that StartWindow runs. Updates from other threads go through the
 * window's Dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using InstallerExtractor;
using System.Windows.Threading;

namespace InstallerExtractorRes
{
    internal sealed partial class SplashScreen
    {
        /// <summary>
        /// Member order must match the handle array in WaitThread, because the index WaitAny
        /// returns is cast straight to this enum: 0 is the named event and 1 is _finishedWait.
        /// </summary>
        private enum SplashScreenCloseEventsKind
        {
            ExternalEvent,
            InternalEvent
        }

        private bool _isLoaded;
        /// <summary>
        /// This event is manual-reset: once ShutDownWindow sets it, it stays set, so any later wait
        /// ends at once and the window closes.
        /// </summary>
        private readonly EventWaitHandle _finishedWait = new EventWaitHandle( false, EventResetMode.ManualReset );

        /// <summary>
        /// Because the event is named, every process creating an event with this name shares it.
        /// Setting it from outside hides the window instead of closing it.
        /// </summary>
        private readonly EventWaitHandle _closeSplashScreenWindow = new EventWaitHandle( false
                                                                                       , EventResetMode.ManualReset,
                                                                                       "7A30B182-17E4-40FA-A329-0CDBBE68B445");
        public SplashScreen()
        {
            DataContext = this;
            InitializeComponent();
        }

        public bool IsExtracting
        {
            get { return (bool) GetValue(IsExtractingProperty); }
            set { SetValue(IsExtractingProperty, value); }
        }

        public double ExtractionProgress
        {
            get { return (double) GetValue(ExtractionProgressProperty); }
            set { SetValue(ExtractionProgressProperty, value); }
        }

        public string ProcessDefinition
        {
            get { return (string) GetValue(ProcessDefinitionProperty); }
            set { SetValue(ProcessDefinitionProperty, value); }
        }

        internal void InitSplashScreen(string productName)
        {
            // Invoke runs synchronously on the window's thread, so the title, texts and colours
            // are set before this method returns.
            Dispatcher.Invoke(() =>
                              {
                                  Title = ExtractorMessages.Export.WindowDefinition(productName);

                                  StartName.Text = productName;

                                  ProcessDefinition = ExtractorMessages.Get("RunnerSplashScreen", false);

                                  var converter = new System.Windows.Media.BrushConverter();

                                  // A product name containing 'coordinator' in any case picks the
                                  // green animation and background; any other name gets the blue
                                  // ones.
                                  if (productName.IndexOf("coordinator", StringComparison.InvariantCultureIgnoreCase) != -1)
                                  {
                                      Preloader.GifSource = "pack://application:,,,/Resources/Img/green.gif";
                                      StartWindowGrid.Background =
                                          (System.Windows.Media.Brush) converter.ConvertFrom("#239B69");
                                  }
                                  else
                                  {
                                      Preloader.GifSource = "pack://application:,,,/Resources/Img/blue.gif";
                                      StartWindowGrid.Background =
                                          (System.Windows.Media.Brush) converter.ConvertFrom("#0093C4");
                                  }
                              } );
        }

        internal void StartWindow()
        {
            if (!IsActive)
            {
                Show();
                Activate();
            }

            // Runs the dispatcher loop on the calling thread and blocks until SplashScreen_Closed
            // calls InvokeShutdown. InvalidOperationException from Run is passed to SkipErrors.
            ExtractorTools.SkipErrors<InvalidOperationException>( Dispatcher.Run );
        }

        internal void SetProcessDefinition(CurrentProcessEventArgs args, bool showWindow = true)
        {
            // The update is skipped when there is no dispatcher or its thread has ended, since
            // nothing would process queued work.
            if( Dispatcher?.Thread.IsAlive != true ) return;

            // Queues the update without waiting. Blank text keeps the previous status, progress is
            // always replaced, and the window is reshown only when showWindow is true and the step
            // is not a long operation.
            Dispatcher.BeginInvoke( ( Action ) ( () =>
                                                 {
                                                     if( args.ProcessDefinition.IsNotNullOrWhiteSpace() )
                                                         ProcessDefinition = args.ProcessDefinition;

                                                     ExtractionProgress = args.Progress;

                                                     if( !showWindow || args.LongOperation ) return;

                                                     Show();
                                                     Activate();
                                                 } ) );
        }

        internal void ShutDownWindow()
        {
            // This only signals the waiting thread; the actual Close happens on the dispatcher in
            // WaitThread.
            _finishedWait?.Set();
        }
        
        

        private void RunWaitCloseEvents()
        {
            try
            {
                // Each call starts a new thread, so after every hide a fresh waiter takes over
                // from the finished one.
                var waitThread = new Thread( WaitThread );

                waitThread.Start();
            }
            catch ( Exception ex )
            {
                ex.HandleException( ExtractorMessages.Get("SplashScreenSplashScreen_LoadedException") );
            }
        }

        private async void WaitThread()
        {
            // The default is InternalEvent, so if the wait throws, the window is closed rather
            // than left open.
            var closeEvent = SplashScreenCloseEventsKind.InternalEvent;

            try
            {
                // The named event is manual-reset, so without this reset a signal that already hid
                // the window would end the next wait at once and hide it again in a loop.
                _closeSplashScreenWindow.Reset();

                closeEvent = (SplashScreenCloseEventsKind) WaitHandle.WaitAny(
                                                                             new WaitHandle[]
                                                                             {
                                                                                 _closeSplashScreenWindow,
                                                                                 _finishedWait
                                                                             }
                                                                           );
            }
            catch ( Exception ex )
            {
                ex.HandleException( ExtractorMessages.Get("SplashScreenWaitThreadException") );
            }

            switch ( closeEvent )
            {
                case SplashScreenCloseEventsKind.ExternalEvent:
                    // Waits for the hide to complete on the dispatcher before starting the next
                    // waiter.
                    await Dispatcher.BeginInvoke( new Action( this.Hide ) );
                    RunWaitCloseEvents();
                    break;

                case SplashScreenCloseEventsKind.InternalEvent:
                    Dispatcher.Invoke(new Action( Close ));
                    break;

                default:
                    throw new ArgumentOutOfRangeException( nameof(closeEvent) );
            }
        }

        private void SplashScreen_Loaded(object sender, RoutedEventArgs e)
        {
            if ( _isLoaded )
            {
                // A repeated Loaded only logs, so no second waiter thread starts alongside the
                // first.
                ExtractorMessages.Log( "SplashScreenShowException" );
                return;
            }
            _isLoaded = true;
            ExtractorMessages.Log("SplashScreenSplashScreen_Loaded");

            RunWaitCloseEvents();
        }

        /// <summary>
        /// The default text is read once, when the type initialises. The change callback mirrors
        /// every new value into StartDesc and writes it to the log.
        /// </summary>
        public static readonly DependencyProperty ProcessDefinitionProperty = DependencyProperty.Register
        (
            "ProcessDefinition"
          , typeof(string)
          , typeof(SplashScreen)
          , new PropertyMetadata(ExtractorMessages.Get("RunnerSplashScreen", false),
                                 (sender, args) =>
                                 {
                                     if ( !( sender is SplashScreen window ) ) return;

                                     window.StartDesc.Text = args.NewValue?.ToString();

                                     LogWrapper.WriteLine($"{nameof( ProcessDefinition )}: {args.NewValue}");
                                 }
                                )
        );

        public static readonly DependencyProperty IsExtractingProperty = DependencyProperty.Register
        (
            nameof(IsExtracting)
          , typeof( bool )
          , typeof( SplashScreen ),
            new PropertyMetadata( default(bool) )
        );

        public static readonly DependencyProperty ExtractionProgressProperty = DependencyProperty.Register
        (
            nameof(ExtractionProgress)
          , typeof( double )
          , typeof( SplashScreen )
          , new PropertyMetadata( default(double) )
        );

        private void SplashScreen_Closed(object sender, EventArgs e)
        {
            ExtractorMessages.Log("SplashScreenSplashScreen_Closed");
            // Ends the loop started in StartWindow so that thread can return.
            this.Dispatcher.InvokeShutdown();
            ExtractorMessages.Log("SplashScreenSplashScreen_Closed_InvokeShutdown");
        }
    }
}
