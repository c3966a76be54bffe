/*
 * Builds a modal dialog that explains a failed AI request from an AiRequestException. It shows a
 * title, the HTTP status and error code, the reason, a bordered box with next steps, optional help
 * hyperlinks and a collapsed read-only details box. Show simply opens the window that CreateWindow
 * builds, and CreateWindow returns it unshown so a caller can show it another way. The bottom row
 * gets key and settings buttons only when their callbacks are supplied, followed by copy and close
 * buttons that are always present.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AIExplorer.Services;
using DialogOwner = System.Windows.Window;

namespace AIExplorer.Views;

public static class AiErrorDialog
{
    /// <summary>
    /// Allow-list for help hyperlinks: a clicked link opens only when its host matches one of these
    /// entries, compared without regard to case; any other URL is ignored without a message.
    /// </summary>
    private static readonly string[] HelpHosts = ["platform.openai.com", "developers.openai.com"];

    public static void Show(
        DialogOwner owner,
        AiRequestException error,
        Action? configureKey = null,
        Action? configureSettings = null)
    {
        CreateWindow(owner, error, configureKey, configureSettings).ShowDialog();
    }

    internal static Window CreateWindow(
        DialogOwner owner,
        AiRequestException error,
        Action? configureKey = null,
        Action? configureSettings = null)
    {
        var root = new DockPanel { Margin = new(22) };
        var actions = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 18, 0, 0)
        };
        // The action row is docked to the bottom and added before the scroll viewer, so the scroll
        // viewer, as the last child, fills the remaining space and the buttons stay visible
        // however long the content grows.
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        var content = new StackPanel();
        root.Children.Add(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new(0, 0, 12, 0)
        });

        // The window variable is captured by the hyperlink, copy and action handlers below, which
        // use it as the owner of their message boxes and as the dialog they close.
        var window = Dialogs.Create(owner, "AI 요청 오류", root, 700, 650);
        window.MinWidth = 530;
        window.MinHeight = 400;

        var title = new TextBlock
        {
            Text = $"오류 · {error.Title}",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 14)
        };
        AiErrorNotice.SetTone(title, true);
        content.Children.Add(title);
        // The code part takes the first non-empty value of ErrorCode, then ErrorType, then the
        // Kind enum name; for example, an error with an empty code but a type shows the type, and
        // a null StatusCode shows a no-response label instead of a number.
        var status = new TextBlock
        {
            Text = $"HTTP {(error.StatusCode?.ToString() ?? "응답 없음")}   ·   {(error.ErrorCode.Length > 0 ? error.ErrorCode : error.ErrorType.Length > 0 ? error.ErrorType : error.Kind.ToString())}",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 14)
        };
        status.SetResourceReference(TextBlock.ForegroundProperty, "ExplorerMuted");
        content.Children.Add(status);
        content.Children.Add(new TextBlock
        {
            Text = error.Reason,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
            Margin = new(0, 0, 0, 16)
        });

        var guidance = new StackPanel { Margin = new(13) };
        guidance.Children.Add(new TextBlock
        {
            Text = "해결 방법",
            FontWeight = FontWeights.SemiBold,
            Margin = new(0, 0, 0, 7)
        });
        var nextAction = new TextBlock
        {
            Text = error.NextAction,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21
        };
        AiErrorNotice.SetTone(nextAction, true);
        guidance.Children.Add(nextAction);
        var guidanceBorder = new Border
        {
            Child = guidance,
            CornerRadius = new(8),
            BorderThickness = new(1),
            Margin = new(0, 0, 0, 14)
        };
        guidanceBorder.SetResourceReference(Border.BorderBrushProperty, "ExplorerBorder");
        content.Children.Add(guidanceBorder);

        // The links panel is added only when there is at least one link, so an empty list leaves
        // no blank gap.
        if (error.HelpLinks.Count > 0)
        {
            var linkPanel = new WrapPanel { Margin = new(0, 0, 0, 12) };
            foreach (var link in error.HelpLinks)
            {
                var paragraph = new TextBlock { Margin = new(0, 0, 20, 8) };
                var hyperlink = new Hyperlink(new Run(link.Title));
                hyperlink.Click += (_, _) =>
                {
                    try
                    {
                        // Validation happens at click time: a relative URL, a non-https scheme or
                        // an unlisted host does nothing, and any exception from Process.Start is
                        // shown in a message box instead of escaping the event handler.
                        if (Uri.TryCreate(link.Url, UriKind.Absolute, out var uri) &&
                            uri.Scheme == Uri.UriSchemeHttps &&
                            HelpHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
                            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                    }
                    catch (Exception ex) { Dialogs.Message(window, ex.Message); }
                };
                paragraph.Inlines.Add(hyperlink);
                linkPanel.Children.Add(paragraph);
            }
            content.Children.Add(linkPanel);
        }

        var details = new TextBox
        {
            Text = error.Details,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MinHeight = 160,
            MaxHeight = 280,
            Padding = new(9),
            Margin = new(0, 9, 0, 0),
            FontFamily = new("Consolas, Malgun Gothic"),
            FontSize = 11
        };
        content.Children.Add(new Expander
        {
            Header = "세부 정보 · 오류 코드와 요청 ID",
            Content = details,
            IsExpanded = false
        });

        // The key button needs both a key-related error and a callback; each action button closes
        // the dialog before running its callback.
        if (error.IsKeyIssue && configureKey is not null)
            actions.Children.Add(Dialogs.Button("AI 키 관리", () =>
            {
                window.Close();
                configureKey();
            }));
        if (configureSettings is not null)
            actions.Children.Add(Dialogs.Button("AI 설정", () =>
            {
                window.Close();
                configureSettings();
            }));

        // Declared as null first so the lambda can refer to its own button; the label switches to
        // the done text only after SetText succeeds.
        Button? copy = null;
        copy = Dialogs.Button("진단 정보 복사", () =>
        {
            try
            {
                Clipboard.SetText(error.Details);
                copy!.Content = "복사 완료";
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Another program holding the clipboard surfaces as a COMException; only that case
                // is caught, and the user is asked to try again.
                Dialogs.Message(window, "클립보드가 다른 프로그램에서 사용 중입니다. 잠시 후 다시 복사해 주세요.");
            }
        });
        actions.Children.Add(copy);
        var close = Dialogs.Button("닫기", () => window.Close(), primary: true);
        // IsCancel makes the Esc key trigger this button, closing the dialog.
        close.IsCancel = true;
        actions.Children.Add(close);
        return window;
    }
}
