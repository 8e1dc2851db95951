namespace PanotourStudio.Runtime;

/// <summary>Page scripts for the preview's page-element editing; ids arrive already JSON-quoted.</summary>
public static class PreviewUiScript
{
    public static string UpdateModeScript(bool interactive) => $"setPageMode({(interactive ? "true" : "false")})";

    public static string SelectPageScript(string idJson) => $"selectPage({idJson})";

    // The page answers true only when it found the video and asked it to play.
    public static string PlayPageScript(string idJson) => $"playPage({idJson})";
}
