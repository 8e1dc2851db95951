using System.Text.Json;
using System.Text.Json.Serialization;

namespace PanotourStudio.Models;

// The preview page edits rich text, interactions, languages, presentation and movement; fields
// the editor does not read are kept as sent, so a round trip through the project loses nothing.

/// <summary>One subtitle line; times in seconds.</summary>
public sealed class SubtitleCue
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
}

public sealed class RichTextDocument
{
    public List<RichTextParagraph> Paragraphs { get; set; } = [];
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class RichTextParagraph
{
    public string Text { get; set; } = "";
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class InteractionRule
{
    public InteractionTrigger Trigger { get; set; }
    public InteractionActionType Action { get; set; }
    // An element id, or a scene id for InteractionActionType.Scene.
    public string TargetId { get; set; } = "";
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class LanguageEntry
{
    public string Language { get; set; } = "";
    public string Text { get; set; } = "";
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class ElementPresentation
{
    public EntranceEffect Entrance { get; set; }
    public HoverEffect Hover { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class ElementMovement
{
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}
