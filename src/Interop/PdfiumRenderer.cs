/*
 * Copies embedded native components from the assembly into a temp folder and returns their paths,
 * rewriting a file only when it is missing or its bytes differ from the resource's SHA-256. Ensure
 * keeps a per-path lock and a map of already-verified files; those entries are valid only while
 * the file's stamp and source identity are unchanged. InstallResolver routes the pdfium import
 * through Ensure. The remaining types hold rendered page data.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AIExplorer.Interop;

/// <summary>임시 폴더의 네이티브 구성요소를 대상별로 검증해 필요할 때만 다시 쓰는 per-target exact identity gate.</summary>
public static class NativeAssets {
    /// <summary>Verification is valid only while the executed target's bytes and file metadata remain unchanged.</summary>
    private readonly record struct FileStamp(long Length, long ModifiedUtc, long CreatedUtc);
    /// <summary>
    /// Holds the source identity and the stamp read right after verification; a later call trusts
    /// the file only if both still match.
    /// </summary>
    private sealed record VerifiedAsset(string Source, FileStamp Stamp);
    private sealed record ExpectedAsset(long Length, byte[] Hash);

    /// <summary>
    /// Read on every Ensure call, so changing it redirects later targets, while earlier verified
    /// paths stay in the map.
    /// </summary>
    public static string Root { get; set; } = Path.Combine(Path.GetTempPath(), "AIExplorerTools");
    private static readonly System.Reflection.Assembly SourceAssembly = System.Reflection.Assembly.GetExecutingAssembly();
    private static readonly string SourceBuild = SourceAssembly.ManifestModule.ModuleVersionId.ToString("N");
    // Source identity is the build plus embedded resource name, so unlike destination files there are no path separator ambiguities.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> TargetGates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, VerifiedAsset> Verified = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lazy makes each resource's hash run at most once per source, even when concurrent GetOrAdd
    /// calls race.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<ExpectedAsset>> Expected = new(StringComparer.Ordinal);

    /// <summary>
    /// Refresh discards cached metadata, so a replaced file is never judged by old values; returns
    /// null when the file is absent.
    /// </summary>
    private static FileStamp? Stamp(string target) {
        var file = new FileInfo(target);
        file.Refresh();
        return file.Exists ? new FileStamp(file.Length, file.LastWriteTimeUtc.Ticks, file.CreationTimeUtc.Ticks) : null;
    }

    private static bool IsVerified(string target, string source, FileStamp? stamp) =>
        stamp is { } current && Verified.TryGetValue(target, out var witness) && witness.Source == source && witness.Stamp == current;

    private static Stream OpenResource(string name) => SourceAssembly.GetManifestResourceStream(name)
        ?? throw new FileNotFoundException("네이티브 구성요소를 찾지 못했습니다.", name);

    private static ExpectedAsset ExpectedContent(string name) {
        using var input = OpenResource(name);
        return new(input.Length, SHA256.HashData(input));
    }

    /// <summary>
    /// For "pdfium.dll", the resource is "AIExplorer.Assets.pdfium.dll" and the target is
    /// Root\pdfium.dll, made absolute.
    /// </summary>
    public static string Ensure(string file) {
        var target = Path.GetFullPath(Path.Combine(Root, file));
        var resource = "AIExplorer.Assets." + file;
        var source = SourceBuild + ":" + resource;
        // The fast path is valid only for this load and executed-file metadata and never revalidates bytes at spawn time.
        if (IsVerified(target, source, Stamp(target))) return target;
        lock (TargetGates.GetOrAdd(target, _ => new object())) {
            var stamp = Stamp(target);
            // Checked again under the lock, because another thread may have verified or rewritten
            // the file while this one waited.
            if (IsVerified(target, source, stamp)) return target;
            // Dropped first, so a failed rewrite leaves no stale entry behind.
            Verified.TryRemove(target, out _);
            var expected = Expected.GetOrAdd(source, _ => new Lazy<ExpectedAsset>(() => ExpectedContent(resource))).Value;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A file of the wrong size is never hashed; it goes straight to the rewrite.
            if (stamp is { } known && known.Length == expected.Length) {
                using var input = File.OpenRead(target);
                // The stamp is read after hashing, so the stored entry matches the metadata of the
                // file as it was checked.
                if (input.Length == expected.Length && CryptographicOperations.FixedTimeEquals(expected.Hash, SHA256.HashData(input)) && Stamp(target) is { } verifiedStamp) {
                    Verified[target] = new VerifiedAsset(source, verifiedStamp);
                    return target;
                }
            }
            // The unique staging name sits beside the target, and CreateNew fails instead of
            // writing into an existing file.
            var staging = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var input = OpenResource(resource))
                using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    input.CopyTo(output);
                }
                using (var input = File.OpenRead(staging)) {
                    // Staged bytes are hashed before the move, so the target is only replaced by
                    // content that matches.
                    if (input.Length != expected.Length || !CryptographicOperations.FixedTimeEquals(expected.Hash, SHA256.HashData(input))) throw new InvalidDataException("네이티브 구성요소 저장 검증에 실패했습니다.");
                }
                File.Move(staging, target, true);
                var verified = Stamp(target) ?? throw new FileNotFoundException("네이티브 구성요소가 저장 후 사라졌습니다.", target);
                Verified[target] = new VerifiedAsset(source, verified);
                return target;
            } finally {
                // After a successful move the staging file is gone; this only cleans up after a
                // failure.
                if (File.Exists(staging)) {
                    try { File.Delete(staging); }
                    catch (IOException) { /* Best-effort cleanup never replaces an existing ready target. */ }
                    catch (UnauthorizedAccessException) { /* Best-effort cleanup never replaces an existing ready target. */ }
                }
            }
        }
    }

    /// <summary>
    /// Only the "pdfium" import is redirected; other names get IntPtr.Zero and fall back to default
    /// resolution.
    /// </summary>
    public static void InstallResolver() =>
        NativeLibrary.SetDllImportResolver(
            System.Reflection.Assembly.GetExecutingAssembly(),
            static (name, _, _) => name == "pdfium" ? NativeLibrary.Load(Ensure("pdfium.dll")) : IntPtr.Zero);
}

public sealed class PdfOpenException : Exception {
    public PdfOpenException(uint code) : base(code == 4 ? "PDF 암호가 필요합니다." : "PDF 파일을 열지 못했습니다. 오류 " + code) => Code = code;
    public uint Code { get; }
}

/// <summary>
/// Bitmap starts as null! and must be set by whoever builds the page; Links has no setter and is
/// filled through Add.
/// </summary>
public sealed class PdfPageImage {
    public BitmapSource Bitmap { get; set; } = null!;
    public double Width { get; set; }
    public double Height { get; set; }
    public string Text { get; set; } = "";
    public List<PdfCharacter> Characters { get; set; } = [];
    public List<PdfLink> Links { get; } = [];
}

/// <summary>
/// One character with its index, text and bounding rectangle on the page.
/// </summary>
public sealed class PdfCharacter {
    public int Index { get; set; }
    public string Text { get; set; } = "";
    public Rect Bounds { get; set; }
}
