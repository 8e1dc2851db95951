namespace PanotourStudio.Security;

/// <summary>The licence server's answer to an editing check.</summary>
public sealed record LicenseCheck(bool Allowed, string Reason)
{
    // Some callers read the same answer under these names.
    public bool AllowEditing => Allowed;
    public string Message => Reason;
}

/// <summary>The answer to an export request; no scene limit is read from the answer, so SceneLimit stays null.</summary>
public sealed record ExportLicense(bool CanExportScene, string Reason, int? SceneLimit);
