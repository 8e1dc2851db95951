using System.IO.Compression;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio.Packaging;

/// <summary>A project and every local file it refers to, packed to move to another machine.</summary>
public static class ProjectPackage
{
    /// <summary>Writes <paramref name="outputPath"/> plus the package extension and returns that path.</summary>
    public static string Export(TourProject project, string outputPath, IProgress<string> progress)
    {
        var package = outputPath + PtsConstants.PackageExtension;
        // Saving into an empty folder copies every local file beside the project file; the folder is then packed.
        var folder = Path.Combine(Path.GetTempPath(), "PanotourStudio", "Package", Guid.NewGuid().ToString("N"));
        try
        {
            progress.Report(PtsConstants.PackageCollectingText);
            Directory.CreateDirectory(folder);
            ProjectStore.Save(project, Path.Combine(folder, PtsConstants.PackageProjectFile));
            progress.Report(PtsConstants.PackageWritingText);
            ZipFile.CreateFromDirectory(folder, package);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
        return package;
    }

    /// <summary>Unpacks beside the package into a folder of its own and opens the project there.</summary>
    public static TourProject Import(string file)
    {
        if (!File.Exists(file)) throw new FileNotFoundException(PtsConstants.PackageMissingMessage + file, file);
        var baseName = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!, Path.GetFileNameWithoutExtension(file));
        var folder = baseName;
        for (var number = 2; Directory.Exists(folder) || File.Exists(folder); number++) folder = $"{baseName} ({number})";
        try
        {
            try { ZipFile.ExtractToDirectory(file, folder); }
            catch (InvalidDataException exception) { throw new InvalidDataException(PtsConstants.PackageDamagedMessage + file, exception); }
            var projectFile = Path.Combine(folder, PtsConstants.PackageProjectFile);
            if (!File.Exists(projectFile)) throw new InvalidDataException(PtsConstants.PackageWithoutProjectMessage + file);
            return ProjectStore.Load(projectFile);
        }
        catch
        {
            // A failed import leaves no half-unpacked folder behind.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            throw;
        }
    }
}
