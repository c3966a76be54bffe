using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Services;
using AIExplorer.Views;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;

namespace AIExplorer.Tests;

public static partial class NativeTests
{

    /// <summary>
    /// Walks the visual tree depth-first in pre-order, yielding `item` itself first when it
    /// matches. Results are produced lazily, so callers such as `First` stop the walk at the first
    /// match.
    /// </summary>
    private static IEnumerable<T> TodoVisual<T>(DependencyObject item) where T : DependencyObject
    {
        if (item is T match) yield return match;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++)
            foreach (var child in TodoVisual<T>(VisualTreeHelper.GetChild(item, i))) yield return child;
    }

    /// <summary>
    /// Writes a PNG snapshot of an element at 96 DPI. Layout is forced first so `ActualWidth` and
    /// `ActualHeight` are current.
    /// </summary>
    private static void TodoRender(FrameworkElement element, string file)
    {
        element.UpdateLayout();
        // Sizes are rounded up and kept at least 1 px, so a 120.4 × 0 element becomes a 121 × 1
        // bitmap instead of an invalid zero-sized one.
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(element.ActualWidth)),
            Math.Max(1, (int)Math.Ceiling(element.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // `File.Create` replaces any existing snapshot at the same path.
        using var output = File.Create(file); encoder.Save(output);
    }


    internal static async Task RunTodo214Async(MainWindow window, AppServices app)
    {
        results.Clear(); await window.WhenReady;
        var service = new TodoService(app.Store);
        // The anchor falls on the last day of January at 10:00, which lets the repeat step check
        // month-end dates such as February 28 and March 31.
        DateTime anchor = new DateTime(2027, 1, 31, 10, 0, 0);
        try
        {
            // 새 필드와 기존 첨부 필드가 스냅숏·외부 재로딩을 거쳐도 보존된다.
            await Check("기간·태그·사용자 색상 및 기존 첨부 필드 보존", () =>
            {
                string before = Path.Combine(Work(app), "attachment.txt");
                // The tag list deliberately contains a padded duplicate, and the colour is given
                // without `#`. The later assertion expects the stored tags to be trimmed and
                // deduplicated, and the colour to be replaced by `SetColor`.
                TodoItem? saved = service.Save(new TodoItem { Title = "분기 보고서",
                    StartDate = anchor.Date.AddDays(-2), Due = anchor,
                    Tags = new() { "프로젝트", " 프로젝트 ", "업무" }, Files = new() { before }, CardColor = "2255dd" });
                service.SetColor(new[] { saved!.Id }, "#112233");
                service.AddTags(new[] { saved.Id }, new[] { "검토" });
                // A second `Store` on the same `DataRoot` reads what was actually persisted, not
                // what the first service holds. It is disposed at the end of the step.
                using var independent = new Store(app.DataRoot);
                TodoItem item = new TodoService(independent).List().Single(t => t.Id == saved.Id);
                Assert(item.CardColor == "#112233" && item.Tags.SequenceEqual(new[] { "프로젝트", "업무", "검토" }) &&
                    item.Files.SequenceEqual(new[] { before }), "맞춤 색상 및 태그·파일 저장");
                // Both the start date (two days before) and the due date count as scheduled days;
                // the day after the due date does not.
                Assert(item.OnDate(anchor.AddDays(-2)) && item.OnDate(anchor) && !item.OnDate(anchor.AddDays(1)), "시작일·종료일을 포함하는 일정");
                // The comparison is by reference, so `TextInk` must return the shared
                // `Brushes.White` instance for the dark `#112233` background.
                Assert(TodoCard.TextInk(Color.FromRgb(17, 34, 51)) == Brushes.White, "짙은 배경 글자 대비");
                // 종료일보다 뒤의 시작일은 계약에 어긋나므로 거부한다.
                try { service.Save(new TodoItem { Title = "역전 기간", StartDate = anchor.AddDays(1), Due = anchor });
                    // The `InvalidOperationException` is not an `ArgumentException`, so it escapes
                    // the catch and fails the step whenever the reversed range is saved without an
                    // error.
                    throw new InvalidOperationException("잘못된 기간 저장"); } catch (ArgumentException) { }
                return Task.CompletedTask;
            });
            await Check("상세 닫기와 다중 이동·우클릭 색상 메뉴", async () =>
            {
                TodoItem first = service.Save(new TodoItem { Title = "진행 카드", Status213 = "doing" });
                TodoItem second = service.Save(new TodoItem { Title = "대기 카드", Status213 = "waiting" });
                await window.NavigateAsync("todo", window.PrimaryPane, true, true);
                TodoPanel panel = window.PrimaryPane.TodoView;
                panel.Select213(first.Id);
                await Settle();
                // Finds the first button whose content is "×" and raises its `Click` event
                // directly, without simulating a mouse press.
                TodoVisual<WpfButton>(panel).First(b => Equals(b.Content, "×"))
                    .RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // Closing the detail view must clear the selection while leaving the card in its
                // "doing" state.
                Assert(service.List().Single(t => t.Id == first.Id).EffectiveState213 == "doing" && panel.SelectedId == null,
                    "닫기 동작은 상태를 바꾸지 않음");
                // The two cards sit in different columns ("doing" and "waiting"), so this tests a
                // selection that spans columns.
                panel.SetSelection(new[] { first.Id, second.Id }, first.Id);
                Assert(panel.Selection214.Count == 2, "서로 다른 열의 두 카드 선택");
                var menu = new ContextMenu();
                panel.FillCardMenu(menu, first, new[] { first.Id, second.Id });
                Assert(menu.Items.OfType<MenuItem>().Any(m => Equals(m.Header, "2개 카드 삭제")), "다중 삭제 메뉴");
                // `Single` throws if the "카드 색상" submenu or its "민트" entry is missing or
                // duplicated, which fails the step.
                menu.Items.OfType<MenuItem>().Single(m => Equals(m.Header, "카드 색상"))
                    .Items.OfType<MenuItem>().Single(m => Equals(m.Header, "민트"))
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Assert(service.List().Where(t => t.Id == first.Id || t.Id == second.Id).All(t => t.CardColor == "#D9F5ED"),
                    "선택 카드에 일괄 색상 적용");
                // Moving the cards to the "done" column must set `Completed` on both cards.
                panel.MoveCards(new[] { first.Id, second.Id }, "done");
                Assert(service.List().Where(t => t.Id == first.Id || t.Id == second.Id).All(t => t.Completed),
                    "명시적 일괄 완료 처리");
            });
            await Check("할 일과 상시 포스팅 전환은 동일한 카드와 일정을 보존", async () =>
            {
                TodoPanel panel = window.PrimaryPane.TodoView;
                // `due` is four months after the anchor, at 10:00.
                DateTime due = anchor.AddMonths(4);
                TodoItem task = service.Save(new TodoItem { Title = "오가는 카드", Notes = "보존 메모", Status213 = "waiting",
                    StartDate = due.Date.AddDays(-1), Due = due, Repeat = "weekly", ReminderMinutes = 15,
                    CardColor = "#AABBCC", Tags = new() { "공유" } });
                var menu = new ContextMenu();
                panel.FillCardMenu(menu, task, new[] { task.Id });
                menu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "상시 포스팅으로 이동"))
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Settle();
                TodoItem posted = service.List().Single(t => t.Id == task.Id);
                // While posted, the card keeps "waiting" as its remembered state and is no longer
                // scheduled on its due date.
                Assert(posted.IsPosting && posted.EffectiveState213 == "waiting" && !posted.OnDate(due), "게시 동안 일정 표시 중단과 이전 상태 기억");
                Assert(panel.SelectedId == task.Id, "이동한 카드의 선택 유지");
                // Reminders due at the card's time are not delivered while it is a posting.
                Assert(!service.TakeReminders(due).Any(t => t.Id == task.Id), "게시 중 알림 일시 중지");
                posted.Notes = "포스팅에서 편집";
                service.Save(posted);
                // The same menu is filled again, this time for the posted card, so that the entry
                // for moving it back to the board is offered.
                panel.FillCardMenu(menu, posted, new[] { task.Id });
                menu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "할 일 보드로 이동"))
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                TodoItem restored = service.List().Single(t => t.Id == task.Id);
                Assert(!restored.IsPosting && restored.EffectiveState213 == "waiting" && restored.Due == due &&
                    restored.StartDate == due.Date.AddDays(-1) && restored.Repeat == "weekly" && restored.ReminderMinutes == 15,
                    "이전 열 및 일정, 반복, 알림 복원");
                Assert(restored.Notes == "포스팅에서 편집" && restored.Tags.SequenceEqual(new[] { "공유" }) && restored.CardColor == "#AABBCC",
                    "포스팅에서 편집한 내용과 카드 정보 유지");
                // After moving the card to posting again, dropping its drag data on column index 1
                // must succeed. The test expects this to return the card to the board in the
                // "doing" state.
                panel.MoveToPosting214(new[] { task.Id });
                Assert(panel.Drop213(panel.CreateDrag(task.Id), 1), "포스팅 카드를 지정한 상태 열에 놓기");
                TodoItem? dropped = service.List().Single(t => t.Id == task.Id);
                Assert(dropped != null && !dropped.IsPosting && dropped.EffectiveState213 == "doing", "드롭한 열에 같은 카드 이동");
            });
            await Check("반복 회차와 알림 중복 방지·다시 알림", () =>
            {
                // The monthly series runs from January 31 at 10:00 until March 31 and has a
                // 15-minute reminder.
                TodoItem repeat = service.Save(new TodoItem { Title = "월말 점검", Repeat = "monthly", Due = anchor,
                    StartDate = anchor.AddDays(-1).Date, RepeatUntil = new DateTime(2027, 3, 31), ReminderMinutes = 15, Status213 = "doing" });
                // At 9:44 the reminder is not yet due, at 9:45 it is delivered, and at 10:00 it is
                // not delivered again because it was already taken.
                Assert(service.TakeReminders(anchor.AddMinutes(-16)).All(t => t.Id != repeat.Id), "예정보다 이른 알림 없음");
                Assert(service.TakeReminders(anchor.AddMinutes(-15)).Any(t => t.Id == repeat.Id), "15분 전 알림");
                Assert(service.TakeReminders(anchor).All(t => t.Id != repeat.Id), "같은 알림 중복 방지");
                // After snoozing until 10:10, a reminder check at exactly 10:10 returns the card
                // again.
                service.Snooze(new[] { repeat.Id }, anchor.AddMinutes(10));
                Assert(service.TakeReminders(anchor.AddMinutes(10)).Any(t => t.Id == repeat.Id), "다시 알림");
                // The state is toggled done, doing, done. `Single` below then requires exactly one
                // open follow-up, so reopening and completing again must not create a second
                // occurrence.
                service.SetState(repeat.Id, "done");
                service.SetState(repeat.Id, "doing");
                service.SetState(repeat.Id, "done");
                TodoItem next = service.List().Single(t => t.SeriesId == repeat.Id && !t.Completed);
                // The next occurrence is clamped to February 28 at 10:00, and its start date stays
                // one day before the due date.
                Assert(next.Due == new DateTime(2027, 2, 28, 10, 0, 0) && next.StartDate == new DateTime(2027, 2, 27), "월말과 기간 유지");
                service.SetState(next.Id, "done");
                TodoItem last = service.List().Single(t => t.SeriesId == repeat.Id && !t.Completed);
                // The third occurrence returns to the 31st instead of staying on the 28th.
                Assert(last.Due == new DateTime(2027, 3, 31, 10, 0, 0), "기준 월말 복원");
                service.SetState(last.Id, "done");
                // Completing the March occurrence creates nothing further, because the next month
                // would pass `RepeatUntil`. The series therefore stays at three cards.
                Assert(service.List().Count(t => t.SeriesId == repeat.Id) == 3, "반복 종료일 준수");
                return Task.CompletedTask;
            });
            await Check("포스팅과 캘린더 공휴일", () =>
            {
                TodoItem note = service.Save(new TodoItem { Title = "상시 참조", Notes = "업무 규칙", IsPosting = true,
                    Link = "https://example.com/", Pinned = true, Due = anchor });
                // Saving a posting with a due date drops the due date, so the posting never
                // appears on the calendar.
                Assert(note.IsPosting && note.Pinned && !note.Due.HasValue && !note.OnDate(anchor), "포스팅은 일정에서 분리");
                service.ArchivePosting(note.Id, true);
                Assert(service.List().Single(t => t.Id == note.Id).Archived, "포스팅 보관 상태 저장");
                IReadOnlyDictionary<DateTime, string> holidays2026 = KoreanHolidays.ForYear(2026);
                Assert(holidays2026[new DateTime(2026, 2, 17)] == "설날" && holidays2026[new DateTime(2026, 6, 3)].Contains("선거"), "음력과 선거일");
                Assert(holidays2026[new DateTime(2026, 3, 2)].Contains("대체") && holidays2026[new DateTime(2026, 7, 17)] == "제헌절", "대체공휴일과 제헌절");
                IReadOnlyDictionary<DateTime, string> holidays2025 = KoreanHolidays.ForYear(2025);
                Assert(holidays2025[new DateTime(2025, 1, 27)] == "임시공휴일", "임시공휴일");
                // When two holidays share a date, the check expects only one substitute day, the
                // 6th and not the 7th.
                Assert(holidays2025.ContainsKey(new DateTime(2025, 5, 6)) && !holidays2025.ContainsKey(new DateTime(2025, 5, 7)),
                    "같은 날의 두 공휴일에 대체 날짜 중복 부여 방지");
                return Task.CompletedTask;
            });
            // Checks the preview toggle's tooltip in both states, then checks that capture hides
            // the window and afterwards restores its earlier visibility.
            await Check("캡처 중 탐색기 창 숨김·복원과 미리보기 상태 버튼", async () =>
            {
                window.SetPreview(true);
                Assert(Equals(window.PreviewToggle.ToolTip, "미리보기 닫기 (Alt+P)"), "열린 미리보기 상태");
                window.SetPreview(false);
                Assert(Equals(window.PreviewToggle.ToolTip, "미리보기 열기 (Alt+P)"), "닫힌 미리보기 상태");
                bool visible = window.IsVisible;
                // The object returned by `HideExplorerWindows` undoes the hiding when disposed, so
                // the assertion after the block checks that restoration.
                using (CaptureService.HideExplorerWindows())
                {
                    Assert(!window.IsVisible, "캡처 수행 중 탐색기 숨김");
                    // Yielding lets queued dispatcher work run while the window is hidden, before
                    // visibility is restored.
                    await Task.Yield();
                }
                Assert(window.IsVisible == visible, "캡처 이후 기존 표시 상태 복원");
            });
        }
        finally { Report(app, "todo214"); }
    }


}
