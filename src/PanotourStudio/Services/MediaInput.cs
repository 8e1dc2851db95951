/*
 * Checks that user-chosen media files are acceptable before use, throwing ArgumentException,
 * InvalidDataException or FileNotFoundException when not and returning quietly when they pass.
 * File is the single check; the other methods turn a page, a hotspot, a set of changed fields or a
 * dialog pick into a kind string and call it, so every path meets the same extension, existence,
 * size and content tests. The three static lists are shared by all of them.
 */
using System.IO;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

public static class MediaInput
{
    static readonly string[] image = [Localization.UiStrings.JC(), Localization.UiStrings.Jc(), Localization.UiStrings.er(), Localization.UiStrings.JD(), Localization.UiStrings.iH(), Localization.UiStrings.Jd()];
    static readonly string[] video = [Localization.UiStrings.il(), Localization.UiStrings.iM(), Localization.UiStrings.im(), Localization.UiStrings.ip()];
    static readonly string[] audio = [Localization.UiStrings.io(), Localization.UiStrings.iN(), Localization.UiStrings.iO(), Localization.UiStrings.@in(), Localization.UiStrings.iP(), Localization.UiStrings.iQ()];

    public static void File(string path, string kind)
    {
        // A null or whitespace path returns at once, so an unset source passes.
        if (string.IsNullOrWhiteSpace(path)) return;
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Kind picks the allowed extensions; two kinds extend a base list by one extension, and an
        // unknown kind throws ArgumentException.
        var allowed = kind switch
        {
            _ when kind == Localization.UiStrings.bw() => image,
            _ when kind == Localization.UiStrings.iE() => video,
            _ when kind == Localization.UiStrings.ie() => audio,
            _ when kind == Localization.UiStrings.iF() => [.. video, Localization.UiStrings.iH()],
            _ when kind == Localization.UiStrings.iG() => [.. image, Localization.UiStrings.ih()],
            _ when kind == Localization.UiStrings.@if() => [Localization.UiStrings.ih()],
            _ when kind == Localization.UiStrings.ig() => [Localization.UiStrings.iI(), Localization.UiStrings.ii()],
            _ => throw new ArgumentException(Localization.UiStrings.iJ())
        };
        if (!allowed.Contains(extension))
            throw new InvalidDataException(Localization.UiStrings.ij() + string.Join(Localization.UiStrings.iK(), allowed));
        if (!System.IO.File.Exists(path)) throw new FileNotFoundException(Localization.UiStrings.ik() + path);
        if (new FileInfo(path).Length == 0) throw new InvalidDataException(Localization.UiStrings.iL());
        // Content checks go in order: the ih extension goes to HotspotLibrary.ValidateGlb,
        // image-list extensions get a full decode through PanoramaInput.ValidateFile without the
        // 2:1 rule, kind ig then returns unchecked, and anything left has its leading bytes
        // tested.
        if (extension == Localization.UiStrings.ih()) { HotspotLibrary.ValidateGlb(path); return; }
        if (image.Contains(extension)) { PanoramaInput.ValidateFile(path, false); return; }
        if (kind == Localization.UiStrings.ig()) return;
        using var stream = System.IO.File.OpenRead(path);
        var header = new byte[32];
        var count = stream.Read(header);
        // Each extension has its own signature test on up to 32 bytes, and extensions without a
        // case fail. The two byte-sync tests need byte 0 to be 255 and a masked byte 1 to match:
        // 251 & 0xE0 = 224 passes the first, while 242 & 0xF6 = 242 fails the second because bits
        // 0x06 must be clear.
        var valid = extension switch
        {
            _ when extension == Localization.UiStrings.il() || extension == Localization.UiStrings.@in() || extension == Localization.UiStrings.iM() => Has(4, Localization.UiStrings.iq()),
            _ when extension == Localization.UiStrings.im() => Has(4, Localization.UiStrings.iq()) || Has(4, Localization.UiStrings.iR()) || Has(4, Localization.UiStrings.ir()) || Has(4, Localization.UiStrings.iS()),
            _ when extension == Localization.UiStrings.ip() => count >= 4 && header[0] == 26 && header[1] == 69 && header[2] == 223 && header[3] == 163,
            _ when extension == Localization.UiStrings.iN() => Has(0, Localization.UiStrings.@is()) && Has(8, Localization.UiStrings.iT()),
            _ when extension == Localization.UiStrings.iO() => Has(0, Localization.UiStrings.it()),
            _ when extension == Localization.UiStrings.iQ() => Has(0, Localization.UiStrings.iU()),
            _ when extension == Localization.UiStrings.io() => Has(0, Localization.UiStrings.iu()) || count >= 2 && header[0] == 255 && (header[1] & 0xe0) == 224,
            _ when extension == Localization.UiStrings.iP() => Has(0, Localization.UiStrings.iV()) || count >= 2 && header[0] == 255 && (header[1] & 0xf6) == 240,
            _ => false
        };
        if (!valid) throw new InvalidDataException(Localization.UiStrings.iv());
        // Compares ASCII text at a byte offset and returns false instead of throwing when the
        // bytes read are too few to contain it.
        bool Has(int at, string ascii) => count >= at + ascii.Length && System.Text.Encoding.ASCII.GetString(header, at, ascii.Length) == ascii;
    }

    public static void PageSource(PageElement page, string path)
    {
        // Web pages with a non-local source and text pages are skipped without any check.
        if (page.Kind == PageElementKind.Web && page.WebSourceKind != WebSourceKind.Local) return;
        if (page.Kind == PageElementKind.Text) return;
        // Page kinds without a case, like hotspot types other than video, audio and 3D model, fall
        // back to the kind that selects the image list.
        File(path, page.Kind switch { PageElementKind.Video => Localization.UiStrings.iE(), PageElementKind.DigitalHuman => Localization.UiStrings.iF(), PageElementKind.Movable => Localization.UiStrings.iG(), PageElementKind.Model3D => Localization.UiStrings.@if(), PageElementKind.Web => Localization.UiStrings.ig(), _ => Localization.UiStrings.bw() });
    }

    public static void HotspotSource(SceneElementType type, string path) =>
        File(path, type switch { SceneElementType.Video => Localization.UiStrings.iE(), SceneElementType.Audio => Localization.UiStrings.ie(), SceneElementType.Model3D => Localization.UiStrings.@if(), _ => Localization.UiStrings.bw() });

    /// <summary>
    /// Fields are names of changed properties; each is tested against every rule with separate ifs,
    /// and the first failing file throws and ends the loop.
    /// </summary>
    public static void Changes(object target, IEnumerable<string> fields)
    {
        foreach (var field in fields)
        {
            if (target is PageElement page)
            {
                if (field == Localization.UiStrings.iW()) PageSource(page, page.Source);
                if (field == Localization.UiStrings.iw()) File(page.AudioSource, Localization.UiStrings.ie());
                if (field == Localization.UiStrings.iX()) foreach (var frame in page.Frames) File(frame, Localization.UiStrings.bw());
                if (field == Localization.UiStrings.ix()) foreach (var item in page.GalleryItems) File(item.SourcePath, Localization.UiStrings.bw());
            }
            if (target is SceneElement element)
            {
                if (field == Localization.UiStrings.iY()) HotspotSource(element.Type, element.SourcePath);
                if (field == Localization.UiStrings.iy()) foreach (var asset in element.Assets) File(asset.SourcePath, Localization.UiStrings.bw());
            }
            if (target is SceneAudio ambience && field == Localization.UiStrings.iY()) File(ambience.SourcePath, Localization.UiStrings.ie());
            // These four names are read by reflection from whatever object is passed; a missing
            // property or a non-string value falls back to UiStrings.aJ().
            if (field == Localization.UiStrings.iZ() || field == Localization.UiStrings.iz() || field == Localization.UiStrings.JA() || field == Localization.UiStrings.Ja())
                File(target.GetType().GetProperty(field)?.GetValue(target) as string ?? Localization.UiStrings.aJ(), Localization.UiStrings.bw());
            if (target is TourProject project && field == Localization.UiStrings.JB())
                foreach (var path in project.UserHotspotIcons) File(path, Localization.UiStrings.bw());
        }
    }

    public static void Picked(string path, string filter)
    {
        // Only the second |-separated segment of the filter is used: for "Images|*.jpg;*.png" a
        // path ending in .JPG matches "*.jpg" ignoring case. A pattern equal to UiStrings.oM()
        // accepts any path, and a filter with no second segment rejects every path.
        var extensions = filter.Split('|').ElementAtOrDefault(1)?.Split(';') ?? [];
        if (!extensions.Any(b => b == Localization.UiStrings.oM() || path.EndsWith(b.TrimStart('*'), StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException(Localization.UiStrings.Jb());
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // An extension in none of the lists and not ih passes the filter check but gets no content
        // check.
        if (image.Contains(extension)) File(path, Localization.UiStrings.bw());
        else if (video.Contains(extension)) File(path, Localization.UiStrings.iE());
        else if (audio.Contains(extension)) File(path, Localization.UiStrings.ie());
        else if (extension == Localization.UiStrings.ih()) File(path, Localization.UiStrings.@if());
    }
}
