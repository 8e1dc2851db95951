using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>Panorama tiles for the web.</summary>
public sealed class TourExporter : IDisposable
{
    private const int TileSize = 512;

    /// <summary>Cuts the panorama into JPEG tiles under folder/name; tile paths are relative to folder.</summary>
    public List<SceneTile> CreateWebTiles(string panorama, string folder, string name, bool overwrite)
    {
        using var stream = File.OpenRead(panorama);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        Directory.CreateDirectory(Path.Combine(folder, name));
        var tiles = new List<SceneTile>();
        for (var y = 0; y < frame.PixelHeight; y += TileSize)
        {
            for (var x = 0; x < frame.PixelWidth; x += TileSize)
            {
                var relative = Path.Combine(name, $"{y / TileSize}_{x / TileSize}.jpg");
                var target = Path.Combine(folder, relative);
                if (overwrite || !File.Exists(target))
                {
                    var tile = new CroppedBitmap(frame, new Int32Rect(x, y, Math.Min(TileSize, frame.PixelWidth - x), Math.Min(TileSize, frame.PixelHeight - y)));
                    var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
                    // JPEG has no alpha; the tile is drawn without it.
                    encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(tile, PixelFormats.Bgr24, null, 0)));
                    using var output = File.Create(target);
                    encoder.Save(output);
                }
                tiles.Add(new SceneTile { Path = relative });
            }
        }
        return tiles;
    }

    public (int Width, int Height) SceneSize(string panorama)
    {
        using var stream = File.OpenRead(panorama);
        // The size is in the header, so no pixels are decoded.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    /// <summary>True when both panoramas are the same image file content.</summary>
    public bool SameFileContent(string first, string second)
    {
        if (string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase)) return true;
        var a = new FileInfo(first);
        var b = new FileInfo(second);
        if (!a.Exists || !b.Exists || a.Length != b.Length) return false;
        using var left = a.OpenRead();
        using var right = b.OpenRead();
        var bufferA = new byte[81920];
        var bufferB = new byte[81920];
        int read;
        while ((read = left.ReadAtLeast(bufferA, bufferA.Length, false)) > 0)
        {
            right.ReadAtLeast(bufferB, read, false);
            if (!bufferA.AsSpan(0, read).SequenceEqual(bufferB.AsSpan(0, read))) return false;
        }
        return true;
    }

    // Holds nothing to release yet; callers dispose it after each use.
    public void Dispose() { }
}
