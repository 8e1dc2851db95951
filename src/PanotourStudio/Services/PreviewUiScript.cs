namespace PanotourStudio.Runtime;

/// <summary>Page scripts for the preview's page-element editing; ids arrive already JSON-quoted.</summary>
public static class PreviewUiScript
{
    public static string UpdateModeScript(bool interactive) => throw new NotImplementedException();

    public static string SelectPageScript(string idJson) => throw new NotImplementedException();

    public static string PlayPageScript(string idJson) => throw new NotImplementedException();
}
