using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Calritix.Ded.Desktop.Activation;

/// <summary>
/// Loads the application icon once and caches its widest frame.
/// </summary>
internal static class DedAppIcon
{
    private static ImageSource? largeFrame;

    public static ImageSource? TryLoad()
    {
        // Only a successful load is cached; after a failure the next call tries again.
        if (largeFrame is not null) return largeFrame;

        try
        {
            var uri = new Uri("pack://application:,,,/Resources/Icons/appico.ico", UriKind.Absolute);
            var decoder = new IconBitmapDecoder(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            ImageSource? bitmap = decoder.Frames.OrderByDescending(frame => frame.PixelWidth).FirstOrDefault();
            largeFrame = bitmap ?? new BitmapImage(uri);
            return largeFrame;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or UriFormatException or FileFormatException)
        {
            return null;
        }
    }
}
