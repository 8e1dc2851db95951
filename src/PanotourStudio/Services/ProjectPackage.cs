using PanotourStudio.Models;

namespace PanotourStudio.Packaging;

/// <summary>A project and every local file it refers to, packed to move to another machine.</summary>
public static class ProjectPackage
{
    public static string Export(TourProject project, string outputPath, IProgress<string> progress) => throw new NotImplementedException();

    public static TourProject Import(string file) => throw new NotImplementedException();
}
