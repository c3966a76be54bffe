/*
 * Helpers for AI views. AiOrganizationScope turns a file-list selection into the folders and
 * per-folder file sets that an organizing run should cover. AiErrorNotice maps any exception to a
 * reason, a resolution and an optional detail, and writes that text into a TextBlock in the error
 * brush. AiWorkInputException carries a resolution next to its message so that AiErrorNotice can
 * show it.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using WpfClipboard = System.Windows.Clipboard;
using CommandBinding = System.Windows.Input.CommandBinding;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using AIExplorer.Core;
using AIExplorer.Services;
using System.Runtime.InteropServices;
using System.Net.Http;
using Markdig;

namespace AIExplorer.Views;
/// <summary>
/// A null SelectedFiles means everything inside Folder is in scope; otherwise only the listed files
/// in that folder are.
/// </summary>
internal sealed record AiOrganizationScope(string Folder, IReadOnlyList<FileEntry>? SelectedFiles)
{
    public string Label => SelectedFiles is null
        ? $"폴더 안의 항목 · {Folder}"
        : $"선택 파일 {SelectedFiles.Count:N0}개 · {Folder}";

    internal static IReadOnlyList<AiOrganizationScope> FromSelection(IReadOnlyList<FileEntry> selected)
    {
        // Links and paths that are not fully qualified are dropped, and each remaining path is
        // normalized and loses any trailing separator before a case-insensitive dedupe, so C:\A\
        // and c:\a count once.
        var files = selected
            .Where(entry => !entry.IsLink && Path.IsPathFullyQualified(entry.Path))
            .Select(entry => (entry, path: Path.TrimEndingDirectorySeparator(Path.GetFullPath(entry.Path))))
            .DistinctBy(item => item.path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var folders = files.Where(item => item.entry.IsDirectory).Select(item => item.path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scopes = folders.Select(folder => new AiOrganizationScope(folder, null)).ToList();

        // Files are grouped by their exact parent folder. A group whose parent was also selected
        // is dropped as already covered, and a null parent is skipped. A file in a subfolder of a
        // selected folder still gets its own scope. Example: selecting folder C:\A plus files
        // C:\A\x.txt and C:\B\y.txt gives two scopes, C:\A whole and C:\B with y.txt only.
        foreach (var group in files.Where(item => !item.entry.IsDirectory)
                     .GroupBy(item => Path.GetDirectoryName(item.path), StringComparer.OrdinalIgnoreCase))
        {
            if (group.Key is not null && !folders.Contains(group.Key))
                scopes.Add(new(group.Key, group.Select(item => item.entry).ToArray()));
        }
        return scopes;
    }
}

internal sealed record AiErrorNotice(string Reason, string Resolution, string Detail = "")
{
    internal const string BrushKey = "ExplorerError";
    /// <summary>
    /// Arm order matters: FileNotFoundException and DirectoryNotFoundException derive from
    /// IOException and must come before it, and anything unmatched gets the generic message. For
    /// AiRequestException, Title becomes the reason and its Reason becomes the detail.
    /// </summary>
    internal static AiErrorNotice From(Exception error) => error switch
    {
        AiRequestException exact => new(exact.Title, exact.NextAction, exact.Reason),
        LocalChatGpt.ChatGptPlan.Failure exact => new(exact.Message, exact.Resolution),
        AiWorkInputException exact => new(exact.Message, exact.Resolution),
        AiKeyRequiredException => new(
            "AI 연결을 사용할 수 없습니다.",
            "AI 연결 설정에서 ChatGPT 계정을 다시 연결하거나 OpenAI API 키를 확인해 주세요."),
        TimeoutException => new(
            "AI 응답 대기 시간이 초과됐습니다.",
            "인터넷 연결을 확인하고 분석할 파일이나 요청 내용을 줄여 다시 시도해 주세요."),
        HttpRequestException => new(
            "AI 서버에 연결하지 못했습니다.",
            "이 PC의 인터넷 연결과 프록시 설정을 확인한 뒤 다시 시도해 주세요."),
        JsonException => new(
            "AI 응답 형식을 읽지 못했습니다.",
            "AI 연결 설정에서 사용할 수 있는 모델을 선택하고 다시 시도해 주세요."),
        UnauthorizedAccessException => new(
            "필요한 파일에 접근할 권한이 없습니다.",
            "이 PC에서 파일이나 저장 폴더를 열 수 있는지 확인해 주세요."),
        FileNotFoundException or DirectoryNotFoundException => new(
            "선택한 파일이나 폴더를 찾을 수 없습니다.",
            "파일 목록을 새로 고친 뒤 항목을 다시 선택해 주세요."),
        System.Security.Cryptography.CryptographicException => new(
            "저장된 연결 정보를 읽거나 저장할 수 없습니다.",
            "이 Windows 계정에서 AI 연결 설정을 열어 다시 연결해 주세요."),
        IOException => new(
            "파일을 읽거나 저장하지 못했습니다.",
            "파일을 다른 프로그램에서 사용 중인지와 저장 공간을 확인해 주세요."),
        _ => new(
            "AI 작업을 완료하지 못했습니다.",
            "AI 연결 설정에서 사용 중인 연결을 확인하고, 같은 오류가 계속되면 다른 문서로 다시 시도해 주세요.")
    };

    /// <summary>
    /// A reason that already contains the error marker is used as it is, which avoids a doubled
    /// prefix. The detail gets its own line only when it is non-empty, and the resolution always
    /// ends the text.
    /// </summary>
    internal string Text =>
        (Reason.Contains(" · 오류 · ", StringComparison.Ordinal) ? Reason : "오류 · " + Reason)
        + (Detail.Length > 0 ? "\n" + Detail : "")
        + "\n해결 방법 · " + Resolution;

    internal static void Show(TextBlock target, string text, AiErrorNotice? error = null)
    {
        // A notice, when given, replaces the plain text, and the tone follows whether a notice was
        // passed.
        target.Text = error?.Text ?? text;
        SetTone(target, error is not null);
    }

    internal static void SetTone(TextBlock target, bool error)
    {
        // SetResourceReference keeps the brush tracking resource changes; ClearValue restores the
        // styled or inherited foreground instead of fixing a colour.
        if (error)
            target.SetResourceReference(TextBlock.ForegroundProperty, BrushKey);
        else
            target.ClearValue(TextBlock.ForegroundProperty);
    }
}

/// <summary>
/// Deriving from InvalidOperationException lets handlers for that type still catch it, while
/// AiErrorNotice.From reads its Resolution.
/// </summary>
internal sealed class AiWorkInputException(string reason, string resolution) : InvalidOperationException(reason)
{
    internal string Resolution { get; } = resolution;
}
