namespace PanotourStudio.Tests;

/// <summary>A folder of one test's own under the temp path, removed with the test class.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pts-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    // Nothing under test decodes these files, so any content will do.
    public string MakeFile(string relative, string content = "data")
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
