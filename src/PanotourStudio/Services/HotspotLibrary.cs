using PanotourStudio.Models;

namespace PanotourStudio.Services;

public static class HotspotLibrary
{
    /// <summary>
    /// Checks a binary glTF header: the "glTF" magic, container version 2 and a declared length
    /// equal to the file's own.
    /// </summary>
    public static void ValidateGlb(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[12];
        if (stream.ReadAtLeast(header, 12, false) < 12 || BitConverter.ToUInt32(header, 0) != 0x46546C67)
            throw new IOException("不是有效的 GLB 文件：" + path);
        if (BitConverter.ToUInt32(header, 4) != 2)
            throw new IOException("仅支持 glTF 2.0 的 GLB 文件：" + path);
        if (BitConverter.ToUInt32(header, 8) != stream.Length)
            throw new IOException("GLB 文件长度与文件头不符：" + path);
    }

    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif"];
    // Formats that can carry an alpha channel; a PNG counts only when its header declares one.
    private static readonly string[] AlphaExtensions = [".gif", ".webp", ".webm", ".mov"];

    /// <summary>
    /// Gives the element the content defaults of its new type. Identity, position, corners,
    /// clickable area and the icon and title style stay.
    /// </summary>
    public static void ResetContent(SceneElement element, SceneElementType type)
    {
        var defaults = new SceneElement();
        element.Type = type;
        element.Text = defaults.Text;
        element.RichText = defaults.RichText;
        element.Languages = defaults.Languages;
        element.Url = defaults.Url;
        element.OpenInNewWindow = defaults.OpenInNewWindow;
        element.LinkWindowPixels = defaults.LinkWindowPixels;
        element.LinkWindowWidth = defaults.LinkWindowWidth;
        element.LinkWindowHeight = defaults.LinkWindowHeight;
        element.TargetSceneId = defaults.TargetSceneId;
        element.SwitchType = defaults.SwitchType;
        // Null for every type but Video, which starts from its local source.
        element.VideoUseNetwork = type == SceneElementType.Video ? false : null;
        element.SourcePath = defaults.SourcePath;
        element.Assets = defaults.Assets;
        element.ContentWidth = defaults.ContentWidth;
        element.ContentHeight = defaults.ContentHeight;
        element.ContentAspectLocked = defaults.ContentAspectLocked;
        element.FrameStart = defaults.FrameStart;
        element.FrameRate = defaults.FrameRate;
        element.FrameAutoPlay = defaults.FrameAutoPlay;
        element.ModelYaw = defaults.ModelYaw;
        element.ModelPitch = defaults.ModelPitch;
        element.ModelLight = defaults.ModelLight;
        element.ModelBackgroundColor = defaults.ModelBackgroundColor;
        element.ModelTransparent = defaults.ModelTransparent;
        element.ModelAutoRotate = defaults.ModelAutoRotate;
        element.MediaVolume = defaults.MediaVolume;
        element.MediaLoop = defaults.MediaLoop;
        element.PauseOtherMedia = defaults.PauseOtherMedia;
        element.MediaStart = defaults.MediaStart;
        element.VideoPoster = defaults.VideoPoster;
        element.ChromaEnabled = defaults.ChromaEnabled;
        element.ChromaKeyColor = defaults.ChromaKeyColor;
        element.ChromaTolerance = defaults.ChromaTolerance;
        element.ChromaSoftness = defaults.ChromaSoftness;
        element.Subtitles = defaults.Subtitles;
    }

    /// <summary>
    /// Gives the page the content defaults of its new kind, the same ones a new page of that kind
    /// gets; name, placement and text style stay.
    /// </summary>
    public static void ResetContent(PageElement page, PageElementKind kind)
    {
        var defaults = new PageElement();
        page.Kind = kind;
        page.WebSourceKind = defaults.WebSourceKind;
        page.Source = defaults.Source;
        page.AudioSource = defaults.AudioSource;
        page.Image = defaults.Image;
        page.Frames = defaults.Frames;
        page.FrameIndex = defaults.FrameIndex;
        page.FrameStart = defaults.FrameStart;
        page.FrameRate = defaults.FrameRate;
        page.FrameAutoPlay = kind == PageElementKind.Frames;
        page.GalleryItems = defaults.GalleryItems;
        page.Text = kind is PageElementKind.Text or PageElementKind.Image ? Localization.UiStrings.Y() : "";
        page.ImageText = defaults.ImageText;
        page.RichText = defaults.RichText;
        page.Subtitles = defaults.Subtitles;
        page.FitMediaOnLoad = defaults.FitMediaOnLoad;
        page.LockAspect = kind == PageElementKind.DigitalHuman;
        page.ChromaEnabled = kind == PageElementKind.DigitalHuman;
        page.ChromaColor = defaults.ChromaColor;
        page.ChromaTolerance = defaults.ChromaTolerance;
        page.ChromaSoftness = defaults.ChromaSoftness;
        page.AutoPlay = defaults.AutoPlay;
        page.Loop = defaults.Loop;
        page.PlaySound = defaults.PlaySound;
        page.ClickToExpand = defaults.ClickToExpand;
        page.ModelYaw = defaults.ModelYaw;
        page.ModelPitch = defaults.ModelPitch;
        page.ModelLight = defaults.ModelLight;
        page.ModelBackground = kind switch { PageElementKind.Model3D => "#101623", PageElementKind.Movable => "#00000000", _ => defaults.ModelBackground };
        page.ModelTransparent = defaults.ModelTransparent;
        page.ModelAutoRotate = defaults.ModelAutoRotate;
        page.WebRootPath = defaults.WebRootPath;
        page.WebOpenMode = defaults.WebOpenMode;
        page.WebPopupWindow = defaults.WebPopupWindow;
        page.WebDesktopPixels = defaults.WebDesktopPixels;
        page.WebDesktopWidth = defaults.WebDesktopWidth;
        page.WebDesktopHeight = defaults.WebDesktopHeight;
        page.WebMobilePixels = defaults.WebMobilePixels;
        page.WebMobileWidth = defaults.WebMobileWidth;
        page.WebMobileHeight = defaults.WebMobileHeight;
        page.WebPauseMusic = defaults.WebPauseMusic;
    }

    /// <summary>The open-file filter for the source of an element of the given type.</summary>
    public static string AssetFilter(SceneElementType type) => (type switch
    {
        SceneElementType.Video => Strings.Get("VideoFiles"),
        SceneElementType.Audio => Strings.Get("AudioFiles"),
        SceneElementType.Model3D => Strings.Get("ModelFiles"),
        SceneElementType.Link => Localization.UiStrings.WebPageFileFilter(),
        SceneElementType.Mix => Strings.Get("ImageFiles") + "|" + Strings.Get("VideoFiles"),
        _ => Strings.Get("ImageFiles")
    }) + "|" + Strings.Get("AllFiles");

    public static bool IsImage(string path) => !string.IsNullOrWhiteSpace(path) && ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Whether the file can show through: a PNG with an alpha channel or transparency chunk, or a format that carries alpha.</summary>
    public static bool IsTransparent(string path)
    {
        var extension = Path.GetExtension(path ?? "").ToLowerInvariant();
        if (AlphaExtensions.Contains(extension)) return true;
        if (extension != ".png" || !File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        var header = new byte[4096];
        var count = stream.ReadAtLeast(header, header.Length, false);
        // Colour types 4 and 6 have alpha; a tRNS chunk comes before the image data, so the first
        // kilobytes hold it when there is one.
        return count >= 26 && (header[25] is 4 or 6 || System.Text.Encoding.ASCII.GetString(header, 0, count).Contains("tRNS", StringComparison.Ordinal));
    }

    /// <summary>The name an existing picture is known by in the icon styles; null when there is no file.</summary>
    public static string? AssetName(string path) => File.Exists(path) ? Path.GetFileNameWithoutExtension(path) : null;

    /// <summary>Sorts paths with their numbers compared as numbers, so img2 comes before img10.</summary>
    public static IEnumerable<string> NaturalOrder(IEnumerable<string> paths) => paths.OrderBy(path => path, Comparer<string>.Create(CompareNatural));

    private static int CompareNatural(string left, string right)
    {
        int i = 0, j = 0;
        while (i < left.Length && j < right.Length)
        {
            if (char.IsAsciiDigit(left[i]) && char.IsAsciiDigit(right[j]))
            {
                int startLeft = i, startRight = j;
                while (i < left.Length && char.IsAsciiDigit(left[i])) i++;
                while (j < right.Length && char.IsAsciiDigit(right[j])) j++;
                // Leading zeros do not count: the longer run without them is the larger number.
                var a = left[startLeft..i].TrimStart('0');
                var b = right[startRight..j].TrimStart('0');
                var result = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                if (result != 0) return result;
                continue;
            }
            var letters = char.ToUpperInvariant(left[i]).CompareTo(char.ToUpperInvariant(right[j]));
            if (letters != 0) return letters;
            i++;
            j++;
        }
        return (left.Length - i).CompareTo(right.Length - j);
    }

    /// <summary>Copies a picked file into the project's own files and returns the path to store.</summary>
    public static Task<string> PackageFileAsync(TourProject project, string path) => Task.Run(() => TourProjectFile.PackageFile(project, path));

    /// <summary>Adds a picture to the project's user icons; anything but an existing picture is refused.</summary>
    public static void SetUserIcon(TourProject project, string path)
    {
        if (!IsImage(path) || !File.Exists(path)) throw new ArgumentException("只能使用已有的图片作为图标：" + path, nameof(path));
        var full = Path.GetFullPath(path);
        if (!project.UserHotspotIcons.Contains(full, StringComparer.OrdinalIgnoreCase)) project.UserHotspotIcons.Add(full);
    }

    /// <summary>Copies the user icon of that id (its name) into the project's own files, so the tour carries it, and returns the path stored.</summary>
    public static async Task<string> ApplyIconAsync(TourProject project, string iconId)
    {
        var path = project.UserHotspotIcons.FirstOrDefault(icon => Path.GetFileNameWithoutExtension(icon) == iconId)
            ?? throw new ArgumentException("找不到图标：" + iconId, nameof(iconId));
        if (!File.Exists(path)) throw new FileNotFoundException("图标文件不存在：" + path, path);
        return await PackageFileAsync(project, path);
    }

    /// <summary>Gives every hotspot asset without an id a new one, so references to it stay stable.</summary>
    public static void EnsureAssetIds(TourProject project)
    {
        foreach (var asset in project.Scenes.SelectMany(scene => scene.Elements).SelectMany(element => element.Assets))
            if (string.IsNullOrWhiteSpace(asset.Id)) asset.Id = Guid.NewGuid().ToString("N");
    }

    /// <summary>Whether the element shows a raster picture as its content.</summary>
    public static bool ShowsRasterImage(SceneElement element) => IsImage(element.Url);
}
