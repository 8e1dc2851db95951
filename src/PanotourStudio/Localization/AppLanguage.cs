namespace Localization;

/// <summary>Captions of the 3D hotspot settings, looked up by key.</summary>
internal static class AppLanguage
{
    private static readonly Dictionary<string, string> Values = new()
    {
        ["Spot3D.Pitch"] = "俯仰",
        ["Spot3D.PitchTip"] = "绕水平轴旋转的角度（度）",
        ["Spot3D.Yaw"] = "偏航",
        ["Spot3D.YawTip"] = "绕垂直轴旋转的角度（度）",
        ["Spot3D.StickToPano"] = "贴合全景",
        ["Spot3D.FreePlane"] = "自由平面",
    };

    public static string Get(string key) => Values.TryGetValue(key, out var value) ? value : key;
}
