namespace App.Support;

internal static class StartupCheck
{
    /// <summary>False when the stored update-channel token does not pass for this device.</summary>
    public static Task<bool> CheckAsync() => throw new NotImplementedException();
}
