/*
 * Finds a browser executable and opens a local file in it by passing the file's URL as the only
 * argument. Executable resolves "default" from the per-user https choice and that class's open
 * command. It resolves "edge" and "chrome" through App Paths entries, checking the current user
 * before the machine, then falls back to fixed install folders. Open checks that the file exists,
 * builds the URL and starts the browser directly rather than through the shell.
 */
using System.Diagnostics;
using System.IO;
using AIExplorer.Core;

namespace AIExplorer.Services;

public static class BrowserHwp
{
    /// <summary>
    /// Expands environment variables first, then takes either the quoted text ending in .exe or the
    /// shortest unquoted run ending in .exe that is followed by whitespace or the end. For example,
    /// C:\Program Files\B\b.exe --x %1 gives C:\Program Files\B\b.exe. A bare name such as
    /// chrome.exe --x is not fully qualified, so the result is null.
    /// </summary>
    internal static string? CommandExecutable(string command)
    {
        // Registry shell commands are not universally quoted or placed at byte zero
        // (for example a leading caret or /ProgId before the executable). Extract the
        // concrete .exe before any launch options while rejecting suffix-spoofed paths.
        var m = System.Text.RegularExpressions.Regex.Match(
            Environment.ExpandEnvironmentVariables(command),
            """^\s*(?:"(?<exe>[^"]+\.exe)"|(?<exe>.+?\.exe))(?:\s|$)""",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success && Path.IsPathFullyQualified(m.Groups["exe"].Value)
            ? m.Groups["exe"].Value
            : null;
    }

    private static string? DefaultExecutable()
    {
        using var user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
        // When there is no UserChoice ProgId, the https class itself supplies the open command.
        string? progId = user?.GetValue("ProgId")?.ToString();
        using var command = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
            $@"{(string.IsNullOrEmpty(progId) ? "https" : progId)}\shell\open\command");
        string? value = command?.GetValue(null)?.ToString();
        // The null check on the next line covers both a missing command value and a command that
        // could not be parsed.
        string candidate = value is null ? null! : CommandExecutable(value)!;
        return candidate is not null && File.Exists(candidate) ? candidate : null;
    }

    public static string? Executable(string browser)
    {
        if (browser == "default") return DefaultExecutable();
        // Any name other than default, edge or chrome yields null.
        string exe = browser == "edge" ? "msedge.exe" :
            browser == "chrome" ? "chrome.exe" : "";
        if (exe.Length == 0) return null;
        foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser,
                                Microsoft.Win32.Registry.LocalMachine })
        {
            using var key = root.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
            string? value = key?.GetValue(null)?.ToString();
            if (value is not null && File.Exists(value)) return value;
        }
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
        {
            // LocalApplicationData covers per-user installs that sit outside Program Files.
            string candidate = Path.Combine(root, browser == "edge"
                ? @"Microsoft\Edge\Application\msedge.exe"
                : @"Google\Chrome\Application\chrome.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static void Open(string path, Settings settings)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("파일을 찾을 수 없습니다.", path);
        string url = new Uri(Path.GetFullPath(path)).AbsoluteUri;
        string executable = Executable(settings.RhwpBrowser211)
            ?? throw new InvalidOperationException(
                "브라우저를 확인할 수 없습니다. 설정에서 rHWP 확장 기능을 설치한 Edge 또는 Chrome을 선택해 주세요.");
        // With UseShellExecute off, ArgumentList passes the URL as one argument and quotes it as
        // needed, so spaces never split it.
        var info = new ProcessStartInfo(executable) { UseShellExecute = false };
        info.ArgumentList.Add(url);
        Process.Start(info);
    }
}
