namespace AIExplorer.Core;

public static class AppInfo
{
    /// <summary>
    /// The running version, compared with the profile's version marker and written into backups.
    /// </summary>
    public const string Version = "0.3.0";
    public static string Footer => $"AI탐색기 {Version} · © AI탐색기";
}
