namespace PanotourStudio.Services;

/// <summary>Font families as the lists show them (display names) and as elements store them.</summary>
public static class FontNames
{
    private static readonly (string Display, string Family)[] Fonts =
    [
        ("微软雅黑", "Microsoft YaHei"), ("黑体", "SimHei"), ("宋体", "SimSun"), ("楷体", "KaiTi"), ("仿宋", "FangSong"),
        ("Arial", "Arial"), ("Segoe UI", "Segoe UI"), ("Times New Roman", "Times New Roman")
    ];

    public static IReadOnlyList<string> Choices { get; } = Fonts.Select(font => font.Display).ToArray();

    // A family outside the list is shown, and stored, as it is.
    public static string Display(string family) => Fonts.FirstOrDefault(font => string.Equals(font.Family, family, StringComparison.OrdinalIgnoreCase)).Display ?? family;

    public static string Actual(string? display) => Fonts.FirstOrDefault(font => font.Display == display).Family ?? display ?? "";

    public static string Source(string display) => Actual(display);

    /// <summary>The display name of the known font a typed name stands for, or null.</summary>
    public static string? Resolve(string typed) =>
        Fonts.FirstOrDefault(font => string.Equals(font.Display, typed?.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(font.Family, typed?.Trim(), StringComparison.OrdinalIgnoreCase)).Display;
}
