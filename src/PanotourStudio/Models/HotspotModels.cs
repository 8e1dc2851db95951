/*
 * Enumerations for hotspot and scene-element settings. Every member has an explicit integer, so
 * adding a member never renumbers the existing ones.
 */
namespace PanotourStudio.Models;

/// <summary>
/// Off is zero, so it is the value an EffectStrength field holds before anything assigns it.
/// </summary>
public enum EffectStrength
{
    Off = 0,   // 关
    Small = 1, // 小
    Medium = 2,// 中
    Large = 3  // 大
}

public enum EntranceEffect
{
    None = 0,  // 无
    Fade = 1,  // 淡入
    Slide = 2, // 滑动
    Scale = 3  // 缩放
}

public enum HoverEffect
{
    None = 0,      // 无
    Highlight = 1, // 高亮
    Scale = 2      // 缩放
}

public enum SceneElementType
{
    Switch = 0,
    Album = 1,
    Text = 2,
    Mix = 3,
    Link = 4,
    Audio = 5,
    Video = 6,
    Viewer = 7,
    Image = 8,
    Hotspot = 9,
    Model3D = 10,
    /// <summary>
    /// None is 11 rather than zero, so an unassigned SceneElementType field reads as Switch, not
    /// None.
    /// </summary>
    None = 11
}

public enum InteractionTrigger
{
    Click = 0,
    Ended = 1
}

public enum InteractionActionType
{
    Show = 0,
    Hide = 1,
    Play = 2,
    Pause = 3,
    Scene = 4
}

public enum MaskKind
{
    Sky = 0,
    Ground = 1
}

public enum HotspotSwitchType
{
    Blend = 0,
    Zoom = 1,
    Black = 2,
    White = 3,
    RightToLeft = 4,
    Diagonal = 5,
    Circle = 6,
    Horizontal = 7,
    Ellipse = 8
}
