/*
 * Stamps a repeated, rotated text mark over images and saves the result, either for one file or
 * for every matching file under a folder tree, keeping relative paths. The image is redrawn onto a
 * new 24-bit RGB bitmap, so any transparency is flattened before saving.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

namespace App.Support;

internal static class ImageWatermark
{
    internal static void SaveWatermarkedImage(string sourcePath, string targetPath)
    {
        using (Image source = System.Drawing.Image.FromFile(sourcePath))
        using (var bitmap = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
        {
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height, System.Drawing.GraphicsUnit.Pixel);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // Size is width/24 pixels clamped to 8..22, then scaled by 1.2: a 1200 px wide
                // image gives 26.4 px, a 120 px wide image gives 9.6 px.
                using var font = new Font(Localization.UiStrings.BZ(), Math.Clamp(bitmap.Width / 24f, 8, 22) * 1.2f, System.Drawing.GraphicsUnit.Pixel);
                using var fill = new SolidBrush(System.Drawing.Color.White);
                using var shadow = new SolidBrush(System.Drawing.Color.FromArgb(90, System.Drawing.Color.Black));
                using StringFormat format = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                var mark = Localization.UiStrings.JG();
                var spacing = Math.Min(bitmap.Width, 420);
                // Rows are ceil(height/160), at least one, each centred in an equal band; columns
                // start half a spacing in and repeat every min(width, 420) px. A 1000x600 image
                // gets 4 rows at y 75, 225, 375, 525 and columns at x 210 and 630.
                for (int y = Math.Max(1, (int)Math.Ceiling(bitmap.Height / 160d)), row = 0; row < y; row++)
                    for (float x = spacing / 2f; x < bitmap.Width; x += spacing)
                    {
                        // Save and Restore around each stamp keep the translate and rotate from
                        // piling up across stamps; the shadow is drawn first, offset by one pixel,
                        // so the white text sits on top.
                        var state = graphics.Save(); graphics.TranslateTransform(x, (row + .5f) * bitmap.Height / y); graphics.RotateTransform(-20);
                        graphics.DrawString(mark, font, shadow, 1, 1, format); graphics.DrawString(mark, font, fill, 0, 0, format); graphics.Restore(state);
                    }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // An extension matching UiStrings.er() in any case saves PNG; every other extension is
            // saved as JPEG at quality 96.
            if (Path.GetExtension(targetPath).Equals(Localization.UiStrings.er(), StringComparison.OrdinalIgnoreCase)) bitmap.Save(targetPath, System.Drawing.Imaging.ImageFormat.Png);
            else { var encoder = ImageCodecInfo.GetImageEncoders().Single(codec => codec.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                using var encoderParameters = new EncoderParameters(1); encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 96L);
                bitmap.Save(targetPath, encoder, encoderParameters); }
        }
    }

    internal static void WatermarkFolder(string sourceFolder, string targetFolder)
    {
        // Extensions are lowercased and compared exactly against three values; files with other
        // extensions are skipped, not copied.
        foreach (var file in Directory.EnumerateFiles(sourceFolder, Localization.UiStrings.Il(), System.IO.SearchOption.AllDirectories))
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            if (extension == Localization.UiStrings.JC() || extension == Localization.UiStrings.Jc() || extension == Localization.UiStrings.er())
                SaveWatermarkedImage(file, Path.Combine(targetFolder, Path.GetRelativePath(sourceFolder, file)));
        }
    }
}
