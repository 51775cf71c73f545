/*
 * Loads the application icon from its pack resource on the first call and keeps the chosen frame
 * in a static field, so later calls return the same ImageSource without decoding again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Calritix.Backup.Ui.Shell;

public static class AppIconImageSource
{
    private static ImageSource? largeFrame;

    public static ImageSource Large()
    {
        if (largeFrame is not null)
        {
            return largeFrame;
        }

        var iconUri = new Uri("pack://application:,,,/Resources/Icons/appico.ico", UriKind.Absolute);
        var decoder = new IconBitmapDecoder(iconUri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Takes the widest frame, e.g. 256 from frames of 16, 32 and 256 px; with no frames it
        // falls back to a BitmapImage of the same URI.
        largeFrame = decoder.Frames.OrderByDescending(frame => frame.PixelWidth).FirstOrDefault()
                     ?? (ImageSource)new BitmapImage(iconUri);
        return largeFrame;
    }
}
