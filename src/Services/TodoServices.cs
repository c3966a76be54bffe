/*
 * Stores task cards as one list in the injected Store under a single key, and every change reads,
 * edits and writes that whole list through one update callback. Save cleans and checks a card,
 * then merges it into the list, and board state changes route through SetBoardState. When a
 * repeating board card first becomes completed, AddNext appends its next occurrence, linked by
 * SeriesId. Posting cards sit outside dates, repeats and reminders, and keep their own manual
 * order. TakeReminders and Snooze read and write the ReminderShownUtc and SnoozedUntil fields that
 * ReminderDue checks.
 */
using System.Text.Json;

namespace AIExplorer.Services;

public sealed class TodoItem {
    public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Title { get; set; } = ""; public string Notes { get; set; } = "";
    public DateTime? StartDate { get; set; } public DateTime? Due { get; set; } public bool Completed { get; set; } public bool IsPosting { get; set; } public bool Pinned { get; set; }
    public bool Archived { get; set; } public long PostingOrder { get; set; } public int Priority { get; set; } = 1; public DateTime CreatedUtc { get; set; } = DateTime.UtcNow; public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public List<string> Files { get; set; } = new(); public string Status213 { get; set; } = ""; public List<string> Images213 { get; set; } = new();
    public List<string> Tags { get; set; } = new(); public string CardColor { get; set; } = ""; public string Link { get; set; } = ""; public string Repeat { get; set; } = ""; public DateTime? RepeatUntil { get; set; }
    public int RepeatDay { get; set; } public string SeriesId { get; set; } = "";
    public int? ReminderMinutes { get; set; } public DateTime? SnoozedUntil { get; set; } public DateTime? ReminderShownUtc { get; set; }
    /// <summary>
    /// A completed card is always "done". Otherwise an unknown or empty status, or a leftover
    /// "done", falls back to "doing".
    /// </summary>
    public string EffectiveState213 => Completed ? "done" : Status213 is "planned" or "doing" or "waiting" ? Status213 : "doing";
    public string StateText => EffectiveState213 switch { "planned" => "예정", "waiting" => "대기", "done" => "완료", _ => "진행" };
    public string DueText => Due?.ToString("yyyy-MM-dd") ?? "기한 없음";
    public string PeriodText => StartDate == null ? DueText : StartDate.Value.ToString("yyyy-MM-dd") + " ~ " + DueText;
    public string PriorityText => Priority == 2 ? "높음" : Priority == 0 ? "낮음" : "보통";
    public string FileText => Files.Count == 0 ? "" : Files.Count + "개";
    /// <summary>
    /// Postings and cards without Due never match. Otherwise the card covers StartDate (or Due
    /// alone) through Due, compared by date only and inclusive at both ends.
    /// </summary>
    public bool OnDate(DateTime date) => !IsPosting && Due is { } end && (StartDate ?? end).Date <= date.Date && end.Date >= date.Date;
}

public sealed class TodoService(Store store) {
    const string StorageKey = "todos211";
    /// <summary>
    /// Open cards come first, then earlier Due (cards without Due last), then higher priority
    /// first.
    /// </summary>
    public List<TodoItem> List() =>
        store.Get<List<TodoItem>>(StorageKey, new List<TodoItem>()).OrderBy(t => t.Completed).ThenBy(t => t.Due ?? DateTime.MaxValue).ThenByDescending(t => t.Priority).ToList();
    List<TodoItem> Update(Action<List<TodoItem>> change) =>
        store.UpdateValue(StorageKey, new List<TodoItem>(), list => { change(list); return list; });
    public TodoItem Save(TodoItem item) {
        item.Title = item.Title.Trim();
        if (item.Title.Length == 0) throw new ArgumentException("카드 제목을 입력하세요."); if (item.Title.Length > 400) throw new ArgumentException("카드 제목은 400자 이내로 입력하세요.");
        item.Priority = Math.Clamp(item.Priority, 0, 2); item.Status213 = item.EffectiveState213; item.Images213 = TodoImages.Normalize(item.Images213 ?? new());
        // Only fully qualified paths survive, deduplicated without regard to case.
        item.Files = (item.Files ?? new()).Where(Path.IsPathFullyQualified).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Tags are trimmed, blanks dropped, deduplicated without regard to case and capped at 30
        // before the 40-character check runs.
        item.Tags = (item.Tags ?? new()).Select(tag => tag.Trim()).Where(tag => tag.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(30).ToList();
        if (item.Tags.Any(tag => tag.Length > 40)) throw new ArgumentException("태그는 40자 이내로 입력하세요.");
        item.CardColor = NormalizeColor(item.CardColor);
        item.Link = item.Link.Trim();
        if (item.Link.Length > 0 && (!Uri.TryCreate(item.Link, UriKind.Absolute, out var link) || link.Scheme is not ("http" or "https")))
            throw new ArgumentException("링크는 http 또는 https 주소로 입력하세요.");
        // Date, repeat and reminder rules apply only to board cards. A card being turned into a
        // posting has those fields cleared below.
        if (!item.IsPosting) {
        // A start date needs a Due on the same day or later.
        if (item.StartDate is { } start && (item.Due is not { } finish || start.Date > finish.Date)) throw new ArgumentException("종료일은 시작일과 같거나 이후여야 합니다.");
            if ((item.Repeat.Length > 0 || item.ReminderMinutes != null) && item.Due is null) throw new ArgumentException("반복이나 알림을 사용하려면 종료일을 선택하세요.");
            if (item.Repeat is not ("" or "daily" or "weekly" or "monthly")) throw new ArgumentException("반복 주기를 확인하세요.");
            if (item.RepeatUntil is { } until && item.Due is { } dueFinish && until.Date < dueFinish.Date) throw new ArgumentException("반복 종료일은 카드 종료일과 같거나 이후여야 합니다.");
        }
        item.UpdatedUtc = DateTime.UtcNow;
        Update(list => {
			var existing = list.FirstOrDefault(t => t.Id == item.Id);
			if (item.IsPosting) {
				// A card that is new, or not yet a posting, loses dates, repeat, reminder and
				// completion here. A card that was already a posting keeps its fields.
				if (existing is not { IsPosting: true }) {
					item.StartDate = item.Due = item.RepeatUntil = item.SnoozedUntil = item.ReminderShownUtc = null;
					item.ReminderMinutes = null;
					item.Repeat = item.SeriesId = "";
					item.Completed = false;
				}
			}
                // RepeatDay keeps the intended day of month so that monthly clamping can recover
                // from it. For example, a Due on the 31st stores 31 and keeps it until the Due
                // date changes.
                if (item.Repeat.Length > 0 && item.Due is { } dueDate) {
                    if (item.SeriesId.Length == 0) item.SeriesId = item.Id;
                    if (item.RepeatDay == 0 || existing?.Due?.Date != dueDate.Date) item.RepeatDay = dueDate.Day;
				}
				else { item.RepeatUntil = null; item.RepeatDay = 0; }
            // A new card, or a change to Due or reminder minutes, clears the shown and snooze
            // marks so the reminder can fire again.
            if (existing?.Due != item.Due || existing?.ReminderMinutes != item.ReminderMinutes) item.ReminderShownUtc = item.SnoozedUntil = null;
            if (item.IsPosting && item.PostingOrder == 0) item.PostingOrder = item.CreatedUtc.Ticks;
            // The edited card replaces the stored one by Id and is appended to the end. List
            // re-sorts on every read.
            if (existing != null) list.Remove(existing); list.Add(item);
			// Only the change from not completed to completed (including a new card saved as
			// completed) creates the next occurrence.
			if (!item.IsPosting && item.Completed && existing?.Completed != true) AddNext(list, item);
		});
		return item;
	}
    public static string NormalizeColor(string? hex) {
        if (string.IsNullOrWhiteSpace(hex)) return "";
        hex = hex.Trim().TrimStart('#');
        // Leading '#' characters are stripped first, so "#a1b2c3" becomes "#A1B2C3". Blank input
        // clears the colour.
        if (hex.Length != 6 || hex.Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException("카드 색상은 #RRGGBB 형식으로 입력하세요.");
        return "#" + hex.ToUpperInvariant();
    }
    public void SetState(string id, string state) => SetStates([id], state);
    public void SetStates(IEnumerable<string> ids, string state) => SetBoardState(ids, state, false);
    /// <summary>
    /// A null state keeps each card's current effective state and only moves postings back to the
    /// board.
    /// </summary>
    public void MoveToBoard(IEnumerable<string> ids, string? state = null) => SetBoardState(ids, state, true);
    public void MoveToPosting(IEnumerable<string> ids) {
        var selection = new HashSet<string>(ids);
        Update(list => {
            foreach (var task in list.Where(t => selection.Contains(t.Id) && !t.IsPosting)) {
                task.IsPosting = true; task.Archived = false;
                if (task.PostingOrder == 0) task.PostingOrder = DateTime.UtcNow.Ticks;
                task.UpdatedUtc = DateTime.UtcNow;
            }
        });
    }
    void SetBoardState(IEnumerable<string> ids, string? state, bool includePostings) {
        if (state is not (null or "planned" or "doing" or "waiting" or "done")) throw new ArgumentException("할 일 상태를 선택하세요.");
        var selection = new HashSet<string>(ids);
        Update(list => {
            foreach (var task in list.Where(t => selection.Contains(t.Id) && (!t.IsPosting || includePostings)).ToArray()) {
                var next = state ?? task.EffectiveState213;
                // Board cards already in the target state are skipped. Postings always pass so
                // they return to the board.
                if (!task.IsPosting && task.EffectiveState213 == next) continue;
                var wasCompleted = task.Completed; task.IsPosting = false; task.Archived = false; task.Status213 = next; task.Completed = next == "done"; task.UpdatedUtc = DateTime.UtcNow;
                if (task.Completed && !wasCompleted) AddNext(list, task);
            }
        });
    }
    /// <summary>
    /// A Due in year 9999 is excluded, because adding a day or a month there could overflow
    /// DateTime.
    /// </summary>
    static void AddNext(List<TodoItem> list, TodoItem task) {
        if (task.Repeat.Length == 0 || task.Due is not { Year: < 9999 } due) return;
        var series = task.SeriesId.Length > 0 ? task.SeriesId : task.Id; task.SeriesId = series;
        DateTime next;
        if (task.Repeat == "monthly") {
            // Next month's day is RepeatDay clamped to that month's length, with the time of day
            // kept. For example, RepeatDay 31 after a 30-day month lands on the 30th, and the
            // month after returns to the 31st.
            var first = new DateTime(due.Year, due.Month, 1).AddMonths(1);
            next = first.AddDays(Math.Clamp(task.RepeatDay > 0 ? task.RepeatDay : due.Day, 1, DateTime.DaysInMonth(first.Year, first.Month)) - 1).Add(due.TimeOfDay);
        }
        else next = due.AddDays(task.Repeat == "daily" ? 1.0 : 7.0);
        if (task.RepeatUntil is { } until && next.Date > until.Date) return;
        // An occurrence with the same series and exact Due is never added twice.
        if (list.Any(t => t.SeriesId == series && t.Due == next)) return;
        var item = Copy(task); item.Completed = false; item.Status213 = "planned";
        // The start keeps the same gap before Due. A start two days before Due gives a new start
        // two days before the next Due.
        item.StartDate = task.StartDate is null ? null : next.Date.AddDays(-(due.Date - task.StartDate.Value.Date).Days);
        item.Due = next;
        list.Add(item);
    }
    static TodoItem Copy(TodoItem task) {
        // The JSON round trip gives the copy its own lists, and the copy then gets a new Id and
        // new timestamps.
        var copy = JsonSerializer.Deserialize<TodoItem>(JsonSerializer.Serialize(task))!; copy.Id = Guid.NewGuid().ToString("N"); copy.CreatedUtc = copy.UpdatedUtc = DateTime.UtcNow;
        copy.ReminderShownUtc = copy.SnoozedUntil = null;
        return copy;
    }
    // Duplicates become plain cards, so they do not inherit a repeat series.
    public TodoItem Duplicate(TodoItem task) {
        var copy = Copy(task);
        copy.SeriesId = "";
        copy.PostingOrder = 0;
        copy.Completed = false;
        // Since SeriesId is cleared, Save starts a new series on the copy's own Id if Repeat is
        // still set.
        if (!copy.IsPosting && copy.Status213 == "done") copy.Status213 = "planned";
        return Save(copy);
    }
    // Applies one edit to every selected card.
    void Change(IEnumerable<string> ids, Action<TodoItem> edit) {
        var selection = new HashSet<string>(ids);
        Update(list => {
            foreach (var task in list.Where(t => selection.Contains(t.Id))) {
                edit(task);
                task.UpdatedUtc = DateTime.UtcNow;
            }
        });
    }
    public void SetPriority(string id, int priority) => SetPriorities([id], priority);
    /// <summary>
    /// Out-of-range priorities are clamped to 0..2 rather than rejected.
    /// </summary>
    public void SetPriorities(IEnumerable<string> ids, int priority) => Change(ids, task => task.Priority = Math.Clamp(priority, 0, 2));
    public void AddTags(IEnumerable<string> ids, IReadOnlyList<string> tags) =>
        Change(ids, task => task.Tags = task.Tags.Concat(tags).Distinct(StringComparer.OrdinalIgnoreCase).Take(30).ToList());
    /// <summary>
    /// The colour is validated before Update, so a bad value throws before any card changes.
    /// </summary>
    public void SetColor(IEnumerable<string> ids, string? color) { var normalized = NormalizeColor(color); Change(ids, task => task.CardColor = normalized); }
    public void Delete(string id) => DeleteMany([id]);
    public void DeleteMany(IEnumerable<string> ids) {
        var selection = new HashSet<string>(ids);
        Update(list => list.RemoveAll(t => selection.Contains(t.Id)));
    }
    /// <summary>
    /// Uncompleting moves the card to "doing", whatever its earlier status was.
    /// </summary>
    public void Complete(string id, bool value) => SetState(id, value ? "done" : "doing");
    public void SetPostingPin(string id, bool value) => Change([id], task => task.Pinned = value);
    public void ArchivePosting(string id, bool value) => Change([id], task => task.Archived = value);
    public void MovePosting(string id, int direction) => Update(list => {
        var task = list.FirstOrDefault(t => t.Id == id && t.IsPosting); if (task == null) return;
        // Ordering happens only within postings that share the same pinned and archived flags.
        var group = list.Where(t => t.IsPosting && t.Pinned == task.Pinned && t.Archived == task.Archived).OrderBy(t => t.PostingOrder).ThenBy(t => t.CreatedUtc).ToList();
        // A target outside the group is a no-op. After the swap, the whole group is renumbered
        // from 1, so direction -1 at index 2 swaps positions 1 and 2.
        var index = group.IndexOf(task); var target = index + direction; if (target < 0 || target >= group.Count) return;
        (group[index], group[target]) = (group[target], group[index]); for (var i = 0; i < group.Count; i++) group[i].PostingOrder = i + 1;
    });
    public void StopRepeat(TodoItem card) => Update(list => {
        // Stops the given card and the later open cards of its series. Cards with no Due fail the
        // comparison and are left alone.
        foreach (var t in list.Where(t => t.Id == card.Id || (card.SeriesId.Length > 0 && t.SeriesId == card.SeriesId && !t.Completed && t.Due >= card.Due))) { t.Repeat = ""; t.RepeatUntil = null; if (t.Id != card.Id) t.ReminderMinutes = null; }
    });
    static bool ReminderDue(TodoItem item, DateTime now) =>
        !item.Completed && !item.IsPosting && item.ReminderShownUtc == null && item.Due is { } due && item.ReminderMinutes is { } minutes &&
        (item.SnoozedUntil ?? due.AddMinutes(-Math.Clamp(minutes, 0, 10080))) <= now;

    // Claiming is persisted immediately so another process or later scan
    // cannot notify the same card twice.
    public IReadOnlyList<TodoItem> TakeReminders(DateTime now) {
        // Nothing is written when no reminder is due.
        if (!List().Any(item => ReminderDue(item, now))) return Array.Empty<TodoItem>();
        var claimed = new List<TodoItem>();
        // Due reminders are checked again against the list inside the update, and the stored card
        // objects are returned.
        Update(list => { foreach (var item in list.Where(item => ReminderDue(item, now))) { item.ReminderShownUtc = DateTime.UtcNow; claimed.Add(item); } });
        return claimed;
    }
    /// <summary>
    /// Clearing ReminderShownUtc lets ReminderDue fire again once SnoozedUntil has passed.
    /// </summary>
    public void Snooze(IEnumerable<string> ids, DateTime until) => Change(ids, item => { item.ReminderShownUtc = null; item.SnoozedUntil = until; });
}
