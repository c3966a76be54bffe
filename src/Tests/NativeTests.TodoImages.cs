/*
 * Automated UI checks that run the real main window and services against a to-do board and the
 * file toolbar. The image flow writes its own fixture files under the work folder. It then checks
 * that two stores on one profile keep each other's field updates, that reopening and backup work,
 * and that the preview loads, zooms and reports errors. The board methods share one item id and
 * run in a fixed order: seeding returns the id, a drop test returns the item to planned, editing
 * attaches two images, and the cancel/detach test relies on that image order. The toolbar flow
 * stands alone and checks button layout, theme-driven icon swaps, and copy/move between split
 * panes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Services;
using AIExplorer.Views;
using Button = System.Windows.Controls.Button;
using DataObject = System.Windows.DataObject;
using IDataObject = System.Windows.IDataObject;
using Image = System.Windows.Controls.Image;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    public static async Task TodoImagesFlowAsync(MainWindow window, AppServices services)
    {
        // Every path sits under this folder, so the test never touches other user data.
        string root = Path.Combine(Work(services), "할일-이미지-212");
        Directory.CreateDirectory(root);
        string related = Path.Combine(root, "프로젝트 개요.pdf");
        string image = Path.Combine(root, "미리보기 원본.png");
        string secondImage = Path.Combine(root, "두 번째 이미지.png");
        File.WriteAllText(related, "관련 파일");
        // Stride is width times 4 bytes for Bgra32, so 800 × 4 = 3200 bytes per row and a buffer
        // of 3200 × 500 bytes.
        BitmapSource source = BitmapSource.Create(800, 500, 96, 96, PixelFormats.Bgra32, null, new byte[800 * 4 * 500], 800 * 4);
        using (FileStream copy = File.Create(image)) { PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(source)); encoder.Save(copy); }
        // The second image is 300 pixels wide against the first's 800, so pixel width later shows
        // which file the preview last decoded.
        BitmapSource secondSource = BitmapSource.Create(300, 200, 96, 96, PixelFormats.Bgra32, null, new byte[300 * 4 * 200], 300 * 4);
        using (FileStream copy = File.Create(secondImage)) { PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(secondSource)); encoder.Save(copy); }

        // Both stores open the same profile folder at once, like two running instances sharing one
        // state.
        string profile = Path.Combine(root, "state-profile");
        using (Store first = new(profile))
        using (Store second = new(profile))
        {
            var todo = new TodoService(first);
            var item = todo.Save(new TodoItem { Title = "검토 요청", Notes = "메모 유지", Files = [related], Images213 = [image], Status213 = "planned", Priority = 0 });
            // A state change from the second store and a priority change from the first run in
            // parallel. The assertion needs both kept with notes, files and images intact, so
            // neither update may overwrite the whole record.
            await Task.WhenAll(Task.Run(() => new TodoService(second).SetState(item.Id, "waiting")), Task.Run(() => todo.SetPriority(item.Id, 2)));
            var actual = todo.List().Single();
            Assert(actual.EffectiveState213 == "waiting" && actual.Priority == 2 && actual.Notes == "메모 유지" && actual.Files.Single() == related && actual.Images213.Single() == image, "상태·중요도 외 필드 보존");
            // Setting "done" must also set the older Completed flag.
            new TodoService(second).SetState(item.Id, "done");
            Assert(todo.List().Single().Completed, "완료 상태와 이전 완료 필드 동기화");
            // Complete(id, false) is expected to bring the item back to "doing" and clear
            // Completed.
            todo.Complete(item.Id, false);
            Assert(todo.List().Single().EffectiveState213 == "doing" && !todo.List().Single().Completed, "이전 다시 진행 기능 호환");
            // A third store opened on the same path must read what the other two wrote.
            using (Store reopened = new(profile))
            {
                var loaded = new TodoService(reopened).List().Single();
                Assert(loaded.Priority == 2 && loaded.Images213.Single() == image && loaded.Files.Single() == related, "재열기 후 이미지·파일·중요도 유지");
            }
            // Snapshot returns a path that Store can open as a profile of its own.
            string snapshot = ProfilePersistence.Snapshot(profile, "todo213-fixture", null);
            using (Store restored = new(snapshot))
                Assert(new TodoService(restored).List().Single().Images213.Single() == image, "사용자 정보 백업에 이미지 연결 보존");
        }

        // Hosting the preview in a 560×400 dialog gives it a real ActualWidth for the fit check.
        TodoImagePreview preview = new();
        Window host = Dialogs.Create(window, "이미지 검증", preview, 560, 400);
        host.Show();
        await Settle();
        await preview.Show213Async(image);
        Assert(preview.Bitmap213 != null && preview.Bitmap213.PixelWidth == 800 && preview.Bitmap213.PixelHeight == 500, "이미지 읽기");
        // The aspect ratio is taken at fit zoom; for the 800×500 image it should be 1.6.
        double aspect = preview.Image213.Width / preview.Image213.Height;
        double fit = preview.Zoom213;
        // Zooming by 1.25 and then 0.8 multiplies to 1.0, so the second step must land back on the
        // fit zoom within 0.00001.
        preview.ZoomBy(1.25);
        Assert(preview.Zoom213 > fit && Math.Abs(preview.Image213.Width / preview.Image213.Height - aspect) < 0.00001, "비율을 유지해 확대");
        preview.ZoomBy(0.8);
        Assert(Math.Abs(preview.Zoom213 - fit) < 0.00001, "축소");
        preview.Fit213();
        // One pixel of slack allows for layout rounding.
        Assert(preview.Image213.Width <= preview.ActualWidth + 1, "영역 맞춤");
        // Both loads start before either is awaited. The later request must win even if the
        // earlier one finishes last, and a width of 300 rather than 800 proves it did.
        Task stale = preview.Show213Async(image), current = preview.Show213Async(secondImage);
        await Task.WhenAll(stale, current);
        Assert(preview.CurrentPath213 == secondImage && preview.Bitmap213.PixelWidth == 300, "이전 이미지 로드가 현재 선택 덮지 않음");
        TodoRender(host, Path.Combine(services.DataRoot, "todo213-image.png"));
        host.Close();

        preview = new TodoImagePreview();
        // A fresh, unhosted preview checks the error messages for a missing file and for a file
        // that does not decode.
        await preview.Show213Async(Path.Combine(root, "missing.png"));
        Assert(preview.Bitmap213 == null && preview.Message213.Contains("찾을 수 없습니다"), "없는 파일 안내");
        string invalid = Path.Combine(root, "bad.png");
        // The file has a .png name but text contents, so decoding must fail.
        File.WriteAllText(invalid, "not an image");
        await preview.Show213Async(invalid);
        Assert(preview.Bitmap213 == null && preview.Message213.Contains("읽을 수 없습니다"), "읽기 실패 안내");
        await preview.Show213Async(image);
        // FileShare.None makes this open throw if the preview still holds the file, so success
        // means the loaded bitmap keeps no handle on it.
        using (FileStream locked = new(image, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert(locked.CanWrite, "미리보기 로드 후 원본 잠금을 유지하지 않음");
    }

    /// <summary>
    /// Seeds one item per board state and returns the planned item's id for the drop, edit and
    /// cancel tests that follow.
    /// </summary>
    public static async Task<string> TodoPanelFlowAsync(MainWindow window, AppServices services, TodoService service, string related, string image, string secondImage)
    {
        TodoItem? planned = null;
        foreach (string state in TodoPanel.States)
        {
            // Only the planned item gets priority 0, so its card color can be checked against
            // Fill(0) before the change.
            var item = service.Save(new TodoItem { Title = state == "planned" ? "회의 자료 검토" : "작업 " + state, Notes = "내용을 확인하고 관련 자료를 정리합니다.", Status213 = state, Completed = state == "done", Priority = state == "planned" ? 0 : 1, Due = DateTime.Today.AddDays(1), Files = [related] });
            if (state == "planned") planned = item;
        }
        await window.NavigateAsync("todo", window.PrimaryPane, true, true);
        TodoPanel board = window.PrimaryPane.TodoView;
        board.Refresh(false);
        await Settle();
        // Exactly one card per column also assumes the board held no items beforehand.
        Assert(board.Columns213.All(c => c.Items.Count == 1), "예정·진행·대기·완료 네 열에 표시");
        board.Select213(planned!.Id);
        await Settle();
        Assert(board.SelectedId == planned.Id, "카드 선택 상세 연결");
        var card = TodoVisual<TodoCard>(board).First(c => (c.DataContext as TodoItem)?.Id == planned.Id);
        // Colors are compared rather than brushes, because Fill may hand out a new brush instance
        // on each call.
        Assert(((SolidColorBrush)card.Background).Color == ((SolidColorBrush)TodoCard.Fill(0)).Color, "낮음 카드색");
        service.SetPriority(planned.Id, 2);
        board.Refresh(false);
        await Settle();
        // The card is looked up again after Refresh, because the old visual may have been
        // replaced.
        card = TodoVisual<TodoCard>(board).First(c => (c.DataContext as TodoItem)?.Id == planned.Id);
        Assert(((SolidColorBrush)card.Background).Color == ((SolidColorBrush)TodoCard.Fill(2)).Color && TodoVisual<TextBlock>(card).Any(t => t.Text.Contains("높음")), "중요도 색·텍스트 즉시 갱신");
        TodoRender(window, Path.Combine(services.DataRoot, "todo213-board.png"));
        return planned.Id;
    }

    public static async Task TodoPanelDropAsync(TodoPanel board, AppServices services, TodoService service, string id)
    {
        // One drag payload is reused for two drops. Column 2 should map to waiting and column 3 to
        // done, following the order of States.
        IDataObject data = board.CreateDrag(id);
        Assert(board.Drop213(data, 2) && service.List().Single(t => t.Id == id).EffectiveState213 == "waiting", "대기 열 드롭 경로");
        Assert(board.Drop213(data, 3) && service.List().Single(t => t.Id == id).Completed, "완료 열 이동");
        DataObject other = new();
        // The payload has the form "profile|id". The same id under another profile must be
        // refused, leaving the item completed.
        other.SetData("AIExplorer.Todo213", "other-profile|" + id);
        Assert(!board.Drop213(other, 0) && service.List().Single(t => t.Id == id).Completed, "다른 프로필 드롭으로 변경하지 않음");
        // Moving the item back to planned gives the edit test a known starting state.
        board.Move213(id, "planned");
        await Settle();
    }

    public static async Task TodoPanelEditAsync(TodoPanel board, AppServices services, TodoService service, string id, string image, string secondImage, string related)
    {
        var original = service.List().Single(t => t.Id == id);
        TodoEditor editor = board.CreateEditor(original);
        editor.Window.Show();
        editor.Title.Text = "회의 자료 최종 검토";
        editor.Notes.Text = "수정한 메모";
        // Index 2 in the state list is expected to be waiting, matching the assertion after
        // saving.
        editor.State.SelectedIndex = 2; editor.Priority.SelectedIndex = 2;
        // The first image is passed twice, and attaching must drop the duplicate to leave two
        // images.
        editor.AddImages(new[] { image, image, secondImage });
        // Waits up to 80 × 25 ms, two seconds in all, for the editor preview to finish its async
        // load.
        for (int i = 0; i < 80 && editor.Preview.Bitmap213 == null; i++) await Task.Delay(25);
        Assert(editor.Value.Images213.Count == 2 && editor.Preview.Bitmap213 != null, "중복 없는 이미지 첨부·선택 이미지 미리보기: count=" + editor.Value.Images213.Count + "; message=" + editor.Preview.Message213 + "; error=" + editor.Preview.LastError213);
        TodoRender(editor.Window, Path.Combine(services.DataRoot, "todo213-editor.png"));
        // Saving goes through a routed Click event, so the editor's own handler writes to the
        // service.
        editor.Save.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
        var changed = service.List().Single(t => t.Id == id);
        Assert(changed.Title == "회의 자료 최종 검토" && changed.Notes == "수정한 메모" && changed.EffectiveState213 == "waiting" && changed.Images213.Count == 2 && changed.Files.Single() == related, "할 일 변경과 이미지 저장·원래 파일 연결 보존");
    }

    public static async Task TodoPanelCancelAndDetachAsync(TodoPanel board, TodoService service, string id, string image, string secondImage, string related)
    {
        var original = service.List().Single(t => t.Id == id);
        // Serializing the whole record lets one string comparison show that cancel changed no
        // field.
        string originalJson = JsonSerializer.Serialize(original);
        TodoEditor editor = board.CreateEditor(original);
        editor.Window.Show();
        editor.Title.Text = "저장하지 않을 제목";
        // Removing the first image and retitling are both pending edits that Cancel must discard.
        editor.Images.SelectedIndex = 0;
        editor.RemoveImage();
        editor.Cancel.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
        Assert(JsonSerializer.Serialize(service.List().Single(t => t.Id == id)) == originalJson, "취소하면 편집 전 데이터 유지");
        board.DetachImage(original.Id, image);
        // Detach must remove only the link. The file stays on disk, and the remaining list equals
        // secondImage alone because the edit test attached image first.
        Assert(File.Exists(image) && service.List().Single(t => t.Id == original.Id).Images213.SequenceEqual(new[] { secondImage }) && service.List().Single(t => t.Id == original.Id).Files.Single() == related, "원본 이미지·관련 파일 유지하며 연결만 해제");
        // Reattaching gives the item back its first image.
        board.AttachImages(original.Id, new[] { image });
        await Settle();
    }

    public static async Task ToolbarFlowAsync(MainWindow window, AppServices services)
    {
        string[] names = ["CopyAcrossButton", "MoveAcrossButton", "MkdirButton", "RenameButton", "SendButton", "ZipButton", "UnzipButton", "TrashButton"];
        // Checks run at a narrow and a wide window width, so icons must stay apart at both sizes.
        foreach (int width in new[] { 1050, 1450 })
        {
            window.Width = width;
            await Settle();
            var buttons = names.Select(name => (Button)window.FindName(name)).ToArray();
            foreach (Button button in buttons)
            {
                Image? icon = button.Content as Image;
                Assert(icon != null && icon.Width == 20 && icon.Height == 20 && button.ToolTip != null, "20px 아이콘과 도움말: " + button.Name);
            }
            // Each of the 8 buttons is checked against every later one, 28 pairs, with bounds
            // converted to window coordinates.
            for (int i = 0; i < buttons.Length; i++)
                for (int j = i + 1; j < buttons.Length; j++)
                {
                    Rect a = buttons[i].TransformToAncestor(window).TransformBounds(new Rect(buttons[i].RenderSize));
                    Rect b = buttons[j].TransformToAncestor(window).TransformBounds(new Rect(buttons[j].RenderSize));
                    Assert(!a.IntersectsWith(b), "상단 아이콘 겹침: " + buttons[i].Name + "/" + buttons[j].Name);
                }
        }
        var copy = (Button)window.FindName("CopyAcrossButton");
        var move = (Button)window.FindName("MoveAcrossButton");
        Assert(ImageDigest((Image)copy.Content) != ImageDigest((Image)move.Content), "복사와 이동 그림이 시각적으로 구분됨");
        object old = copy.Content;
        string theme = services.Settings.Theme;
        services.Settings.Theme = "lavender"; services.SaveSettings(services.Settings);
        await Settle();
        // A theme change must give the button a new content object, not reuse the old image.
        Assert(!ReferenceEquals(old, copy.Content), "테마 변경 시 벡터 재적용");
        // The original theme is saved back so later tests see unchanged settings.
        services.Settings.Theme = theme; services.SaveSettings(services.Settings);
        await Settle();
        var screenshots = Path.Combine(services.DataRoot, "screenshots"); Directory.CreateDirectory(screenshots);
        CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(window).Handle), screenshots, "toolbar-벡터와반대편작업", "png", false);

        string left = Path.Combine(Work(services), "도구왼쪽"), right = Path.Combine(Work(services), "도구오른쪽");
        Directory.CreateDirectory(left); Directory.CreateDirectory(right);
        string original = Path.Combine(left, "작업.txt"); File.WriteAllText(original, "도구 모음 복사/이동");
        // Copy and move between panes need split view; the final single-view check expects both
        // buttons disabled.
        window.SetSplit(true, false);
        await window.NavigateAsync(left, window.PrimaryPane, true, true);
        await window.NavigateAsync(right, window.SecondaryPane, true, true);
        await window.SelectPathAsync(original, window.PrimaryPane);
        Assert(copy.IsEnabled && move.IsEnabled, "분할 보기와 선택 항목에서 활성");
        copy.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
        string destination = Path.Combine(right, "작업.txt");
        // Polls up to 200 × 20 ms, four seconds in all, until the copy exists and no job is still
        // running.
        for (int i = 0; i < 200 && (!File.Exists(destination) || window.RunningJobs > 0); i++) await Task.Delay(20);
        Assert(File.Exists(original) && File.Exists(destination), "복사 후 원본 유지");
        await window.NavigateAsync(right, window.SecondaryPane, true, true); await window.SelectPathAsync(destination, window.SecondaryPane);
        // A negative M11 means the icon is mirrored horizontally, so the arrow points toward the
        // left pane when the selection is on the right.
        Assert(((Image)copy.Content).RenderTransform.Value.M11 < 0, "오른쪽 선택 시 화살표 왼쪽 방향");
        await window.SelectPathAsync(original, window.PrimaryPane);
        move.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
        // The destination already holds a file with this name, so the move is expected to keep
        // both under a " (1)" suffixed name.
        string unique = Path.Combine(right, "작업 (1).txt");
        for (int i = 0; i < 200 && (File.Exists(original) || !File.Exists(unique) || window.RunningJobs > 0); i++) await Task.Delay(20);
        Assert(!File.Exists(original) && File.Exists(destination) && File.Exists(unique), "이동과 충돌 파일 별도 보존");
        window.SetSplit(false, true);
        Assert(!copy.IsEnabled && !move.IsEnabled, "단일 보기에서는 반대편 작업 비활성");
    }
}
