using PanotourStudio.Models;
using PanotourStudio.Security;

namespace PanotourStudio.Services;

public static class LicenseService
{
    public static Task<LicenseCheck> CheckEditingAsync() => throw new NotImplementedException();

    public static Task<DateTimeOffset?> GetEditingExpiryAsync() => throw new NotImplementedException();

    public static Task<ExportLicense> RequestExportAsync(TourProject project, string folder) => throw new NotImplementedException();
}

public static class WebProtectionService
{
    public static bool AllowsSceneExport() => throw new NotImplementedException();

    /// <summary>Null when the scene may be added; otherwise the reason, also given in <paramref name="error"/>.</summary>
    public static string? WebProtectionError(TourProject project, TourScene scene, out string? error) => throw new NotImplementedException();
}
