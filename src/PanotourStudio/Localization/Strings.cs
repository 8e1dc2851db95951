namespace PanotourStudio;

/// <summary>The editor's descriptive captions and file filters, looked up by key.</summary>
internal static class Strings
{
    private static readonly Dictionary<string, string> Values = new()
    {
        ["AddHotspot"] = "添加热点",
        ["AddView"] = "添加视角",
        ["Update"] = "更新",
        ["AllFiles"] = "所有文件|*.*",
        ["AudioFiles"] = "音频文件|*.mp3;*.wav;*.ogg;*.m4a;*.aac;*.flac",
        ["ImageFiles"] = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp",
        ["VideoFiles"] = "视频文件|*.mp4;*.webm;*.mov;*.m4v",
        ["ModelFiles"] = "三维模型|*.glb",
        ["PanoramaViewerFiles"] = "全景图片|*.jpg;*.jpeg;*.png",
        ["SceneFiles"] = "全景图片|*.jpg;*.jpeg;*.png;*.tif;*.tiff",
        ["BrowseAudio"] = "选择音频",
        ["BrowseVideo"] = "选择视频",
        ["BrowsePanorama"] = "选择全景图",
        ["BrowseModel"] = "选择模型",
        ["BrowseImage"] = "选择图片",
        ["BrowseFile"] = "选择文件",
        ["ExternalAddress"] = "外部链接地址",
        ["VideoPlayLink"] = "视频播放地址",
        ["Url"] = "网址",
        ["EditorAudio"] = "音频",
        ["EditorEffects"] = "特效",
        ["EditorGlobal"] = "项目",
        ["EditorHotspot"] = "热点",
        ["EditorMask"] = "遮罩",
        ["EditorPage"] = "页面",
        ["EditorSandTable"] = "沙盘",
        ["EditorScene"] = "场景",
        ["EditorView"] = "视角",
        ["Error"] = "错误",
        ["Missing"] = "缺失",
        ["Ready"] = "就绪",
        ["SelectFile"] = "选择文件",
        ["TemplatePano"] = "全景模板",
        ["TemplateRuntime"] = "运行时",
        ["TemplateWeb"] = "网页模板",
        ["Unsupported3DFile"] = "不支持的三维文件",
        ["UnsupportedPanoramaFormat"] = "不支持的全景图格式",
    };

    // An unknown key shows itself, so a missing caption is visible rather than blank.
    public static string Get(string key) => Values.TryGetValue(key, out var value) ? value : key;
}
