/*
 * Runs the bundled rhwp.exe converter as a child process and turns its output into page text or a
 * cached PDF preview. RunAsync is the shared step: it starts the tool with the given arguments,
 * drains both output streams, stops it after 120 seconds or on cancellation, and throws with the
 * error text on a non-zero exit. TextAsync parses the JSON page list into numbered segments.
 * PreviewPdfAsync exports to a temporary file and moves it into a cache keyed by path and
 * fingerprint.
 */
using System.Diagnostics;
using System.Text.Json;
using AIExplorer.Core;
using AIExplorer.Interop;
namespace AIExplorer.Services;
/// <summary>HWP/HWPX를 서비스 없이 처리하는 rHWP 출력물을 앱 모델로 변환합니다.</summary>
public static class RhwpService
{
    public static async Task<string> RunAsync(string[] args, CancellationToken token)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo
        {
            FileName = NativeAssets.Ensure("rhwp.exe"),
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
        } };
        // ArgumentList passes each argument separately, so a document path containing spaces
        // reaches the tool as one argument.
        foreach (var a in args) process.StartInfo.ArgumentList.Add(a);
        if (!process.Start()) throw new IOException("rHWP를 실행하지 못했습니다.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(120));
        // Both streams start reading before the wait, so the child cannot stall on a full pipe
        // buffer while the method waits for it to exit.
        var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
        try { await process.WaitForExitAsync(timeout.Token); }
        catch { try { process.Kill(true); } catch { } throw; }
        var output = await stdout; var error = await stderr;
        // Error text is cut to 450 characters to keep the message short.
        if (process.ExitCode != 0) throw new IOException("rHWP 처리 실패: " + (error.Length > 450 ? error[..450] : error));
        return output;
    }
    public static async Task<DocumentData> TextAsync(string p, CancellationToken token)
    {
        using var doc = JsonDocument.Parse(await RunAsync(["export-text", p, "--json"], token));
        var r = doc.RootElement;
        var result = new DocumentData { Path = p };
        // A truncated export is rejected outright rather than returned as partial text.
        if (r.TryGetProperty("truncated", out var truncated) && truncated.GetBoolean())
            throw new IOException("rHWP가 본문 일부만 추출했습니다. 분석 범위를 확인해 주세요.");
        foreach (var page in r.GetProperty("pages").EnumerateArray())
        {
            // Page numbers in the output start at zero, so page 0 becomes segment 1 labelled
            // "1페이지".
            var n = page.GetProperty("page").GetInt32() + 1;
            var t = page.GetProperty("text").GetString() ?? "";
            // Blank pages are dropped, so segment page numbers can skip values.
            if (!string.IsNullOrWhiteSpace(t)) result.Segments.Add(new Segment { Page = n, Label = n + "페이지", Text = t });
        }
        return result;
    }
    public static async Task<string> PreviewPdfAsync(string p, string root, string fingerprint, CancellationToken token)
    {
        // The key hashes path and fingerprint together, so a changed fingerprint produces a new
        // cache file instead of reusing a stale preview.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(p + "|" + fingerprint)));
        var target = Path.Combine(root, "preview-cache", key + ".pdf");
        if (File.Exists(target)) return target;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A unique temporary name keeps concurrent exports of the same document from overwriting
        // each other's partial output.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".pdf";
        try
        {
            await RunAsync(["export-pdf", p, "-o", temp, "--json"], token);
            if (!File.Exists(temp) || new FileInfo(temp).Length <= 0) throw new IOException("rHWP 미리보기를 만들지 못했습니다.");
            // The overwrite lets a concurrent export that finished first be replaced without
            // failing; the finally block then removes any leftover temporary file.
            File.Move(temp, target, true);
            return target;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
