namespace App.Support;

internal static class PackageVerifier
{
    /// <summary>The resources the program loads by name: the preview's viewer script and its selection script.</summary>
    private static readonly string[] Resources = ["pano.js", "PanotourStudio.Resources.PreviewSelection.js"];

    /// <summary>Throws InvalidOperationException when a resource the program embeds is missing or damaged.</summary>
    public static void VerifyEmbeddedPackage()
    {
        var assembly = typeof(PackageVerifier).Assembly;
        foreach (var name in Resources)
        {
            // An empty resource counts as damaged: the scripts are read whole and run as they are.
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null || stream.Length == 0)
                throw new InvalidOperationException($"程序包已损坏：内嵌资源 {name} 缺失或为空，请重新安装。");
        }
    }
}
