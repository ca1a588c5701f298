/*
 * Setting GifSource stops the timer, decodes the GIF, shows frame zero and restarts the timer.
 * Each tick then advances one frame, wrapping back to the first. The timer runs on the control's
 * dispatcher, so frames change on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace InstallerExtractorRes
{
    /// <summary>
    /// Shows the frames of the GIF named by GifSource one after another, looping, until its
    /// window's dispatcher shuts down.
    /// </summary>
    internal sealed class GifImage : Image
    {
        private readonly DispatcherTimer _timer;
        private BitmapDecoder _decoder;
        private int _frameIndex;

        public GifImage()
        {
            // Every frame is shown for a fixed 100 ms, whatever delays the GIF itself stores.
            _timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
                     {
                         Interval = TimeSpan.FromMilliseconds(100)
                     };
            _timer.Tick += NextFrame;
        }

        public string GifSource
        {
            get { return (string) GetValue(GifSourceProperty); }
            set { SetValue(GifSourceProperty, value); }
        }

        public static readonly DependencyProperty GifSourceProperty = DependencyProperty.Register
        (
            nameof(GifSource)
          , typeof(string)
          , typeof(GifImage)
          , new PropertyMetadata(null, (sender, args) => ((GifImage) sender).Load((string) args.NewValue))
        );

        private void Load(string source)
        {
            _timer.Stop();
            _decoder = new GifBitmapDecoder(new Uri(source, UriKind.RelativeOrAbsolute),
                                            BitmapCreateOptions.PreservePixelFormat,
                                            BitmapCacheOption.Default);
            _frameIndex = 0;
            Source = _decoder.Frames[_frameIndex];
            _timer.Start();
        }

        private void NextFrame(object sender, EventArgs e)
        {
            // With 4 frames, index 3 becomes (3 + 1) % 4 = 0.
            _frameIndex = (_frameIndex + 1) % _decoder.Frames.Count;
            Source = _decoder.Frames[_frameIndex];
        }
    }
}
