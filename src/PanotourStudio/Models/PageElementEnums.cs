/*
 * Enumerations for page elements, web sources and media, each member pinned to an explicit
 * integer.
 */
namespace PanotourStudio.Models;

public enum WebSourceKind
{
    Remote = 0,
    Local = 1
}

public enum WebOpenMode
{
    LegacyInline = 0,
    NewWindow = 1,
    CurrentWindow = 2,
    Dialog = 3,
    /// <summary>
    /// None is 4, so an unassigned WebOpenMode defaults to LegacyInline instead.
    /// </summary>
    None = 4
}

public enum PageElementKind
{
    Image = 0,
    Video = 1,
    Text = 2,
    Web = 3,
    Frames = 4,
    Model3D = 5,
    DigitalHuman = 6,
    Movable = 7
}

public enum TextAnchorMode
{
    Legacy = 0,
    Screen = 1,
    Scene = 2
}

public enum MediaKind
{
    Panorama = 0,
    Image = 1,
    Audio = 2,
    Video = 3
}
