/*
 * Turns a bound URL string into a bitmap for WPF image bindings. Anything that isn't a non-blank
 * absolute URI, or that fails while the bitmap is built, yields null. Writes back to the source
 * are ignored.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BeltaVex.Infrastructure.Converters;

/// <summary>URL 문자열 → BitmapImage.</summary>
public sealed class UrlToImageSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-string values and blank strings give null, so the image stays empty instead of
        // throwing.
        if (value is not string url || string.IsNullOrWhiteSpace(url))
            return null;

        // Relative paths such as "img/a.png" fail this absolute-only parse and give null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.Default;
            // Each conversion loads the image fresh rather than reusing a cached bitmap for the
            // same URI.
            image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            return image;
        }
        catch
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
