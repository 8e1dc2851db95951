using System.Text.Json;
using System.Text.RegularExpressions;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>
/// Checks what the preview page's editors send back before it is stored; a value out of range or
/// malformed throws ArgumentException.
/// </summary>
public static class PresentationValidation
{
    private static readonly Regex LanguageTag = new("^[A-Za-z]{2,8}(-[A-Za-z0-9]{1,8})*$");
    private static readonly Regex EasingName = new("^[A-Za-z0-9_.-]{0,40}$");

    public static void Validate(PictureAdjustment picture)
    {
        Require(double.IsFinite(picture.Duration) && picture.Duration is >= 0 and <= 600, "画面动画时长须在 0 到 600 秒之间。");
        Require(picture.EasingType is not null && EasingName.IsMatch(picture.EasingType), "画面缓动类型格式不正确。");
        CheckNumbers(picture.Settings);
    }

    public static void Validate(LanguageEntry language)
    {
        Require(language.Language is not null && LanguageTag.IsMatch(language.Language), "语言代码格式不正确：" + language.Language);
        Require(language.Text is not null, "语言文本不能为空。");
        CheckNumbers(language.Extra);
    }

    public static void Validate(InteractionRule rule)
    {
        Require(Enum.IsDefined(rule.Trigger) && Enum.IsDefined(rule.Action), "交互的触发方式或动作无效。");
        Require(!string.IsNullOrWhiteSpace(rule.TargetId), "交互缺少目标。");
        CheckNumbers(rule.Extra);
    }

    // Area points may pass ±180 around a hotspot near the seam; only the vertical angle is bounded by the poles.
    public static void Validate(TourPoint point) =>
        Require(point is not null && double.IsFinite(point.Ath) && double.IsFinite(point.Atv) && point.Ath is >= -360 and <= 360 && point.Atv is >= -90 and <= 90, "区域顶点超出范围。");

    public static void Validate(ElementPresentation presentation)
    {
        Require(Enum.IsDefined(presentation.Entrance) && Enum.IsDefined(presentation.Hover), "展示效果无效。");
        CheckNumbers(presentation.Extra);
    }

    public static void Validate(ElementMovement movement) => CheckNumbers(movement.Extra);

    public static void Validate(RichTextDocument document)
    {
        Require(document.Paragraphs is not null && document.Paragraphs.All(paragraph => paragraph?.Text is not null), "富文本段落格式不正确。");
        CheckNumbers(document.Extra);
        foreach (var paragraph in document.Paragraphs) CheckNumbers(paragraph.Extra);
    }

    /// <summary>Applies the project settings the page sends: name, easy mode and the little-planet start.</summary>
    public static void ApplyProjectSettings(TourProject project, JsonElement settings)
    {
        foreach (var property in settings.EnumerateObject())
        {
            if (Is(property, "name"))
            {
                Require(property.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.Value.GetString()), "项目名称不能为空。");
                project.Name = property.Value.GetString()!.Trim();
            }
            else if (Is(property, "easyMode")) project.EasyMode = Flag(property);
            else if (Is(property, "startSceneLittlePlanet")) project.StartSceneLittlePlanet = Flag(property);
        }
    }

    /// <summary>
    /// Applies the page's display settings (anchor, locked aspect, screen aspect ratio, size); all are
    /// checked before any is applied, so a bad one leaves the page as it was.
    /// </summary>
    public static void ApplyDisplay(PageElement page, JsonElement display)
    {
        var changes = new List<Action>();
        foreach (var property in display.EnumerateObject())
        {
            if (Is(property, "anchorMode"))
            {
                var mode = property.Value.ValueKind switch
                {
                    JsonValueKind.Number when property.Value.TryGetInt32(out var number) => (TextAnchorMode)number,
                    JsonValueKind.String when Enum.TryParse<TextAnchorMode>(property.Value.GetString(), true, out var named) => named,
                    _ => (TextAnchorMode)(-1)
                };
                Require(Enum.IsDefined(mode), "显示锚定方式无效。");
                changes.Add(() => page.AnchorMode = mode);
            }
            else if (Is(property, "lockAspect")) { var locked = Flag(property); changes.Add(() => page.LockAspect = locked); }
            else if (Is(property, "screenAspectRatio")) { var ratio = Positive(property); changes.Add(() => page.ScreenAspectRatio = ratio); }
            else if (Is(property, "width")) { var width = Positive(property); changes.Add(() => page.Width = width); }
            else if (Is(property, "height")) { var height = Positive(property); changes.Add(() => page.Height = height); }
        }
        changes.ForEach(change => change());
    }

    /// <summary>The element as the preview shows its text: a copy whose plain text, when it has no rich document, becomes one paragraph per line.</summary>
    public static SceneElement ApplyText(SceneElement element)
    {
        var copy = JsonSerializer.Deserialize<SceneElement>(JsonSerializer.Serialize(element))!;
        copy.RichText ??= new RichTextDocument { Paragraphs = (copy.Text ?? "").Split('\n').Select(line => new RichTextParagraph { Text = line.TrimEnd('\r') }).ToList() };
        return copy;
    }

    /// <summary>
    /// Width over height of the element's displayed content: its content size when it has one,
    /// otherwise its text block, with CJK-width characters and the line height or 1.2 lines of font.
    /// </summary>
    public static double DisplayAspect(SceneElement element)
    {
        if (element.ContentWidth > 0 && element.ContentHeight > 0) return element.ContentWidth / element.ContentHeight;
        // The text as ApplyText gives it: one paragraph per line.
        var lines = element.RichText?.Paragraphs.Select(paragraph => paragraph.Text ?? "").ToList() ?? [];
        var size = element.TitleFontSize > 0 ? element.TitleFontSize : 16;
        var width = Math.Max(1, lines.Select(line => line.Length).DefaultIfEmpty(0).Max()) * (size + Math.Max(0, element.LetterSpacing));
        var height = Math.Max(1, lines.Count) * (element.LineHeight > 0 ? element.LineHeight : size * 1.2);
        return width / height;
    }

    /// <summary>Drops references to elements and scenes that no longer exist; returns how many.</summary>
    public static int RemoveMissingReferences(TourProject project)
    {
        var sceneIds = project.Scenes.Select(scene => scene.Id).ToHashSet();
        var elementIds = project.Scenes.SelectMany(scene => scene.Elements.Select(element => element.Id).Concat(scene.PageElements.Select(page => page.Id))).ToHashSet();
        bool Missing(string id, HashSet<string> known) => !string.IsNullOrEmpty(id) && !known.Contains(id);
        var removed = 0;
        foreach (var scene in project.Scenes)
        {
            foreach (var rules in scene.Elements.Select(element => element.Interactions).Concat(scene.PageElements.Select(page => page.Interactions)))
                removed += rules.RemoveAll(rule => Missing(rule.TargetId, rule.Action == InteractionActionType.Scene ? sceneIds : elementIds));
            foreach (var element in scene.Elements.Where(element => Missing(element.TargetSceneId, sceneIds)))
            {
                element.TargetSceneId = "";
                removed++;
            }
            if (Missing(scene.NextSceneId, sceneIds))
            {
                scene.NextSceneId = "";
                removed++;
            }
            removed += scene.SandTable.Spots.RemoveAll(spot => Missing(spot.TargetSceneId, sceneIds));
        }
        return removed;
    }

    private static void Require(bool valid, string message)
    {
        if (!valid) throw new ArgumentException(message);
    }

    private static bool Is(JsonProperty property, string name) => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase);

    private static bool Flag(JsonProperty property)
    {
        Require(property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False, property.Name + " 须为 true 或 false。");
        return property.Value.GetBoolean();
    }

    private static double Positive(JsonProperty property)
    {
        Require(property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetDouble(out var value) && double.IsFinite(value) && value > 0, property.Name + " 须为正数。");
        return property.Value.GetDouble();
    }

    // Fields the editor does not read are kept as sent; a number beyond a double reaches the page as Infinity.
    private static void CheckNumbers(Dictionary<string, JsonElement>? extra)
    {
        foreach (var value in extra?.Values ?? Enumerable.Empty<JsonElement>()) CheckNumbers(value);
    }

    private static void CheckNumbers(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Number: Require(value.TryGetDouble(out var number) && double.IsFinite(number), "数值超出范围。"); break;
            case JsonValueKind.Array: foreach (var item in value.EnumerateArray()) CheckNumbers(item); break;
            case JsonValueKind.Object: foreach (var property in value.EnumerateObject()) CheckNumbers(property.Value); break;
        }
    }
}
