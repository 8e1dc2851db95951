using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>Files that page elements present, registered so they travel with the project.</summary>
public static class PresentationAssets
{
    public static void Add(string path) => throw new NotImplementedException();

    public static void Cleanup(string path) => throw new NotImplementedException();
}

public static class PresentationAssetPackageService
{
    public static bool NameNeedsReplacement(TourProject project, string path, string name) => throw new NotImplementedException();

    /// <summary>Copies the file into the project's own files and returns its path there.</summary>
    public static string Import(TourProject project, Uri source, string name) => throw new NotImplementedException();
}

public static class WebPageAssets
{
    public static void Validate(PageElement page) => throw new NotImplementedException();
}

public static class Scene3DAssets
{
    public static bool IsModel(string path) => throw new NotImplementedException();

    public static void Validate(string path) => throw new NotImplementedException();
}
