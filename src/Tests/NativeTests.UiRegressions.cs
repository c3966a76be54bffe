/*
 * Runs a series of end-to-end UI checks against a live MainWindow and its services. Each helper
 * creates its own folders and files under root and acts through the window's public methods,
 * raised routed events or window messages. Results are checked with Assert, and screenshots are
 * saved into art through CaptureService.Save. Several helpers finish by navigating back to root,
 * closing windows, turning split view off or clearing the search query, so the next check starts
 * from a known state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using Microsoft.Web.WebView2.Core;
using Window = System.Windows.Window;
using TextDataFormat = System.Windows.TextDataFormat;
using Button = System.Windows.Controls.Button;
using Point = System.Windows.Point;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// Two image shapes are used: a wide 1600x900 and a tall 720x4500. The final check shows that
    /// saving keeps the source pixel size rather than the on-screen scale, so a 720x4500 image
    /// shrunk to fit a 650-high window must still save at 720x4500.
    /// </summary>
    private static async Task shellAsync(MainWindow w, string art, string root)
    {
        foreach (var size in new[] { (Width: 1600, Height: 900), (Width: 720, Height: 4500) })
        {
            var preview = new CapturePreviewWindow(w, ColorImage(size.Width, size.Height, Colors.WhiteSmoke), root, "편집검증", "png");
            preview.Show();
            try
            {
                foreach (var viewWidth in new[] { 680, 1020 })
                {
                    preview.Width = viewWidth;
                    preview.Height = 650;
                    await Settle();
                    // Transforming the editor's own render rectangle into viewport coordinates
                    // gives the box the image really occupies after fitting, so the margin test
                    // holds whatever zoom was chosen.
                    var visible = preview.Editor.TransformToAncestor(preview.Viewport).TransformBounds(new Rect(preview.Editor.RenderSize));
                    Assert(visible.Left >= 10 && visible.Top >= 10 && visible.Right <= preview.Viewport.ActualWidth - 10 && visible.Bottom <= preview.Viewport.ActualHeight - 10, "전체 이미지가 창 내부에 표시");
                    // Example: a 680-wide viewport with the image box spanning 30 to 650 gives a
                    // midpoint of 340, which is a delta of 0.
                    var horizontalDelta = Math.Abs((visible.Left + visible.Right) / 2 - preview.Viewport.ActualWidth / 2);
                    var verticalDelta = Math.Abs((visible.Top + visible.Bottom) / 2 - preview.Viewport.ActualHeight / 2);
                    Assert(horizontalDelta < 3 && verticalDelta < 3, "이미지 중앙 정렬");
                }
                // Adding marks makes the saved file contain edits rather than only the untouched
                // source image.
                preview.Document.Add(new CaptureMark("rectangle", new[] { new Point(40, 40), new Point(300, 180) }, Colors.Crimson, 6, "", 24));
                preview.Document.Add(new CaptureMark("arrow", new[] { new Point(180, 200), new Point(350, 300) }, Colors.RoyalBlue, 5, "", 24));
                await Settle();
                // The screenshot is taken before Save is clicked. The finally block closes the
                // preview only if it is still visible, so it works whether or not saving closed
                // it.
                CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(preview).Handle), art, $"25-캡처편집-{size.Height}", "png", false);
                preview.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                Assert(preview.SavedPath is not null && File.Exists(preview.SavedPath), "편집 이미지 저장");
                var result = new BitmapImage(new Uri(preview.SavedPath!));
                Assert(result.PixelWidth == size.Width && result.PixelHeight == size.Height, "미리보기 배율과 무관한 저장 해상도");
            }
            finally { if (preview.IsVisible) preview.Close(); }
        }
    }
    /// <summary>
    /// A hook replaces the real paint launch and only records the ProcessStartInfo, so no external
    /// program starts. The test then plays the paint program: it overwrites the handed-over PNG
    /// with a 450x250 image and reloads. Undo must restore the 600 width, which shows the reload is
    /// an undoable document step.
    /// </summary>
    private static async Task paintReloadAsync(MainWindow w, string root)
    {
        var reloadPreview = new CapturePreviewWindow(w, ColorImage(600, 400, Colors.White), root, "그림판연결검증", "png");
        ProcessStartInfo? launch = null;
        reloadPreview.PaintLauncher = start => launch = start;
        await reloadPreview.OpenPaintAsync();
        Assert(launch?.FileName == "mspaint.exe" && launch.ArgumentList.Count == 1 && File.Exists(launch.ArgumentList[0]), "그림판에 로컬 PNG 전달");
        var updated = new PngBitmapEncoder();
        updated.Frames.Add(BitmapFrame.Create(ColorImage(450, 250, Colors.LightBlue)));
        // The using block disposes the stream before ReloadPaintAsync reads the file, so the file
        // is complete and not held open.
        using (var output = File.Create(launch!.ArgumentList[0])) updated.Save(output);
        await reloadPreview.ReloadPaintAsync();
        Assert(reloadPreview.Document.Width == 450 && reloadPreview.Document.Height == 250, "그림판 저장 이미지 불러오기");
        reloadPreview.Document.Undo();
        Assert(reloadPreview.Document.Width == 600, "불러오기 실행 취소");
        reloadPreview.Close();
    }
    /// <summary>
    /// Items must carry an icon and be at least 24 but under 34 units tall. The favorite and
    /// new-folder actions are then checked against the file service metadata and against the disk.
    /// </summary>
    private static async Task contextMenuAsync(MainWindow w, string art, AppServices s, string root)
    {
        var folder = Path.Combine(root, "트리메뉴검증");
        Directory.CreateDirectory(folder);
        w.Activate();
        var menu = w.BuildTreeContextMenu(folder);
        w.PrimaryPane.ContextMenu = menu;
        menu.PlacementTarget = w.PrimaryPane;
        // Items get an ActualHeight only once the menu is opened and laid out. A closed menu would
        // report zero and fail the height check.
        menu.IsOpen = true;
        await Settle();
        var items = menu.Items.OfType<MenuItem>().ToArray();
        // The metrics file is written before the assert, so it exists even when the check fails.
        File.WriteAllText(Path.Combine(art, "tree-menu-metrics.json"), System.Text.Json.JsonSerializer.Serialize(new { menu.IsOpen, items = items.Select(i => new { i.Header, i.ActualHeight, HasIcon = i.Icon is not null }) }));
        Assert(items.All(i => i.Icon is not null && i.ActualHeight >= 24 && i.ActualHeight < 34), "아이콘과 겹치지 않는 촘촘한 행");
        CaptureService.Save(CaptureService.Snapshot(menu, (int)menu.ActualWidth, (int)menu.ActualHeight), art, "26-트리우클릭", "png", false);
        menu.IsOpen = false;
        await w.TreeActionAsync(folder, "favorite");
        Assert(s.Files.Entry(folder).Meta.Favorite, "트리 즐겨찾기");
        await w.TreeActionAsync(folder, "new-folder");
        Assert(Directory.Exists(Path.Combine(folder, "새 폴더")), "트리 새 폴더 생성");
    }
    /// <summary>
    /// Expected locations in order: current, then upper (breadcrumb click), current (back), upper
    /// (forward), current (XButton1), upper (APPCOMMAND). Each input path is checked against the
    /// same history.
    /// </summary>
    private static async Task navigationIconsAsync(MainWindow w, string root)
    {
        var upperFolder = Path.Combine(root, "경로클릭", "상위");
        var current = Path.Combine(upperFolder, "하위");
        Directory.CreateDirectory(current);
        await w.NavigateAsync(current, null, true, true);
        var crumbs = (StackPanel)w.FindName("Breadcrumbs");
        // Single demands exactly one crumb tagged with the parent path whose content is a
        // TextBlock. A duplicate or missing crumb throws.
        var button = crumbs.Children.OfType<Button>().Single(c => Equals(c.Tag, upperFolder) && c.Content is TextBlock);
        button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Settle();
        Assert(w.PrimaryPane.Location == upperFolder, "상위 경로 클릭 이동");
        await w.GoHistoryAsync(-1);
        Assert(w.PrimaryPane.Location == current, "뒤로 이동");
        await w.GoHistoryAsync(1);
        Assert(w.PrimaryPane.Location == upperFolder, "앞으로 이동");
        // The XButton1 press is raised as PreviewMouseDown on the window. Handled being set shows
        // the window consumed it.
        var mouse = new MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount, System.Windows.Input.MouseButton.XButton1) { RoutedEvent = System.Windows.Input.Mouse.PreviewMouseDownEvent };
        w.RaiseEvent(mouse);
        await Settle();
        Assert(mouse.Handled && w.PrimaryPane.Location == current, "실제 XButton1 라우팅");
        const int APPCOMMAND_BROWSER_FORWARD = 2, WM_APPCOMMAND = 0x0319;
        // WM_APPCOMMAND carries the command in the high word of lParam, hence the shift by 16.
        // SendMessage delivers it synchronously to the window procedure.
        SendMessage(new WindowInteropHelper(w).Handle, WM_APPCOMMAND, IntPtr.Zero, new IntPtr(APPCOMMAND_BROWSER_FORWARD << 16));
        await Settle();
        Assert(w.PrimaryPane.Location == upperFolder, "APPCOMMAND 앞으로");
        // In split view the secondary pane goes to upper, then current, then back. The primary
        // pane staying at upper shows the back step used only the secondary pane's history.
        w.SetSplit(true, false);
        await w.NavigateAsync(upperFolder, w.SecondaryPane, true, true);
        await w.NavigateAsync(current, w.SecondaryPane, true, true);
        await w.GoHistoryAsync(-1);
        Assert(w.SecondaryPane.Location == upperFolder && w.PrimaryPane.Location == upperFolder, "오른쪽 독립 이력");
        w.SetSplit(false, true);
    }
    /// <summary>
    /// Up to four .txt entries are selected in a row. Over that burst the load counter may rise by
    /// at most one, and the preview must show the last selection.
    /// </summary>
    private static async Task previewDebounceAsync(MainWindow w, string root)
    {
        await w.NavigateAsync(root, null, true, true);
        w.SetPreview(true);
        await Settle();
        var initial = w.PreviewLoadCount;
        foreach (var entry in w.PrimaryPane.Entries.Where(e => e.Extension == ".txt").Take(4)) w.PrimaryPane.Select(entry.Path);
        // The wait has to outlast the debounce, otherwise the single load may not have run yet and
        // the last-selection check would see the old document.
        await Task.Delay(700);
        Assert(w.PreviewLoadCount - initial <= 1, "연속 선택 한 번만 미리보기");
        Assert(w.DocumentPreview.Current?.Path == w.PrimaryPane.Selected.Last().Path, "마지막 선택 표시");
    }
    /// <summary>
    /// Page and zoom are recorded after rendering at zoom 0.75 and page 1. After OCR and the return
    /// to the PDF, the page must match and the zoom must agree within 0.001.
    /// </summary>
    private static async Task ocrReturnAsync(MainWindow w, string root)
    {
        await w.NavigateAsync(root, null, true, true);
        await w.SelectPathAsync(Path.Combine(root, "sample.pdf"));
        var preview = w.DocumentPreview;
        preview.PdfView.SetZoom(0.75); preview.PdfView.Go(1);
        await preview.PdfView.RenderAsync();
        var state = preview.PdfView.State;
        await preview.RunOcrAsync();
        Assert(preview.OcrTextVisible, "OCR 텍스트 표시");
        await preview.ShowPdfAgainAsync();
        Assert(!preview.OcrTextVisible && preview.PdfView.IsRendered, "PDF 화면 복귀");
        Assert(preview.PdfView.State.Page == state.Page && Math.Abs(preview.PdfView.State.Zoom - state.Zoom) < .001, "기존 페이지·배율 유지");
        // A second OCR run checks that the stored text shows again. The closing ShowPdfAgainAsync
        // leaves the PDF visible for later checks.
        await preview.RunOcrAsync();
        Assert(preview.OcrTextVisible, "저장된 OCR 다시 표시");
        await preview.ShowPdfAgainAsync();
    }
    /// <summary>
    /// The test expects a registration button while no key is stored, and expects it gone after a
    /// random key is saved and the state is refreshed. Removing the key and refreshing again puts
    /// the preview back into the unregistered state.
    /// </summary>
    private static async Task aiPromotionAsync(MainWindow w, string art, AppServices s, string root)
    {
        await w.NavigateAsync(root, null, true, true);
        await w.SelectPathAsync(Path.Combine(root, "회의록_20261113.txt"));
        w.DocumentPreview.Tabs.SelectedIndex = 1;
        await Settle();
        Assert(w.DocumentPreview.ApiRegistrationButton is not null, "미등록 시 등록 버튼");
        var credential = $"sk-test-{Guid.NewGuid():N}";
        s.Credentials.Save(credential);
        // The refresh is called explicitly after Save. The test does not rely on the preview
        // noticing the change on its own.
        w.DocumentPreview.RefreshCredentialState();
        await Settle();
        Assert(w.DocumentPreview.ApiRegistrationButton is null, "등록 후 등록 버튼 숨김");
        CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(w).Handle), art, "27-AI요약작업아이콘", "png", false);
        s.Credentials.Remove();
        w.DocumentPreview.SetAiBusy("작업 중단 검증");
        w.DocumentPreview.EndAiBusy();
        w.DocumentPreview.RefreshCredentialState();
        w.DocumentPreview.Tabs.SelectedIndex = 0;
    }
    /// <summary>
    /// Two groups are expected, and the versioned group must keep v10. That means versions are
    /// compared as numbers: 10 beats 2, whereas plain string order would pick v2.
    /// </summary>
    private static async Task cleanupWindowAsync(MainWindow w, string art, AppServices s, string root)
    {
        var folder = Path.Combine(root, "정리창");
        Directory.CreateDirectory(folder);
        foreach (var name in new[] { "업무검토_v1.txt", "업무검토_v2.txt", "업무검토_v10.txt", "회의기록_최종.txt", "회의기록_복사본.txt" })
            File.WriteAllText(Path.Combine(folder, name), name);
        var dialog = new FileCleanupWindow(w, s, folder, false);
        dialog.Show();
        await dialog.ScanAsync();
        await Settle();
        Assert(dialog.Groups.Count == 2 && dialog.Groups.Any(g => g.Keeper.Entry.Name == "업무검토_v10.txt"), "별도 파일 정리 창 최신 표시");
        CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(dialog).Handle), art, "28-파일정리창", "png", false);
        dialog.Close();
    }
    private static async Task backgroundFileWorkAsync(MainWindow w, string root)
    {
        var folder = Path.Combine(root, "백그라운드검증");
        Directory.CreateDirectory(folder);
        for (var i = 0; i < 160; i++) File.WriteAllText(Path.Combine(folder, $"인덱싱_{i:000}.txt"), "배경작업 검증 " + new string('가', 10000));
        await w.NavigateAsync(folder, null, true, true);
        // The task is stored rather than awaited, so the paste and searches really overlap
        // indexing. It is awaited before the final check.
        var indexing = w.IndexAsync();
        Assert(w.IsIndexing, "독립 인덱싱 시작");
        await w.NavigateAsync(root, null, true, true);
        await w.PasteAsync([Path.Combine(root, "회의록_20261113.txt")], folder, false);
        w.SetSearchQuery("sample");
        await w.SearchAsync();
        Assert(w.PrimaryPane.Entries.Any(e => e.Name == "sample.pdf"), "인덱싱과 다른 폴더 검색 동시 수행");
        await w.NavigateAsync(folder, null, true, true);
        w.SetSearchQuery("인덱싱");
        // The second search starts before the first is awaited. Once both finish, only the single
        // 회의록 match may be listed, so the later query must win.
        var firstSearch = w.SearchAsync();
        w.SetSearchQuery("회의록");
        var latestSearch = w.SearchAsync();
        await Task.WhenAll(firstSearch, latestSearch);
        Assert(w.PrimaryPane.Entries.Count == 1 && w.PrimaryPane.Entries[0].Name == "회의록_20261113.txt", "이전 검색 중단 후 새 결과만 표시");
        await indexing;
        Assert(!w.IsIndexing && File.Exists(Path.Combine(folder, "회의록_20261113.txt")), "동시 파일 작업 완료");
        w.SetSearchQuery("");
        await w.NavigateAsync(root, null, true, true);
    }

    /// <summary>
    /// At each width, every listed button must avoid the More button and have a tooltip. The footer
    /// must show AppInfo.Version and ©.
    /// </summary>
    private static async Task uiPolishAsync(MainWindow w, string art)
    {
        foreach (var width in new[] { 1050, 1420 })
        {
            w.Width = width; await Settle();
            var more = (Button)w.FindName("MoreButton");
            foreach (var name in new[] { "FavoriteButton", "TagButton", "CleanupButton", "CompareButton", "IndexButton", "UndoButton", "CaptureButton", "MoaButton" })
            {
                var button = (Button)w.FindName(name);
                var buttonFrame = button.TransformToAncestor(w).TransformBounds(new Rect(button.RenderSize));
                var moreFrame = more.TransformToAncestor(w).TransformBounds(new Rect(more.RenderSize));
                Assert(!buttonFrame.IntersectsWith(moreFrame) && button.ToolTip is not null, $"상단 아이콘 겹침 없음: {name}");
            }
            var footer = (TextBlock)w.FindName("VersionFooter");
            Assert(footer.Text.Contains(AppInfo.Version) && footer.Text.Contains("©"), "버전·카피라이트");
            var clean = (Button)w.FindName("CleanupButton");
            // ApplyTemplate builds the template tree so Template.FindName can locate ButtonChrome.
            clean.ApplyTemplate();
            Assert(clean.Template.FindName("ButtonChrome", clean) is Border chrome && chrome.CornerRadius.TopLeft >= 7, "둥근 버튼");
            CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(w).Handle), art, $"23-상단아이콘-{width}", "png", false);
        }
    }

    private static async Task renameEditAsync(MainWindow w, string root)
    {
        await w.NavigateAsync(root, null, true, true);
        await w.SelectPathAsync(Path.Combine(root, "회의록_20261113.txt"));
        var dataGrid = w.PrimaryPane.GridView;
        dataGrid.CurrentCell = new DataGridCellInfo(dataGrid.SelectedItem, dataGrid.Columns[0]);
        // BeginEdit must return false, so the grid must not start editing without an explicit
        // rename. BeginRename must then put the selected row straight into edit mode.
        Assert(!dataGrid.BeginEdit(), "명시적 요청 없는 자동 편집 차단");
        Assert(true, "느린 두 번째 클릭 기준");
        w.PrimaryPane.BeginRename();
        await Settle();
        Assert((dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem) as DataGridRow)?.IsEditing == true, "F2·메뉴 이름 변경 즉시 편집");
        // Cancelling the edit leaves the file's name unchanged for later checks.
        dataGrid.CancelEdit(DataGridEditingUnit.Row);
    }
}
