/*
 * Validates image files by decoding them fully with WPF, and for panoramas also requires exactly
 * one frame and a 2:1 size.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PanotourStudio.Services;

public static class PanoramaInput
{
    /// <summary>Validates image container, pixel format, and a complete decode pass.</summary>
    public static void ValidateFile(string path, bool panorama = true)
    {
        using var stream = File.OpenRead(path);
        // OnLoad caching reads the whole image before the stream is closed.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (panorama && decoder.Frames.Count != 1) throw new InvalidDataException(Localization.UiStrings.JE());
        var frame = decoder.Frames[0]; if (panorama) ValidateSize(frame.PixelWidth, frame.PixelHeight);
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0); var stride = checked(frame.PixelWidth * 4); var row = new byte[stride];
        // Copying every row as Bgra32 forces a full decode, so damaged data throws here; the
        // checked stride throws OverflowException on huge widths.
        for (var y = 0; y < frame.PixelHeight; y++) converted.CopyPixels(new Int32Rect(0, y, frame.PixelWidth, 1), row, stride, 0);
    }

    public static void ValidateSize(int width, int height)
    {
        // The long cast keeps 2*height from overflowing: 4096x2048 passes, while 4000x2048 and any
        // height below 2 fail.
        if (height < 2 || width != (long)height * 2) throw new InvalidDataException($"{Localization.UiStrings.Je()}{width}{Localization.UiStrings.JF()}{height}{Localization.UiStrings.Jf()}");
    }
}
