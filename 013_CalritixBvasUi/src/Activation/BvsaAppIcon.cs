/*
 * Loads the application icon from the app's pack resources, picking the widest frame in the .ico,
 * and caches it for later calls.
 */
using System;
using System.IO;
using System.Linq;

using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Calritix.Bvas.Ui.Activation;

internal static class BvsaAppIcon
{
	private static ImageSource? largeFrame;

	public static ImageSource? TryLoad()
	{
		// A failed load leaves the cache empty, so the next call tries again from scratch.
		if (largeFrame is not null) return largeFrame;

		try
		{
			var uri = new Uri("pack://application:,,,/Assets/Icons/appico.ico", UriKind.Absolute);
			var decoder = new IconBitmapDecoder(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
			ImageSource? bitmap = decoder.Frames.OrderByDescending(frame => frame.PixelWidth).FirstOrDefault();
			// An icon that yields no frames falls back to loading the same URI as a plain bitmap.
			if (bitmap is null)
			{
				bitmap = new BitmapImage(uri);
			}

			largeFrame = bitmap;
			return largeFrame;
		}
		catch (Exception exception) when (exception is IOException or NotSupportedException or UriFormatException)
		{
			return null;
		}
	}
}
