/*
 * Runs three groups of UI checks against the running main window and app services: capture-editing
 * marks and the crop panel, file-list column widths and search-row rendering, and command menu
 * icons. Each group clears the shared results collection and awaits the window's WhenReady task.
 * It then runs named checks through Check, whose bodies call Assert, and calls Report in a finally
 * block so the group's report is produced even when a check throws. The capture checks build fresh
 * CaptureEditDocument and CaptureEditorSurface pairs and drive them with BeginPointer,
 * UpdatePointer and EndPointer. The column checks share one PrimaryPane and work folder, so their
 * order matters.
 */
using System.Windows;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// Each check builds its own 600 by 450 white document, so marks, revisions and selection never
    /// carry over between checks; only the last check opens a real preview window.
    /// </summary>
    public static async Task RunCaptureShapesUiAsync(MainWindow w, AppServices s)
    {
        // Clearing first keeps results left by an earlier group out of this group's report.
        results.Clear();
        await w.WhenReady;
        try
        {
            await Check("새 사각형 자동 선택·8개 핸들·크기 조절·이동·제스처 한 번 복원", () =>
            {
                var document = new CaptureEditDocument(ColorImage(600, 450, System.Windows.Media.Colors.White));
                var surface = new CaptureEditorSurface(document) { Tool = "rectangle" };
                // A rectangle dragged from (80,70) to (220,160) becomes mark 0, which is expected
                // to be selected at once, with the tool switched back to select.
                surface.BeginPointer(new Point(80, 70)); surface.UpdatePointer(new Point(220, 160), false); surface.EndPointer(new Point(220, 160), false);
                Assert(surface.Tool == "select" && surface.SelectedMark == 0 && surface.SelectionHandleCount == 8, "그린 도형 즉시 선택과 조절점");
                var original = CaptureEditDocument.EditableBounds(document.Marks[0]);
                // Revision is saved so the test can prove that intermediate moves commit nothing
                // and the release commits exactly one revision.
                int before = document.Revision;
                surface.BeginPointer(original.BottomRight);
                // Five moves in steps of (10,8) end at offset (50,40) from the corner, and none of
                // them may change the stored mark.
                for (int i = 1; i <= 5; i++) surface.UpdatePointer(original.BottomRight + new Vector(i * 10, i * 8), false);
                Assert(document.Revision == before && CaptureEditDocument.EditableBounds(document.Marks[0]) == original, "드래그 중 미리보기만 변경");
                // The release uses the same (50,40) offset as the last update, so the committed
                // bounds grow by exactly 50 in width and 40 in height.
                surface.EndPointer(original.BottomRight + new Vector(50, 40), false);
                var resized = CaptureEditDocument.EditableBounds(document.Marks[0]);
                Assert(resized.Width == original.Width + 50 && resized.Height == original.Height + 40 && document.Revision == before + 1, "손을 뗄 때 한 번만 변경 확정");
                Assert(document.Marks[0].Width == 4 && document.Marks[0].Kind == "rectangle", "선 굵기·종류 보존");
                // A single Undo must restore the bounds from before the drag, showing the whole
                // drag was one revision, and the surface is expected to drop its selection.
                document.Undo();
                Assert(CaptureEditDocument.EditableBounds(document.Marks[0]) == original && surface.SelectedMark == -1, "한 번의 취소로 전체 크기 조절 복원·무효 핸들 제거");
                // Redo reapplies the resize, and SelectLast reselects the mark because the undo
                // left nothing selected.
                document.Redo(); surface.SelectLast();
                // Pressing at the centre of the resized bounds lands inside the shape, away from
                // its handles, so the drag moves it; a (25,30) drag shifts the top-left by the
                // same vector.
                var movingPoint = new Point(resized.Left + resized.Width / 2, resized.Top + resized.Height / 2);
                surface.BeginPointer(movingPoint); surface.UpdatePointer(movingPoint + new Vector(25, 30), false); surface.EndPointer(movingPoint + new Vector(25, 30), false);
                Assert(CaptureEditDocument.EditableBounds(document.Marks[0]).TopLeft == resized.TopLeft + new Vector(25, 30), "안쪽 드래그로 이동");
                return Task.CompletedTask;
            });

            await Check("원 비율 유지·타원 독립 크기·화살표 끝점 조절", () =>
            {
                var document = new CaptureEditDocument(ColorImage(600, 450, System.Windows.Media.Colors.White));
                var surface = new CaptureEditorSurface(document) { Tool = "circle" };
                // With no UpdatePointer call, EndPointer alone completes the 100 by 100 circle.
                surface.BeginPointer(new Point(40, 40)); surface.EndPointer(new Point(140, 140), false);
                var bounds = surface.SelectionBounds!.Value;
                // The uneven (70,25) drag on the bottom-right handle tests that a circle stays
                // square, with width and height compared within 0.01.
                surface.BeginPointer(bounds.BottomRight); surface.EndPointer(bounds.BottomRight + new Vector(70, 25), false);
                var circle = CaptureEditDocument.EditableBounds(document.Marks[0]);
                Assert(document.Marks[0].Kind == "circle" && Math.Abs(circle.Width - circle.Height) < 0.01, "원을 확대해도 원 유지");
                surface.Tool = "ellipse";
                surface.BeginPointer(new Point(260, 60)); surface.EndPointer(new Point(420, 140), false);
                var ellipse = surface.SelectionBounds!.Value;
                // This handle sits at the middle of the right edge, so a 40-pixel horizontal drag
                // must widen the ellipse by 40 and keep its height.
                var handle = new Point(ellipse.Right, ellipse.Top + ellipse.Height / 2);
                surface.BeginPointer(handle); surface.EndPointer(handle + new Vector(40, 0), false);
                var changed = CaptureEditDocument.EditableBounds(document.Marks[1]);
                Assert(document.Marks[1].Kind == "ellipse" && changed.Width == ellipse.Width + 40 && changed.Height == ellipse.Height, "타원 가로만 조절");
                // An arrow gets two endpoint handles instead of eight.
                surface.Tool = "arrow"; surface.BeginPointer(new Point(80, 280)); surface.EndPointer(new Point(240, 330), false);
                Assert(surface.SelectionHandleCount == 2, "화살표는 양 끝점 조절");
                // Pressing on the arrow's end at (240,330) and releasing at (340,380) must move
                // only its last point.
                surface.BeginPointer(new Point(240, 330)); surface.EndPointer(new Point(340, 380), false);
                var points = document.Marks[2].Points!;
                Assert(points[^1] == new Point(340, 380) && document.Marks[2].Kind == "arrow", "끝점 이동·종류 보존");
                return Task.CompletedTask;
            });

            await Check("텍스트 즉시 선택·글자 크기 조절·이동·삭제 후 핸들 제거", () =>
            {
                var document = new CaptureEditDocument(ColorImage(600, 450, System.Windows.Media.Colors.White));
                var surface = new CaptureEditorSurface(document);
                surface.AddText(new Point(60, 60), "이동할 주석");
                Assert(surface.Tool == "select" && surface.SelectedMark == 0 && surface.SelectionHandleCount == 8, "입력한 텍스트 선택");
                var original = surface.SelectionBounds!.Value;
                // FontSize is read before the drag; growing the box by half its width and height
                // must raise it by more than 1.4 times.
                double size = document.Marks[0].FontSize;
                surface.BeginPointer(original.BottomRight); surface.EndPointer(original.BottomRight + new Vector(original.Width * .5, original.Height * .5), false);
                Assert(document.Marks[0].FontSize > size * 1.4, "텍스트 크기 조절");
                var resized = surface.SelectionBounds!.Value;
                // Moving the centre by (30,25) must shift the text anchor from (60,60) to (90,85),
                // so the corner resize must not have moved that anchor.
                var move = new Point(resized.Left + resized.Width / 2, resized.Top + resized.Height / 2);
                surface.BeginPointer(move); surface.EndPointer(move + new Vector(30, 25), false);
                Assert(document.Marks[0].Points![0] == new Point(90, 85), "텍스트 안쪽 이동");
                // The mark is removed through the document, not the surface, to check that the
                // surface notices and drops its handles.
                document.RemoveMark(0);
                Assert(surface.SelectedMark == -1 && surface.SelectionHandleCount == 0, "삭제된 주석 핸들 제거");
                return Task.CompletedTask;
            });

            await Check("펜·형광펜 연속 그리기와 크롭 조절점 분리", () =>
            {
                var document = new CaptureEditDocument(ColorImage(600, 450, System.Windows.Media.Colors.White));
                var surface = new CaptureEditorSurface(document) { Tool = "pen" };
                // Pen keeps its tool after a stroke and selects nothing, unlike shapes and text,
                // so strokes can be drawn one after another.
                surface.BeginPointer(new Point(30, 30)); surface.EndPointer(new Point(80, 70), false);
                Assert(surface.Tool == "pen" && surface.SelectedMark == -1, "펜 연속 입력 유지");
                surface.Tool = "highlight"; surface.BeginPointer(new Point(40, 100)); surface.EndPointer(new Point(140, 100), false);
                Assert(surface.Tool == "highlight", "형광펜 연속 입력 유지");
                // Revision is saved before switching to crop, which must start with the crop set
                // to the full 600 by 450 image and no mark handles.
                int rev = document.Revision; surface.Tool = "crop";
                Assert(surface.CropSelection == new Rect(0, 0, 600, 450) && surface.SelectionHandleCount == 0, "전체 이미지 크롭과 주석 선택 분리");
                // Dragging the crop's top-left corner from (0,0) to (40,30) must give
                // (40,30,560,420) without a new revision; CancelCrop then leaves the document
                // unchanged.
                surface.BeginPointer(new Point(0, 0)); surface.EndPointer(new Point(40, 30), false);
                Assert(surface.CropSelection == new Rect(40, 30, 560, 420) && document.Revision == rev, "크롭 핸들은 적용 전 원본을 바꾸지 않음");
                surface.CancelCrop();
                return Task.CompletedTask;
            });

            await Check("선택 핸들 화면·크롭 적용/취소 세로 배치", async () =>
            {
                // A real 700 by 650 preview window over a 1000 by 700 image is shown so layout can
                // be measured; finally closes it even when an assertion fails.
                var preview = new CapturePreviewWindow(w, ColorImage(1000, 700, System.Windows.Media.Colors.WhiteSmoke), Work(s), "도형조절", "png") { Width = 700, Height = 650 };
                preview.Show();
                try
                {
                    var surface = preview.Editor;
                    surface.Tool = "rectangle";
                    // The drag uses editor coordinates on the image, not window coordinates.
                    surface.BeginPointer(new Point(120, 100)); surface.EndPointer(new Point(700, 450), false);
                    await Settle();
                    // The window's pixels are saved as PNG under DataRoot/screenshots, once with
                    // the shape selected and once in crop mode.
                    string art = Path.Combine(s.DataRoot, "screenshots"); Directory.CreateDirectory(art);
                    CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(preview).Handle), art, "shapes-선택크기조절", "png", false);
                    preview.SelectTool("crop"); await Settle();
                    var panel = preview.CropActions;
                    // In crop mode the action panel must be visible, vertical and hold exactly two
                    // buttons; the next assertion expects the first to apply and the second to
                    // cancel.
                    Assert(panel.IsVisible && panel.Orientation == System.Windows.Controls.Orientation.Vertical && panel.Children.OfType<System.Windows.Controls.Button>().Count() == 2, "크롭 아래 두 텍스트 버튼 세로 배치");
                    var buttons = panel.Children.OfType<System.Windows.Controls.Button>().ToArray();
                    Assert(buttons[0].Content.ToString()!.Contains("자르기 적용") && buttons[1].Content.ToString()!.Contains("자르기 취소"), "아이콘과 구분되는 설명");
                    // Both buttons are mapped into window coordinates so their rectangles can be
                    // compared: apply must end above where cancel starts and be wider than 100.
                    var apply = buttons[0].TransformToAncestor(preview).TransformBounds(new Rect(buttons[0].RenderSize));
                    var cancel = buttons[1].TransformToAncestor(preview).TransformBounds(new Rect(buttons[1].RenderSize));
                    Assert(apply.Bottom <= cancel.Top && apply.Width > 100, "버튼 겹침 없음");
                    CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(preview).Handle), art, "crop-적용취소세로배치", "png", false);
                    preview.SelectTool("select");
                    // Leaving crop for select must hide the panel again.
                    Assert(!panel.IsVisible, "크롭 외에는 적용/취소 숨김");
                }
                finally { preview.Close(); }
            });
        }
        finally { Report(s, "capture-shapes"); }
    }

    /// <summary>
    /// These checks run in order on the same PrimaryPane: the width set in the first check is read
    /// by the second, and the third cancels a change and then resets.
    /// </summary>
    public static async Task RunColumnsAsync(MainWindow window, AppServices services)
    {
        results.Clear();
        await window.WhenReady;
        window.SetPreview(false);
        // A work folder holding one text file gives the list, and the later search check, a real
        // entry.
        string folder = Path.Combine(Work(services), "columns211"); Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "긴_파일명_확장_검증.txt"); File.WriteAllText(file, "열 너비와 한 줄 검색 결과");
        try
        {
            await Check("파일명 열을 표시 영역보다 넓게 확장·날짜/유형 축소·저장 후 새로고침", async () =>
            {
                await window.NavigateAsync(folder, null, true, true); var pane = window.PrimaryPane; await Settle();
                // A resize session is opened before widths are written; the name column asks for
                // 400 more than the whole list width, while columns 1 and 2 are squeezed to 36 and
                // 28.
                pane.BeginColumnResize(); double requested = pane.GridView.ActualWidth + 400; pane.GridView.Columns[0].Width = new(requested);
                // UpdateLayout runs before EndColumnResize(false) commits the session, so
                // ActualWidth already reflects the new sizes.
                pane.GridView.Columns[1].Width = new(36); pane.GridView.Columns[2].Width = new(28); pane.GridView.UpdateLayout(); pane.EndColumnResize(false);
                Assert(pane.GridView.Columns[0].ActualWidth > pane.GridView.ActualWidth, "파일명 확장에 표시 영역 제한 없음");
                // One pixel of slack above 36 and 28 allows for rounding in ActualWidth.
                Assert(pane.GridView.Columns[1].ActualWidth <= 37 && pane.GridView.Columns[2].ActualWidth <= 29, "날짜·유형 전체 표시 폭을 강제하지 않음");
                Assert(pane.GridView.Columns.Take(3).All(c => double.IsPositiveInfinity(c.MaxWidth)), "인위적 최대 열 폭 제거");
                // Navigating to the same folder in the same pane reloads the list, and the
                // requested widths must survive within one pixel.
                await window.NavigateAsync(folder, pane, false, false); await Settle();
                Assert(Math.Abs(pane.GridView.Columns[0].Width.Value - requested) < 1 && Math.Abs(pane.GridView.Columns[1].Width.Value - 36) < 1, "새로고침 후 지정 너비 유지");
            });

            await Check("이름 폭이 다른 폴더와 검색 및 양쪽 패널에 공통 적용", async () =>
            {
                var pane = window.PrimaryPane;
                double width = pane.GridView.Columns[0].Width.Value;
                string other = Path.Combine(folder, "두 번째 폴더"); Directory.CreateDirectory(other);
                // The second folder is new to the pane, so the width can only come from the shared
                // setting, not a per-folder one.
                await window.NavigateAsync(other, pane, true, true); await Settle();
                Assert(Math.Abs(pane.GridView.Columns[0].Width.Value - width) < 1, "처음 방문한 폴더에도 같은 이름 폭");
                Assert(window.SecondaryPane.GridView.Columns[0].Width.Value == width, "반대편 패널에도 같은 이름 폭");
                // Setting Mode to search must keep the width; the empty Mode and the navigation
                // back return the pane to the work folder for the later checks.
                pane.Mode = "search"; Assert(pane.GridView.Columns[0].Width.Value == width, "검색에서도 같은 이름 폭");
                pane.Mode = ""; await window.NavigateAsync(folder, pane, true, true);
            });

            await Check("열 너비 변경 취소·기본값 초기화", async () =>
            {
                var pane = window.PrimaryPane;
                var original = pane.GridView.Columns[0].Width;
                // EndColumnResize(true) discards the session, so the 200 written during it must
                // revert to the width saved before.
                pane.BeginColumnResize(); pane.GridView.Columns[0].Width = new(200); pane.EndColumnResize(true);
                Assert(pane.GridView.Columns[0].Width == original, "취소하면 원래 너비");
                // After the reset, the name column is expected to be star-sized with a minimum of
                // at least 350, and column 1 to be 145 wide.
                pane.ResetColumnWidths();
                Assert(pane.GridView.Columns[0].Width.IsStar && pane.GridView.Columns[0].MinWidth >= 350 && pane.GridView.Columns[1].Width.Value == 145, "기본 열 너비 복원");
                await Task.CompletedTask;
            });

            await Check("검색 결과 한 줄 높이·줄바꿈 제거·전체 일치 구간 풍선", async () =>
            {
                var pane = window.PrimaryPane;
                var entry = services.Files.Entry(file);
                // The body mixes \n, \t and \r\n with 800 repeated characters, so both line-break
                // removal and trimming of long text are exercised; the snippet carries breaks too.
                string body = "첫째 줄\n둘째 줄\t내용\r\n셋째 줄 " + new string('가', 800);
                entry.Snippet = "첫째 줄\n둘째 줄\t내용";
                entry.Hit = new() { Id = "S1", Label = "1페이지\n검토 구간", Text = body };
                pane.Mode = "search"; pane.SetEntries([entry], false);
                // Scrolling to column 7 and forcing layout is done so the cell exists before
                // GetCellContent reads it.
                pane.GridView.ScrollIntoView(entry, pane.GridView.Columns[7]); await Settle(); pane.GridView.UpdateLayout();
                Assert(pane.GridView.RowHeight == 30, "일반 목록과 같은 한 줄 행 높이");
                var text = pane.GridView.Columns[7].GetCellContent(entry) as System.Windows.Controls.TextBlock;
                Assert(text is not null && !text.Text.Contains('\n') && !text.Text.Contains('\r') && !text.Text.Contains('\t') && text.TextWrapping == TextWrapping.NoWrap && text.TextTrimming == TextTrimming.CharacterEllipsis, "검색 본문은 한 줄·말줄임표");
                // The tooltip must be a ToolTip holding a ScrollViewer around a TextBlock that
                // contains the full untrimmed body, with automatic vertical scrolling.
                var tooltip = (text!.ToolTip as System.Windows.Controls.ToolTip)?.Content as System.Windows.Controls.ScrollViewer;
                Assert(tooltip?.Content is System.Windows.Controls.TextBlock ball && ball.Text.Contains(body, StringComparison.Ordinal) && tooltip.VerticalScrollBarVisibility == System.Windows.Controls.ScrollBarVisibility.Auto, "풍선에 전체 일치 구간과 스크롤 제공");
            });
            // LastError is checked once, after all checks, so an error the window recorded at any
            // point fails here with its text in the message.
            Assert(window.LastError == null, "열 너비·검색 행 중 예외: " + window.LastError);
        }
        finally { Report(services, "columns211"); }
    }

    public static async Task RunCommandIconsUiAsync(MainWindow w, AppServices s)
    {
        results.Clear();
        await w.WhenReady;
        try
        {
            await Check("상단·우클릭·중첩 메뉴의 동일 명령은 같은 벡터와 색", () => MenuIconsFollowToolbar(w));
            await Check("사각형 대체 아이콘을 명령별 아이콘으로 연결", () =>
            {
                // Each menu label is paired with an icon key: the Image from
                // PopupPresentation.Icon must carry that key in Tag and share its Source with
                // ToolbarIconFactory.Create for the same key.
                foreach (var (label, key) in new[] { ("휴지통", "recycle-bin"), ("AI 작업", "ai-work"), ("열 너비 초기화", "columns-reset"), ("태그·설정 내보내기", "backup"), ("태그·설정 가져오기", "restore"), ("이미지 불러와 편집", "image-edit") })
                {
                    var image = (System.Windows.Controls.Image)PopupPresentation.Icon(label);
                    Assert(Equals(image.Tag, key) && image.Source == ToolbarIconFactory.Create(key).Source, $"{label}의 공통 아이콘");
                }
                // recycle-bin and delete must resolve to different image sources, so opening the
                // bin and deleting a file look different.
                Assert(ToolbarIconFactory.Create("recycle-bin").Source != ToolbarIconFactory.Create("delete").Source, "휴지통 열기와 파일 삭제 아이콘 구분");
                return Task.CompletedTask;
            });
            await Check("여섯 배경색에서도 명령별 모양과 색의 일관성 유지", () => ThemeIconsShared(w, s));
            await Check("좁은 창에서도 좌우교환 및 메뉴 도구 단추가 겹치지 않음", () => ToolbarToolsDoNotOverlap(w, s));
        }
        finally { Report(s, "command-icons"); }
    }
}
