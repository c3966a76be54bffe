/*
 * Works out how to open the note app and launches it. ResolveMoa builds candidate executable paths
 * in priority order: the configured path, two default install folders, then paths read from
 * uninstall registry entries whose display name mentions the app. It returns the first one that
 * exists as an .exe, and otherwise falls back to the configured web address, which must be
 * absolute https. OpenMoa starts whatever was resolved through the shell, and if starting a local
 * app throws, it retries with the web address.
 */
using System.Diagnostics;
using Microsoft.Win32;
using AIExplorer.Core;

namespace AIExplorer.Services;

/// <summary>
/// Kind is "app" with an executable path as Target, or "web" with a URL.
/// </summary>
public sealed record AppConnection(string Kind, string Target);

public static class IntegrationService
{
    public static AppConnection ResolveMoa(Settings s)
    {
        var paths = new List<string?>
        {
            s.MoaPath,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "moa-note-desktop",
                "모아노트.exe"
            ),
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData
                ),
                "Programs",
                "moa-note-desktop",
                "모아노트.exe"
            )
        };
        // Both hives and both the 64-bit and 32-bit uninstall views are searched, and a failure in
        // one is swallowed so the rest are still checked.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            foreach (var uninstall in new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            })
                try
                {
                    using var key = root.OpenSubKey(uninstall);
                    if (key is null)
                        continue;
                    foreach (var name in key.GetSubKeyNames())
                    {
                        using var item = key.OpenSubKey(name);
                        var display = item?.GetValue("DisplayName")?.ToString() ?? "";
                        if (
                            !display.Contains("모아노트", StringComparison.Ordinal) &&
                            !display.Contains(
                                "moanote",
                                StringComparison.OrdinalIgnoreCase
                            )
                        )
                            continue;
                        var icon = item?.GetValue("DisplayIcon")?.ToString() ?? "";
                        // Takes the leading path up to the first ".exe", dropping an optional
                        // opening quote and any trailing icon index, so "C:\A\app.exe",0 gives
                        // C:\A\app.exe.
                        var iconMatch = System.Text.RegularExpressions.Regex.Match(
                            icon,
                            "^\"?(.+?\\.exe)",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase
                        );
                        if (iconMatch.Success)
                            paths.Add(iconMatch.Groups[1].Value);
                        var installLocation = item?.GetValue("InstallLocation")?.ToString();
                        if (!string.IsNullOrWhiteSpace(installLocation))
                            paths.Add(Path.Combine(installLocation, "모아노트.exe"));
                    }
                }
                catch
                {
                    // 설치 정보를 읽지 못해도 직접 지정 경로와 웹 앱 열기로 계속합니다.
                }
        // List order sets the priority, and null, missing or non-.exe entries are skipped.
        var app = paths.FirstOrDefault(p =>
            !string.IsNullOrWhiteSpace(p) && File.Exists(p) &&
            p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        );
        if (app is not null)
            return new ("app", app);
        if (
            !Uri.TryCreate(s.MoaWeb, UriKind.Absolute, out var u) ||
            u.Scheme != "https"
        )
            throw new InvalidOperationException("모아노트 웹 주소를 설정해 주세요.");
        return new ("web", s.MoaWeb);
    }

    public static AppConnection OpenMoa(Settings s)
    {
        var c = ResolveMoa(s);
        try
        {
            Process.Start(new ProcessStartInfo(c.Target) { UseShellExecute = true });
            return c;
        }
        catch (Exception) when (
            c.Kind == "app" &&
            Uri.TryCreate(s.MoaWeb, UriKind.Absolute, out var fallback) &&
            fallback.Scheme == "https"
        )
        {
            // Reached only when the app launch threw and the web address passes the same https
            // check; a failing web launch, or a failure when the kind was "web", propagates.
            Process.Start(new ProcessStartInfo(s.MoaWeb) { UseShellExecute = true });
            return new ("web", s.MoaWeb);
        }
    }
}
