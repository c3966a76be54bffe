/*
 * Runs two self-test suites against a live main window and its services, each recording named
 * checks into the shared results list and reporting them under one label. The first suite covers
 * PDF link areas, notes and shortcuts, the to-do board and calendar panel, and the cloud-drive
 * desktop.ini test. The second suite builds a small MP4 and then drives the preview's video view
 * through opening, playback, seeking, volume, file release, broken input and cancellation. Both
 * suites clear results first, wait for the window to be ready, and report in a finally block so
 * that results are still written when a check throws.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    internal static async Task RunUpdateAsync(MainWindow window, AppServices services)
    {
        // The results list is shared by every suite in this class, so it is cleared here so that
        // the earlier run's checks do not show up in this report.
        results.Clear();
        await window.WhenReady;
        var folder = Work(services);
        try
        {
            await Check("PDF의 웹 링크, 내부 페이지, 확대·회전 좌표", () =>
            {
                // The document is disposed at the end of the lambda, so both renders must happen
                // inside it.
                using var document = new PdfiumDocument(LinkedPdf(folder), null);
                var preview = document.Render(0, 200, 0, 1);
                // The second render uses different arguments from the first, and the final
                // assertion expects the first link's bounds to change between them.
                var rotated = document.Render(0, 365, 1, 1.5);
                // Three link annotations are written to page one, but only two are expected, so
                // the link with the file-scheme URI must be left out.
                Assert(preview.Links.Count == 2 && rotated.Links.Count == 2, "웹/페이지 링크만 인식");
                // The internal link's destination is the second page object, so its zero-based
                // page index is 1.
                Assert(preview.Links.Any(l => l.Page == 1)
                    && preview.Links.Any(l => l.Address?.AbsoluteUri == "https://example.com/manual"), "문서 내부 및 웹 대상");
                Assert(preview.Links.All(l => l.Bounds is { Width: > 0, Height: > 0 })
                    && rotated.Links.All(l => l.Bounds is { Width: > 0, Height: > 0 })
                    && preview.Links[0].Bounds != rotated.Links[0].Bounds, "회전으로 선택 영역 갱신");
                return Task.CompletedTask;
            });

            await Check("제목 없는 메모와 파일·웹 바로가기, 이름 충돌 방지", async () =>
            {
                // An empty title and a blank title are both expected to fall back to the default
                // name, so the second note must be numbered to avoid clashing with the first.
                var note = services.Files.CreateNote(folder, MainWindow.NoteName(""));
                var second = services.Files.CreateNote(folder, MainWindow.NoteName(" "));
                Assert(note != second && Path.GetExtension(note) == ".txt" && Path.GetFileName(note) == "새 메모.txt", "메모 이름 기본값 또는 번호 부여");
                var link = services.Files.CreateShortcut(folder, "", note);
                var web = services.Files.CreateShortcut(folder, "", "https://example.com/manual");
                Assert(File.Exists(link) && new FileInfo(link).Length > 0 && link.EndsWith(".lnk"), "Windows 파일 바로가기");
                Assert(web.EndsWith(".url") && File.ReadAllText(web).Contains("URL=https://example.com/manual", StringComparison.Ordinal), "웹 바로가기");

                var pane = window.PrimaryPane;
                // The note must be listed in the pane before it can be selected and before its
                // context menu can be built.
                await window.NavigateAsync(folder, pane, true, true);
                pane.Select(note, false);
                Assert(pane.BuildContextMenu().Items.OfType<MenuItem>().Any(i => Equals(i.Header, "Windows 탐색기로 열기") && i.IsEnabled), "단일 파일의 Windows 탐색기 메뉴");
            });

            await Check("보드 내부 포스팅, 보드·캘린더 탭과 단일 카드 상세", async () =>
            {
                // The board reads from the shared store, so the panel created below shows the
                // dated card and the posting saved here.
                var todoService = new TodoService(services.Store);
                var card = todoService.Save(new TodoItem { Title = "215 시험 일정", Due = DateTime.Today, Status213 = "doing" });
                todoService.Save(new TodoItem { Title = "215 상시 참조", IsPosting = true });
                var panel = new TodoPanel(services);
                var host = new Window { Owner = window, Content = panel, Width = 1350, Height = 720 };
                try
                {
                    host.Show();
                    // Settle is awaited after every show or resize so that layout and template
                    // application finish before the assertions read visual state.
                    await Settle();
                    Assert(panel.TodoTabs.Items.Cast<TabItem>().Select(t => t.Header).SequenceEqual(new object[] { "보드", "캘린더" }), "두 보기 전환 탭");
                    var boardTab = (TabItem)panel.TodoTabs.Items[0];
                    var calendarTab = (TabItem)panel.TodoTabs.Items[1];
                    // TabChrome is looked up through each tab's template, so the lookup only works
                    // once the templates are applied by Settle.
                    var boardChrome = boardTab.Template.FindName("TabChrome", boardTab) as Border;
                    var calendarChrome = calendarTab.Template.FindName("TabChrome", calendarTab) as Border;
                    Assert(boardChrome is not null && calendarChrome is not null
                        && !Equals(boardChrome.Background, calendarChrome.Background), "선택 탭과 다른 탭의 배경 표시 구분");
                    Assert(panel.PostingSurface.IsVisible, "보드 내부 상시 포스팅");
                    // The card is selected before switching to the calendar tab, so the next
                    // assertion can show that the selection carries over.
                    panel.Select213(card.Id);
                    panel.TodoTabs.SelectedIndex = 1;
                    await Settle();
                    Assert(!panel.PostingSurface.IsVisible && panel.SelectedId == card.Id, "캘린더 전환 후 선택 유지");

                    // At width 850 the detail surface is expected below the board in row 1 and
                    // column 0. At width 1500 it is expected to its right in row 0 and column 1.
                    host.Width = 850;
                    await Settle();
                    Assert(Grid.GetRow(panel.DetailSurface) == 1 && Grid.GetColumn(panel.DetailSurface) == 0, "좁은 화면에서 동일한 하단 상세");
                    host.Width = 1500;
                    await Settle();
                    Assert(Grid.GetRow(panel.DetailSurface) == 0 && Grid.GetColumn(panel.DetailSurface) == 1
                        && panel.SelectedId == card.Id, "넓은 화면에서 동일한 우측 상세");

                    var menu = new ContextMenu();
                    // The card's own id is passed as the selection, which gives the single-card
                    // menu.
                    panel.FillCardMenu(menu, card, [card.Id]);
                    var editIcon = (TextBlock)menu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "편집")).Icon;
                    var deleteIcon = (TextBlock)menu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "삭제")).Icon;
                    Assert(editIcon.Text != deleteIcon.Text, "기능별 우클릭 아이콘");
                }
                finally { host.Close(); }
            });

            await Check("Google Drive 표시 파일 식별과 사용자 설정 보존", () =>
            {
                // The ini content is encoded as UTF-16, so the recognizer is tested on bytes in
                // that encoding rather than on a string.
                var shell = System.Text.Encoding.Unicode.GetBytes(
                    "[.ShellClassInfo]\r\nConfirmFileOp=0\r\nIconResource=C:\\Program Files\\Google\\Drive File Stream\\1.0\\GoogleDriveFS.exe,0\r\n[ViewState]\r\nMode=\r\nVid=\r\nFolderType=Generic\r\nLogo=\r\n");
                Assert(FileService.IsDriveShellIni(shell), "Google Drive 표시용 파일");
                // This is the same content with one extra InfoTip line, and it must not be
                // recognized, so a user's own additions keep the file from being treated as the
                // drive's.
                var custom = System.Text.Encoding.Unicode.GetBytes(
                    "[.ShellClassInfo]\r\nConfirmFileOp=0\r\nIconResource=C:\\Program Files\\Google\\Drive File Stream\\1.0\\GoogleDriveFS.exe,0\r\n[ViewState]\r\nMode=\r\nVid=\r\nFolderType=Generic\r\nLogo=\r\nInfoTip=내 설정\r\n");
                Assert(!FileService.IsDriveShellIni(custom), "사용자 설정 추가 파일 보존");
                // This is a UTF-8 ini with a different icon resource, and it must also be left
                // alone.
                Assert(!FileService.IsDriveShellIni(System.Text.Encoding.UTF8.GetBytes("[.ShellClassInfo]\r\nIconResource=imageres.dll,0")), "다른 desktop.ini 보존");
                return Task.CompletedTask;
            });
        }
        finally { Report(services, "update215"); }
    }

    /// <summary>
    /// Writes a two-page PDF whose first page has three link annotations: a web URI, a destination
    /// on page two, and a file-scheme URI. Object numbers are the array index plus one, so the
    /// catalog is object 1 (matching /Root 1 0 R), the pages are objects 3 and 4, and the
    /// annotations are objects 5 to 7.
    /// </summary>
    private static string LinkedPdf(string directory)
    {
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] /Annots [5 0 R 6 0 R 7 0 R] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] >>",
            "<< /Type /Annot /Subtype /Link /Rect [20 220 140 247] /A << /S /URI /URI (https://example.com/manual) >> >>",
            "<< /Type /Annot /Subtype /Link /Rect [20 160 140 187] /Dest [4 0 R /Fit] >>",
            "<< /Type /Annot /Subtype /Link /Rect [20 100 140 127] /A << /S /URI /URI (file:///C:/blocked) >> >>"
        };
        var text = new System.Text.StringBuilder("%PDF-1.4\n");
        // Each offset is taken before its "N 0 obj" header is written, because that is where the
        // cross-reference table must point.
        var offsets = new int[objects.Length];
        for (var i = 0; i < objects.Length; i++)
        {
            offsets[i] = text.Length;
            text.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        var xref = text.Length;
        // The table starts with the free entry for object 0, so its count and the trailer /Size
        // are the object count plus one, here 8.
        text.Append("xref\n0 ").Append(offsets.Length + 1).Append("\n0000000000 65535 f \n");
        // Offsets are zero-padded to ten digits (for example 9 becomes 0000000009), which keeps
        // every entry at a fixed width.
        foreach (var offset in offsets) text.Append(offset.ToString("D10")).Append(" 00000 n \n");
        text.Append("trailer\n<< /Size ").Append(offsets.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n")
            .Append(xref).Append("\n%%EOF");
        var path = Path.Combine(directory, "links215.pdf");
        // ASCII is used so that each character is one byte, which keeps the character offsets
        // recorded above equal to byte offsets in the file.
        File.WriteAllText(path, text.ToString(), System.Text.Encoding.ASCII);
        return path;
    }

    /// <summary>
    /// Renders one 160 by 96 frame at 96 DPI and passes it to Mp4VideoFixture. The suite then
    /// expects a video of about two seconds with exactly those dimensions.
    /// </summary>
    private static async Task<string> CreateVideoPreviewFixtureAsync(string directory)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(20, 90, 180)), null,
                new Rect(0, 0, 160, 96));
            context.DrawText(new FormattedText("KVDF video", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 30, Brushes.White, 1),
                new System.Windows.Point(16, 28));
        }
        var bitmap = new RenderTargetBitmap(160, 96, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var path = Path.Combine(directory, "sample.mp4");
        var data = AIExplorer.Interop.Mp4VideoFixture.Create(bitmap, 2);
        await File.WriteAllBytesAsync(path, data);
        return path;
    }

    public static async Task RunVideoPreviewUiAsync(MainWindow w, AppServices s)
    {
        results.Clear();
        await w.WhenReady;
        var root = Path.Combine(Work(s), "동영상미리보기");
        Directory.CreateDirectory(root);
        var preview = w.DocumentPreview;
        var timeline = new List<string>();
        var traceWatch = Stopwatch.StartNew();
        // Each playback trace is stamped with elapsed milliseconds in invariant format, for
        // example "412.5ms ...", and written to video-timeline.json at the end.
        preview.VideoView.PlaybackTraceForTests = trace =>
            timeline.Add(traceWatch.Elapsed.TotalMilliseconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "ms " + trace);
        var external = 0;
        // This counts every request to open the original file, and the last check requires it to
        // stay at zero.
        Func<FileEntry, Task> tracker = _ => { external++; return Task.CompletedTask; };
        preview.OriginalOpenRequested += tracker;
        try
        {
            string path = "";
            await Check("사용자 파일 없이 작은 무음 MP4 검증 영상 생성", async () =>
            {
                path = await CreateVideoPreviewFixtureAsync(root);
                Assert(File.Exists(path) && new FileInfo(path).Length > 0, "2초 단색 MP4 생성");
            });

            await Check("MP4 선택 후 플레이어 열림·기본 일시정지·재생/탐색/볼륨", async () =>
            {
                w.SetPreview(true);
                await w.NavigateAsync(root, null, true, true);
                // ShowAsync is not awaited yet, so the next assertion can observe that the preview
                // is not ready before the media has opened.
                var open = preview.ShowAsync(s.Files.Entry(path), null);
                Assert(!preview.PreviewReady, "MediaOpened 전에는 미리보기 준비 아님");
                await open;
                var video = preview.VideoView;
                Assert(video.IsReady && preview.PreviewReady && video.VideoWidth == 160 && video.VideoHeight == 96, "동영상 크기와 열림 상태");
                Assert(Math.Abs(video.Duration.TotalSeconds - 2) < .25 && !video.IsPlaying && video.Position.TotalSeconds < .2, "2초 영상 자동 재생 안 함");
                video.Play();
                Assert(video.IsPlaying, "수동 재생 요청 상태");
                // This polls for at most 25 times 40 ms, about one second, until the position
                // passes 0.1 s, and logs a state sample on each round.
                for (var i = 0; i < 25 && video.Position.TotalSeconds < .1; i++)
                {
                    await Task.Delay(40);
                    timeline.Add(traceWatch.Elapsed.TotalMilliseconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "ms sample " + video.PlaybackStateForTests);
                }
                Assert(video.IsReady && video.Position.TotalSeconds > .05, "수동 재생 위치 진행: " + video.PlaybackStateForTests);
                video.Pause();
                Assert(!video.IsPlaying, "일시정지");
                video.Seek(TimeSpan.FromSeconds(1));
                await Task.Delay(100);
                Assert(Math.Abs(video.Position.TotalSeconds - 1) < .25, "재생 위치 탐색: " + video.PlaybackStateForTests);
                video.Play();
                // An ended event raised right after a seek and play stands in for a late end
                // notification, and playback must keep going.
                video.PlayerForTests.RaiseEvent(new RoutedEventArgs(MediaElement.MediaEndedEvent));
                Assert(video.IsPlaying, "이전 종료 알림이 탐색 후 새 재생을 멈추지 않음");
                video.Pause();
                video.VolumeBar.Value = .25;
                Assert(Math.Abs(video.Volume - .25) < .01, "볼륨 조절");

                // For a 2 s video this seeks to 1.65 s. The loop then waits up to 5 s for playback
                // to stop by itself, and the position must reach at least 1.85 s.
                video.Seek(video.Duration - TimeSpan.FromMilliseconds(350));
                video.Play();
                var ending = Stopwatch.StartNew();
                while (video.IsPlaying && ending.Elapsed < TimeSpan.FromSeconds(5))
                    await Task.Delay(40);
                Assert(video.IsReady && !video.IsPlaying && video.Position >= video.Duration - TimeSpan.FromMilliseconds(150),
                    "정상 끝 재생 후 일시정지·버튼 상태: " + video.PlaybackStateForTests);

                var screenshots = Path.Combine(s.DataRoot, "screenshots");
                Directory.CreateDirectory(screenshots);
                await Settle();
                CaptureService.Save(CaptureService.Snapshot(w, (int)w.ActualWidth, (int)w.ActualHeight),
                    screenshots, "video-MP4미리보기", "png", false);
            });

            await Check("다른 파일 선택과 Empty는 동영상 핸들 해제", async () =>
            {
                var text = Path.Combine(root, "다음문서.txt");
                File.WriteAllText(text, "다음 문서");
                await preview.ShowAsync(s.Files.Entry(text));
                Assert(preview.Current?.Path == text && !preview.VideoView.IsReady && preview.VideoView.CurrentPath is null, "선택 전환 시 영상 해제");

                var exclusive = false;
                // This retries an exclusive open for up to 40 times 50 ms, about two seconds,
                // because the media handle may be released a moment after the preview switches.
                for (var i = 0; i < 40 && !exclusive; i++)
                {
                    try { using var ignored = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); exclusive = true; }
                    catch (IOException) { await Task.Delay(50); }
                }
                Assert(exclusive, "영상 파일을 배타적으로 열 수 있음");
                // The video is reopened so that Empty can be checked on a loaded video as well as
                // on a switch of selection.
                await preview.ShowAsync(s.Files.Entry(path));
                preview.Empty();
                Assert(!preview.VideoView.IsReady && preview.VideoView.CurrentPath is null && !preview.PreviewReady, "Empty에서 영상 해제");
            });

            await Check("손상된 영상 오류·선택 취소·외부 앱 자동 실행 없음", async () =>
            {
                var broken = Path.Combine(root, "잘못된영상.mp4");
                // Plain text under an mp4 name must lead to an error message, not a ready preview.
                File.WriteAllText(broken, "이 파일은 동영상이 아닙니다.");
                await preview.ShowAsync(s.Files.Entry(broken));
                Assert(!preview.PreviewReady && !preview.VideoView.IsReady && !string.IsNullOrWhiteSpace(preview.VideoView.ErrorMessage), "오류 안내 상태");

                var text = Path.Combine(root, "취소후문서.txt");
                File.WriteAllText(text, "취소 후 선택");
                var watch = Stopwatch.StartNew();
                // The video open is started without awaiting it and is then replaced by a text
                // selection. Both tasks must complete within 3 s, and the text must end up as the
                // current item.
                var old = preview.ShowAsync(s.Files.Entry(path));
                await preview.ShowAsync(s.Files.Entry(text));
                await old;
                watch.Stop();
                Assert(watch.Elapsed < TimeSpan.FromSeconds(3) && preview.Current?.Path == text && preview.VideoView.CurrentPath is null, "새 선택으로 영상 열기 빠르게 취소");
                Assert(external == 0, "원본 앱을 자동 실행하지 않음");
            });
        }
        finally
        {
            // The preview is emptied before the trace hook and the event handler are removed, so
            // the file is not left open for the next suite.
            preview.Empty();
            preview.VideoView.PlaybackTraceForTests = null;
            File.WriteAllText(Path.Combine(s.DataRoot, "video-timeline.json"), JsonSerializer.Serialize(timeline, new JsonSerializerOptions { WriteIndented = true }));
            preview.OriginalOpenRequested -= tracker;
            Report(s, "video");
        }
    }
}
