/*
 * Test helpers build synthetic pixel images and synthetic profiles confined to a temp subtree,
 * then exercise profile backups against them. Every profile path passes SafeSynthetic before
 * anything is read or written. InitializeProfile seeds the marker file, the store and the key
 * file that Snapshot030 and LegacyFull copy. Hash maps from SnapshotBytes let Unchanged
 * prove that older backup files survive retention. The parent calls StartWorker, which
 * relaunches this executable. TryRunProfileBackupWorker runs in that child, signals through the
 * ready file and waits for the gate file before taking backups.
 */
using AIExplorer;
using AIExplorer.Core;
using AIExplorer.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// Builds a deterministic BGRA gradient so tests can compare exact pixel values. Alpha is
    /// always 255, so premultiplied and straight colour are the same.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource PerspectiveFixture(int width, int height)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Rows are width*4 bytes apart; for width 10, pixel (3,2) starts at ((2*10)+3)*4 =
                // 92.
                var i = ((y * width) + x) * 4;
                pixels[i] = (byte)((x + y) % 256);
                // Math.Max keeps a one-pixel-high image from dividing by zero; for height 5, row 4
                // gives 4*255/4 = 255.
                pixels[i + 1] = (byte)(y * 255 / Math.Max(1, height - 1));
                pixels[i + 2] = (byte)(x * 255 / Math.Max(1, width - 1));
                pixels[i + 3] = 255;
            }
        }
        var image = System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, pixels, width * 4);
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // created it.
        image.Freeze();
        return image;
    }
    private static byte[] PerspectivePixels(System.Windows.Media.Imaging.BitmapSource image)
    {
        var bytes = new byte[image.PixelWidth * image.PixelHeight * 4];
        // The stride of PixelWidth*4 assumes a 32-bit pixel format such as the one the fixture
        // uses.
        image.CopyPixels(bytes, image.PixelWidth * 4, 0);
        return bytes;
    }
    private static byte[] PerspectivePixel(System.Windows.Media.Imaging.BitmapSource image, int x, int y)
    {
        var pixel = new byte[4];
        // Returns the four bytes of one pixel in the image's own channel order, which is blue,
        // green, red, alpha for the fixture.
        image.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        return pixel;
    }

    /// <summary>
    /// Default reason for Snapshot030; LegacyFull strips the first 10 characters, so
    /// "installer-X" records version X.
    /// </summary>
    private static string AutoReason030 => "installer-" + AppInfo.Version;
    private static bool SafeSynthetic(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(Path.GetTempPath(), "AIExplorerNativeTests")));
        // Appending the separator keeps a sibling such as "AIExplorerNativeTestsX" from passing
        // the prefix test. One path segment must also equal the retention folder name exactly.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !full.Split(Path.DirectorySeparatorChar).Contains("profile-backup-retention030", StringComparer.Ordinal)) return false;
        // Walks from the path up to the temp root and rejects any existing entry that is a reparse
        // point, so a junction or link in the chain fails the check.
        for (var item = new DirectoryInfo(full); item is not null && item.FullName.Length >= root.Length; item = item.Parent)
            if (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        return true;
    }
    private static string Fixture030(AppServices services, string name)
    {
        var root = Path.Combine(Work(services), "profile-backup-retention030", name);
        Assert(SafeSynthetic(root), "합성 임시 경로만 허용");
        Directory.CreateDirectory(root);
        return root;
    }
    private static void InitializeProfile(string root)
    {
        Assert(SafeSynthetic(root), "실제 프로필 접근 금지");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "synthetic-profile.marker"), RetentionMarker);
        // The sequence starts at 0; ReadSequence later reads it back from a backup's database.
        using (var db = new Store(root)) { db.Set("retention-sequence", 0); db.Set("retention-setting", "synthetic only"); }
        File.WriteAllBytes(Path.Combine(root, "api-key.bin"), Encoding.UTF8.GetBytes("synthetic encrypted-key marker A; never a real credential"));
    }
    private static string Snapshot030(string root, string? reason = null, string? folder = null)
    {
        Assert(SafeSynthetic(root), "백업은 합성 프로필만");
        var result = ProfilePersistence.Snapshot(root, reason ?? AutoReason030, folder);
        // A backup counts as complete only when its folder holds both explorer.db and
        // backup-info.json.
        Assert(result is not null && Directory.Exists(result) && File.Exists(Path.Combine(result, "explorer.db")) && File.Exists(Path.Combine(result, "backup-info.json")), "완료된 전체 백업 반환");
        return result!;
    }
    private static string[] AutoFull(string root)
    {
        var directory = ProfilePersistence.Backups(root);
        // Returns an empty array when the backups folder does not exist yet.
        return Directory.Exists(directory) ? Directory.EnumerateDirectories(directory).Where(path => AutomaticName.IsMatch(Path.GetFileName(path))).ToArray() : [];
    }
    private static string[] MetaFiles(string root)
    {
        var directory = ProfilePersistence.Backups(root);
        return Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "metadata-*.json").Where(path => Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)).ToArray() : [];
    }
    private static string Hash030(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
    /// <summary>
    /// ToDictionary throws if the same directory is passed twice; keys compare paths ignoring case.
    /// </summary>
    private static Dictionary<string, string> SnapshotBytes(IEnumerable<string> directories)
        => directories.SelectMany(p => Directory.EnumerateFiles(p)).ToDictionary(p => p, Hash030, StringComparer.OrdinalIgnoreCase);
    private static void Unchanged(Dictionary<string, string> files, string message)
    {
        // Only files recorded earlier are checked, so new files in those folders do not fail the
        // assertion.
        foreach (var pair in files) Assert(File.Exists(pair.Key) && Hash030(pair.Key) == pair.Value, message);
    }
    private static string LegacyFull(string root, string reason, int index, Action<Dictionary<string, object?>>? change = null)
    {
        Assert(SafeSynthetic(root), "구형 백업도 합성 영역만");
        // Puts legacy backups 30 days in the past, and index adds minutes, so several calls get
        // distinct, ordered timestamps.
        var created = DateTimeOffset.Now.AddDays(-30).AddMinutes(index);
        var stamp = created.ToString("yyyyMMdd-HHmmss-fff") + "-" + reason + "-" + Guid.NewGuid().ToString("N")[..6];
        var directory = Path.Combine(ProfilePersistence.Backups(root), stamp);
        Directory.CreateDirectory(directory);
        // Pooling is off so each connection releases the database file when disposed.
        var source = new SqliteConnectionStringBuilder { DataSource = Path.Combine(root, "explorer.db"), Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using (var src = new SqliteConnection(source.ToString()))
        using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "explorer.db"), Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString()))
        { src.Open(); dst.Open(); src.BackupDatabase(dst); }
        if (File.Exists(Path.Combine(root, "api-key.bin"))) File.Copy(Path.Combine(root, "api-key.bin"), Path.Combine(directory, "api-key.bin"));
        // "before-X" yields X, except "before-legacy-merge"; any other reason records the current
        // version.
        var version = reason.StartsWith("installer-", StringComparison.Ordinal) ? reason[10..] : reason.StartsWith("before-", StringComparison.Ordinal) && reason != "before-legacy-merge" ? reason[7..] : AppInfo.Version;
        var info = new Dictionary<string, object?> { ["version"] = version, ["created"] = created, ["reason"] = reason, ["source"] = Path.GetFullPath(root), ["credential"] = "Windows 사용자 암호화 형식 그대로 보관" };
        // Lets a caller edit or remove metadata fields before they are written, to build malformed
        // or unusual legacy entries.
        change?.Invoke(info);
        File.WriteAllText(Path.Combine(directory, "backup-info.json"), JsonSerializer.Serialize(info), new UTF8Encoding(false));
        // Timestamps are set after every write, and the folder's last, because writing files
        // inside it would move its own time.
        foreach (var file in Directory.EnumerateFiles(directory)) File.SetLastWriteTimeUtc(file, created.UtcDateTime);
        Directory.SetLastWriteTimeUtc(directory, created.UtcDateTime);
        return directory;
    }
    private static int ReadSequence(string database)
    {
        var connection = new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var connected = new SqliteConnection(connection.ToString()); connected.Open(); using var command = connected.CreateCommand();
        command.CommandText = "SELECT value FROM kv WHERE key='retention-sequence'";
        // A missing key gives null, which maps to -1; a stored value is parsed as JSON into an
        // int.
        return JsonSerializer.Deserialize<int>(command.ExecuteScalar()?.ToString() ?? "-1");
    }
    private static Process StartWorker(string root, string gate, string ready)
    {
        // Relaunches the current executable; the child recognises the first argument and runs the
        // worker instead of the tests.
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("시험 실행 파일 경로 없음")) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetDirectoryName(root) };
        // ArgumentList passes each value as a separate argument, so paths with spaces need no
        // manual quoting.
        foreach (var value in new[] { "--profile-backup-worker030", root, gate, ready }) start.ArgumentList.Add(value);
        return Process.Start(start) ?? throw new InvalidOperationException("합성 자식 프로세스 시작 실패");
    }
    /// <summary>
    /// Returns false only when the arguments are not a worker call. Otherwise it returns true with
    /// exitCode 0 on success or 2 on any failure.
    /// </summary>
    public static bool TryRunProfileBackupWorker(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || args[0] != "--profile-backup-worker030") return false;
        // Declared outside the try so the catch block can still write the error file.
        string? ready = null;
        try
        {
            if (args.Length != 4) throw new InvalidOperationException("합성 worker 인수 오류");
            var root = Path.GetFullPath(args[1]);
            var gate = Path.GetFullPath(args[2]);
            ready = Path.GetFullPath(args[3]);
            if (!SafeSynthetic(root) || !SafeSynthetic(gate) || !SafeSynthetic(ready)) throw new InvalidOperationException("합성 worker 경로 제한");
            if (File.ReadAllText(Path.Combine(root, "synthetic-profile.marker")) != RetentionMarker) throw new InvalidOperationException("합성 worker 표식 없음");
            // The store is opened before "ready" is written, so the parent knows it is already
            // held open when the file appears.
            using var db = new Store(root);
            File.WriteAllText(ready, "ready");
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms and gives up after 30 seconds without the gate file.
            while (!File.Exists(gate)) { if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("합성 worker gate 시간 초과"); Thread.Sleep(20); }
            // Four automatic snapshots, each followed by a metadata save, give retention more
            // backups to prune.
            for (var index = 0; index < 4; index++) { Snapshot030(root); ProfilePersistence.SaveMetadata(db); }
        }
        catch (Exception error)
        {
            exitCode = 2;
            // The parent can read the exception text from the ready path plus ".error".
            if (ready is not null && SafeSynthetic(ready)) File.WriteAllText(ready + ".error", error.ToString());
        }
        return true;
    }
}
