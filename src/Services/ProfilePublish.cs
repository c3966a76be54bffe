namespace AIExplorer.Services;

public static partial class ProfilePersistence
{
    /// <summary>
    /// Publishes a finished stage folder under its final backup name in one rename, so a backup
    /// is either complete or absent.
    /// </summary>
    public static void PublishDirectory(string stage, string destination)
    {
        if (Directory.Exists(destination) || File.Exists(destination)) throw new IOException("같은 이름의 백업이 이미 있습니다: " + destination);
        Directory.Move(stage, destination);
    }
}
