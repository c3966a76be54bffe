/*
 * Routes AI requests from the explorer to the right handler and hosts the AI panel either docked
 * in the preview pane or in its own window. Requests run one at a time in this window, guarded by
 * a flag. A search is sent to the explorer's search box, and organize requests open the
 * organization flow. Document or folder analysis goes to the AI service, with an optional Excel
 * export. The selection is read from the active pane before any await. The rest creates notes,
 * shortcuts and to-dos in the current folder, builds the capture menu and ties the reminder timer
 * to the window's lifetime.
 */
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using AIExplorer.Views;
using Microsoft.Win32;

namespace AIExplorer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Floating window that holds the detached AI panel; null while the panel is docked. The
    /// window's Closed handler resets it.
    /// </summary>
    Window? aiWorkWindow;
    /// <summary>
    /// Caps selected documents per request, and the relevance-picked folder documents when the
    /// prompt does not ask for the whole folder.
    /// </summary>
    const int FolderAiLimit = 12;
    /// <summary>
    /// Prepended to the AI result title to name the saved workbook.
    /// </summary>
    const string AiWorkbookPrefix = "AI 작업 - ";
    Point? tabDragStart;
    readonly AppServices services;
    bool ready, changingTabs, updatingTree, capturing, disposed;
    FilePane active;
    CancellationTokenSource? job;
    HwndSource? source;
    const int CaptureHotkey = 8801;
    const string NameColumnWidthSetting = "fileListNameColumnWidth";
    const string RecycleBinShortcut = "shell:RecycleBinFolder";
    /// <summary>
    /// True while RunAiWorkAsync is past validation, so a second request in this window gets a
    /// Pending reply instead of running alongside the first.
    /// </summary>
    bool aiWork211;
    internal Func<IReadOnlyList<string>, string, CompressRequest?>? CompressDialogForTests;
    internal Func<string, string, ExtractRequest?>? ExtractDialogForTests;
    CancellationTokenSource? indexCancel;
    TaskProgressWindow? indexWindow;
    System.Windows.Threading.DispatcherTimer? indexProgressTimer;
    bool clipboardWired;

    const string IndexFoldersKey = "indexFolders026";
    FolderIndexJob? runningFolderIndex;
    bool drainingFolderIndexes;

    long sessionRestoreGeneration;

    CancellationTokenSource? selectionPreview;
    long selectionRequestGeneration;

    double preferredMinWidth, preferredMinHeight;
    Thickness normalResizeBorder, normalContentMargin;
    bool maxPending, maxApplying;
    MonitorBounds maximizeAnchor;
    TreeViewItem? treeContextNode;
    int treeFolderGeneration;
    const int TreeFolderPageSize = 500;
    System.Windows.Threading.DispatcherTimer? taskStatusClock;
    bool searchClearing;
    CancellationTokenSource? searchCancel;
    TaskProgressWindow? searchWindow;
    System.Windows.Threading.DispatcherTimer? searchTimer;
    int searchGeneration;
    FilePane? searchingPane;
    WindowsShare? share028;
    bool tabStripRevealQueued;

    /// <summary>
    /// Win32 imports for a system-wide hotkey and for clipboard change notifications on this
    /// window's handle.
    /// </summary>
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
    [DllImport("user32.dll")] static extern bool AddClipboardFormatListener(IntPtr h);
    [DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(IntPtr h);
    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", CharSet = CharSet.Unicode)] static extern int GetNavigationKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

    void OnOpenAiTools(object sender, RoutedEventArgs e)
    {
        Safe(OpenAiTabAsync);
    }

    /// <summary>
    /// The AI context is set before the existing-window check, so a reused window also sees the
    /// current folder and selection.
    /// </summary>
    private void OpenFloatingAiWork()
    {
        PreviewPane.SetAiContext(active.Location, active.Selected);
        if (aiWorkWindow is { } existing)
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            PreviewPane.FocusAiInput();
            return;
        }
        // The AI view is moved out of the preview pane because a WPF element can have only one
        // parent at a time.
        var detached = PreviewPane.DetachAiWork();
        Window created = Dialogs.Create(this, "AI 작업", detached, 580, 660);
        created.MinHeight = 420;
        aiWorkWindow = created;
        created.Closed += (_, _) =>
        {
            aiWorkWindow = null;
            // Clearing Content releases the view from the closed window before AttachAiWork puts
            // it back in the preview pane.
            created.Content = null;
            PreviewPane.AttachAiWork();
        };
        created.Show();
        PreviewPane.RefreshCredentialState();
        PreviewPane.FocusAiInput();
    }

    private void DockAiWorkInPreview()
    {
        // Closing the floating window runs the Closed handler above, which reattaches the view
        // before the preview is shown and its second tab selected.
        aiWorkWindow?.Close();
        SetPreview(true);
        PreviewPane.SetAiContext(active.Location, active.Selected);
        PreviewPane.Tabs.SelectedIndex = 1;
        PreviewPane.RefreshCredentialState();
    }

    internal async Task<AiWorkReply> RunAiWorkAsync(string kind, AiOptions options, CancellationToken token, Action<string>? progress = null)
    {
        // The trimmed prompt is used for all keyword checks, so a leading or trailing space does
        // not change routing.
        var prompt = options.Prompt.Trim();
        token.ThrowIfCancellationRequested();
        if (kind == "search")
        {
            if (prompt.Length == 0) throw new AiWorkInputException("검색어가 비어 있습니다.", "‘검색: 파일명’ 또는 ‘검색: 태그’처럼 검색어를 입력해 주세요.");
            progress?.Invoke("파일 검색 중");
            SearchBox.Text = prompt;
            // searchCancel is read right after SearchAsync starts, so the registration below
            // targets the search that was just begun.
            var search = SearchAsync();
            var currentSearch = searchCancel;
            var searchToken = currentSearch?.Token ?? CancellationToken.None;
            using var cancelSearch = token.Register(() =>
            {
                // Cancellation may fire off the UI thread, so it is marshalled to the dispatcher.
                // It cancels only if that search is still the current one, leaving a newer search
                // running.
                Dispatcher.BeginInvoke(() =>
                {
                    if (currentSearch is not null && currentSearch == searchCancel) currentSearch.Cancel();
                });
            });
            await search;
            // Both tokens are checked after the search finishes, so a cancelled search ends as
            // cancellation rather than a success reply.
            searchToken.ThrowIfCancellationRequested();
            token.ThrowIfCancellationRequested();
            return new AiWorkReply("탐색기에 “" + prompt + "” 검색 결과를 열었습니다.", null, null, null);
        }
        if (kind is "custom" &&
            (prompt == "파일 정리" || prompt == "폴더 정리" ||
             prompt.StartsWith("파일 정리:", StringComparison.Ordinal)))
        {
            // Organize keywords typed as a custom request are rerouted. Only text after the first
            // colon is kept as the instruction: the prefix followed by ": by year" gives "by
            // year", and the bare keyword gives an empty instruction.
            kind = "organize";
            prompt = prompt.Contains(':') ? prompt[(prompt.IndexOf(':') + 1)..].Trim() : "";
        }
        // Checked after the search branch, so a search still runs while another AI job is busy.
        if (aiWork211) return new AiWorkReply("다른 AI 작업이 끝난 뒤 다시 요청해 주세요.", null, Pending: true);
        var pane = active;
        // The selection is copied once, so later clicks in the pane cannot change what this
        // request analyzes.
        var allSelected = pane.Selected.ToArray();
        var documents = allSelected.Where(item => !item.IsDirectory).ToArray();
        // A single selected folder (not a file) may still be analyzed as a folder.
        var folderTarget = kind == "custom" && documents.Length == 0 && allSelected.Length <= 1;
        bool saveWorkbook = kind == "custom" && RequestsExcelFile(prompt);
        var folder = folderTarget && allSelected.Length == 1 ? allSelected[0].Path : pane.Location;
        if (saveWorkbook && !Path.IsPathFullyQualified(folder))
            throw new AiWorkInputException("엑셀을 저장할 폴더를 확인할 수 없습니다.", "결과를 저장할 폴더를 열고 요청을 보내 주세요.");
        // Organize requests skip the document checks: they work from the selection or the folder.
        // Other kinds need 1 to 12 documents, or a folder target, and diff needs at least 2.
        if (kind != "organize" && documents.Length == 0 && !folderTarget)
            throw new AiWorkInputException("분석할 문서가 선택되지 않았습니다.", "탐색기에서 문서를 선택해 주세요. 파일을 찾으려면 ‘검색: 파일명’이라고 입력하세요.");
        if (kind != "organize" && documents.Length > FolderAiLimit)
            throw new AiWorkInputException("한 번에 분석할 수 있는 문서 개수를 초과했습니다.", $"{FolderAiLimit}개 이하로 줄여 다시 요청해 주세요.");
        if (kind == "diff" && documents.Length < 2)
            throw new AiWorkInputException("비교할 파일이 부족합니다.", "비교할 문서를 두 개 이상 선택해 주세요.");
        // Dialogs are parented to the floating window when it is open, so they appear over the
        // window the user is working in.
        var owner = aiWorkWindow ?? this;

        // Set just before the try, so the finally always clears it, even when a dialog or the AI
        // call throws.
        aiWork211 = true;
        try
        {
            if (kind == "organize")
            {
                progress?.Invoke("파일 정리 준비 중");
                var organized = await OpenAiOrganizationAsync(owner, pane, allSelected, prompt);
                return new AiWorkReply(organized ? "AI 자동 정리 창을 닫았습니다. 적용한 변경은 파일 목록에서 확인할 수 있습니다." : "폴더 선택을 취소했습니다.", null);
            }
            // When no AI connection exists, the connection dialog is offered; if the user leaves
            // it unconnected, a Pending reply asks them to retry.
            if (!services.Ai.IsConnected && !AiConnectionDialog.Show(owner, services))
                return new AiWorkReply("AI 연결 설정에서 ChatGPT 또는 API 키를 연결한 뒤 다시 보내 주세요.", null, Pending: true);
            token.ThrowIfCancellationRequested();
            // The key combines the data root, what is analyzed, the analysis kind, the prompt and
            // the model. The same request from another window fails TryEnter and gets a Pending
            // reply. Disposing the lease at method end frees the key.
            var scope = folderTarget ? "folder:" + folder : Store.AiScope(documents.Select(item => item.Path));
            var analysisKind = saveWorkbook ? "workbook" : kind;
            var key = services.DataRoot + "|" + scope + "|" + analysisKind + "|" + prompt + "|" + services.Settings.Model;
            using var aiRequest = AiRequestLease.TryEnter(key);
            if (aiRequest is null)
                return new AiWorkReply("다른 창에서 같은 AI 요청을 처리하고 있습니다. 완료 후 다시 시도해 주세요.", null, Pending: true);
            progress?.Invoke(folderTarget ? "폴더 확인 중" : "문서 읽는 중");
            FolderAiSources? folderSources = folderTarget
                ? await ReadFolderAiSourcesAsync(folder, prompt, token, () => progress?.Invoke("문서 읽는 중"))
                : null;
            // Document budget balancing is turned on only when the sources come from a folder
            // scan.
            options.BalanceDocumentBudget = folderSources is not null;
            AiResult result;
            if (folderSources is not null)
            {
                progress?.Invoke("AI 답변 기다리는 중");
                result = await services.Ai.RunAsync(analysisKind, folderSources.Documents, prompt, options, token);
            }
            else result = await AnalyzeDocumentsAsync(analysisKind, documents, prompt, options, token, () => progress?.Invoke("AI 답변 기다리는 중"));
            token.ThrowIfCancellationRequested();
            if (saveWorkbook) progress?.Invoke("엑셀 저장 중");
            string? savedPath = saveWorkbook ? await SaveFolderWorkbookAsync(folder, result, token) : null;
            // The reply lists the chosen folder files or the selected documents. The explanatory
            // note is added only for folder runs.
            return new AiWorkReply(result.Title, result, (folderSources?.Files ?? documents).Select(file => file.Path).ToArray(), null, false, savedPath, folderSources is null ? null : FolderWorkNote(folderSources, result));
        }
        finally
        {
            aiWork211 = false;
            // UpdateAiStatus is skipped once the window is disposed, because a request can finish
            // after the window has closed.
            if (!disposed) UpdateAiStatus();
        }
    }

    /// <summary>
    /// Both conditions must hold: an Excel mention and an output verb. The Latin words must stand
    /// alone, so "excelsior" does not match. "save as xlsx" is true, while "summarize this excel"
    /// is false for lack of a verb.
    /// </summary>
    static bool RequestsExcelFile(string prompt) =>
        (prompt.Contains("엑셀", StringComparison.OrdinalIgnoreCase) ||
         System.Text.RegularExpressions.Regex.IsMatch(
             prompt, @"(?<![A-Za-z])(?:xlsx|excel)(?![A-Za-z])",
             System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                 System.Text.RegularExpressions.RegexOptions.CultureInvariant)) &&
        (prompt.Contains("엑셀로", StringComparison.Ordinal) ||
         System.Text.RegularExpressions.Regex.IsMatch(
             prompt, @"저장|만들|생성|작성|내보내|출력|xlsx로|export|save|create",
             System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                 System.Text.RegularExpressions.RegexOptions.CultureInvariant));

    /// <summary>
    /// The folder listing is awaited on the caller's context, then scoring and document reading run
    /// on the thread pool under the same token.
    /// </summary>
    async Task<FolderAiSources> ReadFolderAiSourcesAsync(string folder, string prompt, CancellationToken token, Action beforeRead)
    {
        if (!Path.IsPathFullyQualified(folder))
            throw new AiWorkInputException("현재 폴더를 확인할 수 없습니다.", "문서를 분석하거나 결과를 저장할 실제 폴더를 열어 주세요.");
        // Blank exclusion entries are dropped, so they never become an exclusion root.
        var excluded = services.Settings.AiExcludedPaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        var listing = await services.Files.ListStreamingAsync(folder, null, token);
        beforeRead();
        return await Task.Run(() =>
        {
            var queries = SourceText.CommandTerms(prompt).Take(12).ToArray();
            var candidates = new List<SourceCandidate>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Resolve exclusion roots ONCE: each nested document candidate below needs
            // its containment test and a per-candidate FinalPath (P/Invoke). Hoisted
            // here the Enumerate callback does no native work per visited node.
            var resolvedExcluded = excluded.Select(ShellInterop.FinalPath).ToArray();
            bool Excluded(string path) => IsExcluded(path, resolvedExcluded);
            var supported = AiDocumentReader.Extensions;
            foreach (var item in listing.Items)
            {
                token.ThrowIfCancellationRequested();
                // A file is a candidate only if its extension is supported, it is non-empty, it is
                // within the per-document size cap and it is outside every excluded root. seen
                // drops paths that repeat case-insensitively.
                bool eligible = supported.Contains(AiDocumentReader.Extension(item.Path))
                    && item.Size > 0 && item.Size <= AiDocumentReader.MaxDocumentBytes && !Excluded(item.Path);
                // The relevance score is the sum over at most 12 prompt terms, each matched
                // against the path, name, size, modified time and type text.
                if (eligible && seen.Add(item.Path)) candidates.Add(new SourceCandidate(item.Path, item.Name, item.Size, item.ModifiedUtc, eligible, queries.Select(query => SourceText.Score(query, item.Path, item.Name, item.Size + " bytes " + item.ModifiedUtc.ToString("u", CultureInfo.CurrentCulture), SourceText.Type(item.Path) + item.Name + " 문서")).Sum()));
            }
            // A whole-folder request keeps every candidate up to MaxDocuments; otherwise only
            // files scoring above zero are kept, at most FolderAiLimit.
            bool whole = AiDocumentReader.IsWholeFolderRequest(prompt);
            var scoped = whole ? candidates : candidates.Where(item => item.Score > 0).ToList();
            var take = whole ? EligibleCInt32(AiDocumentReader.MaxDocuments) : FolderAiLimit;
            var chosen = new List<SourceCandidate>();
            var folderBytes = 0L;
            var count = 0;
            foreach (var item in scoped.OrderByDescending(item => item.Score).ThenByDescending(item => item.Modified))
            {
                token.ThrowIfCancellationRequested();
                // continue rather than break lets a smaller later file still fit. With a 10 MB
                // budget and 8 MB used, a 5 MB file is skipped and a following 1 MB file is taken.
                if (count >= take || folderBytes + item.Size > AiDocumentReader.MaxSourceBytes) continue;
                chosen.Add(item);
                folderBytes += item.Size;
                count++;
            }
            // An empty choice reports either that the folder has no readable documents or that
            // none matched the prompt.
            if (chosen.Count == 0)
            {
                if (candidates.Count == 0) throw new AiWorkInputException("현재 폴더에 여는 문서가 없습니다.", "pdf, docx, xlsx, pptx, hwp 등 본문을 읽을 수 있는 문서를 포함한 폴더를 분석하거나 문서를 선택해 주세요.");
                throw new AiWorkInputException("요청과 맞는 문서를 찾지 못했습니다.", "현재 폴더의 문서 제목이나 요청에 사용한 키워드를 조금 더 구체적으로 적어 주세요.");
            }
            var helper = EligibleCInt32(AiDocumentReader.MaxHelperDocuments);
            // Helper documents are unchosen scoped files of the legacy Office, hwp or pdf types,
            // in the same score order, limited to MaxHelperDocuments.
            var helperPart = scoped.OrderByDescending(item => item.Score).ThenByDescending(item => item.Modified).Select(item => item.Path).Where(path => !chosen.Exists(sel => string.Equals(sel.Path, path, StringComparison.OrdinalIgnoreCase))).Where(path => AiDocumentReader.Extension(path) is ".hwp" or ".doc" or ".ppt" or ".pdf" or ".xls").Take(helper).ToArray();
            // Chosen files come first and helpers follow, capped at take plus helper. Only chosen
            // paths are returned as Files, so helpers are read but not listed in the reply.
            var files = chosen.Concat(scoped.OrderByDescending(item => item.Score).ThenByDescending(item => item.Modified).Where(item => helperPart.Contains(item.Path, StringComparer.OrdinalIgnoreCase))).Take(take + helper).Select(item => new FileEntry(item.Path, item.Name, false, item.Size, item.Modified, "", AiDocumentReader.Extension(item.Path).TrimStart('.').ToUpperInvariant(), false)).ToArray();
            var documents = new List<AiDocumentSource>();
            for (var index = 0; index < files.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                var item = files[index];
                // Read/extract per source: one unreadable or scanned/empty file
                // cannot fail a requested folder analysis.
                var source = AiDocumentReader.TryRead(item.Path, out var markdown, out var warning);
                if (source is null)
                {
                    // A fallback reason is used when the reader gives no warning, so the excluded
                    // entry still tells the AI why the file was left out.
                    var reason = string.IsNullOrWhiteSpace(warning)
                        ? "본문을 읽지 못했습니다(스캔본이거나 지원하지 않는 형식일 수 있습니다)."
                        : warning;
                    documents.Add(new AiDocumentSource("[제외됨: " + warning + "]\n" + item.Name + ": " + reason, item.Name, Excluded: true));
                    continue;
                }
                // Outside whole-folder mode each document starts with its relevance score, taken
                // from the candidate with the same path.
                documents.Add(new AiDocumentSource((whole ? "" : "[관련도 점수] " + candidates.First(candidate => string.Equals(candidate.Path, item.Path, StringComparison.OrdinalIgnoreCase)).Score + "\n") + markdown, source));
            }
            // Eligible is the full candidate count, which FolderWorkNote compares with the number
            // of files used.
            return new FolderAiSources(files[..chosen.Count], documents.Select(document => document.Document).ToArray(), candidates.Count);
        }, token);
    }

    static bool IsExcluded(string path, string[] resolvedRoots)
    {
        // Resolve the path once; compare against the root set the caller hoisted
        // out of its loop (avoids re-resolving per root and per candidate).
        var resolved = ShellInterop.FinalPath(path);
        return resolvedRoots.Any(root => FileService.Inside(root, resolved));
    }

    static string? FolderWorkNote(FolderAiSources sources, AiResult result)
    {
        var note = $"현재 폴더의 문서 {sources.Files.Length}개를 검토했습니다.";
        if (sources.Eligible > sources.Files.Length) note += $" 분석 후보 {sources.Eligible}개 중 읽을 수 있었던 범위를 사용했습니다.";
        if (result.Truncated) note += " 일부 문서의 본문은 분석 한도에 맞춰 발췌했습니다.";
        return note;
    }

    static Task<string> SaveFolderWorkbookAsync(string folder, AiResult result, CancellationToken token)
    {
        // A missing workbook throws an input error before any background work starts, so nothing
        // is written.
        var workbook = result.Workbook ?? throw new AiWorkInputException("엑셀 표를 만들 수 있는 응답을 받지 못했습니다.", "원하는 열이나 검증 항목을 구체적으로 적어 다시 요청해 주세요.");
        var rows = workbook.Rows.Select(row => (IReadOnlyList<string>)row).ToArray();
        return Task.Run(() => AiWorkbookExport.Save(folder, AiWorkbookPrefix + result.Title, workbook.Columns, rows, token), token);
    }

    // current pane → else interactive folder selection.
    async Task<string?> CreationFolderAsync()
    {
        // Folders picked from the dialog are opened first, so the RefreshAsync and Select calls in
        // the callers act on the pane that shows the new item.
        if (Directory.Exists(active.Location))
            return active.Location;
        var picked = Dialogs.Folder(this, null);
        if (picked is not null) await NavigateAsync(picked, null, true, true);
        return picked;
    }

    internal static string NoteName(string input)
    {
        var name = string.IsNullOrWhiteSpace(input) ? "새 메모" : input.Trim();
        // Names without .txt get it added: "memo" gives "memo.txt", while "a.TXT" is kept as is. A
        // blank name becomes the default note name.
        return name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? name : name + ".txt";
    }

    async Task CreateNoteAsync()
    {
        var folder = await CreationFolderAsync();
        if (folder is null) return;
        var input = Dialogs.Prompt(this, "메모장 새로 만들기", "이름을 입력하세요. 비워 두면 ‘새 메모’로 만듭니다.", "", false);
        if (input is null) return;
        var path = services.Files.CreateNote(folder, NoteName(input));
        // Notepad is started from the system directory without the shell, and the path goes in
        // ArgumentList, so spaces in it stay one argument.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "notepad.exe")) { UseShellExecute = false };
        psi.ArgumentList.Add(path);
        try { Process.Start(psi); }
        finally { await RefreshAsync(); active.Select(path, false); }
    }

    async Task CreateShortcutAsync()
    {
        var folder = await CreationFolderAsync();
        if (folder is null) return;
        // The target defaults to the path of a single selected item; cancelling either prompt
        // creates nothing.
        var target = Dialogs.Prompt(this, "바로가기 만들기", "파일·폴더의 전체 경로 또는 웹 주소를 입력하세요.", active.Selected.Count == 1 ? active.Selected[0].Path : "", false);
        if (target is null) return;
        var input = Dialogs.Prompt(this, "바로가기 이름", "이름을 입력하세요. 비워 두면 ‘새 바로가기’로 만듭니다.", "", false);
        if (input is null) return;
        var path = services.Files.CreateShortcut(folder, input, target);
        await RefreshAsync();
        active.Select(path, false);
    }

    async Task OpenNewTodoAsync()
    {
        // Capture before navigation: selection belongs to the current pane.
        var pane = active;
        var files = pane.Selected.Select(entry => entry.Path).ToArray();
        await NavigateAsync(
            "todo",
            pane,
            true,
            true);
        // The draft gets the files captured before navigation. If the pane has no to-do view, the
        // null-conditional call adds no draft.
        pane.TodoView?.AddDraftWithOwner(this, "", files);
    }

    void InitializeCaptureCommands()
    {
        var menu = new ContextMenu();
        foreach (var (label, mode) in new[]
        {
            ("영역 캡처", CaptureMode.Region),
            ("창 캡처", CaptureMode.Window),
            ("전체 화면 캡처", CaptureMode.FullScreen),
            ("스크롤 캡처", CaptureMode.ScrollingWindow)
        })
        {
            var item = new MenuItem { Header = label };
            // Each menu item keeps its own mode, because a C# foreach variable is fresh on every
            // iteration.
            item.Click += (_, _) => Safe(() => CaptureInModeAsync(mode));
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var editExisting = new MenuItem { Header = "이미지 불러와 편집…" };
        editExisting.Click += (_, _) => Safe(async () =>
        {
            // The capturing flag makes a second click while the editor is open do nothing, and the
            // finally clears the flag even if editing throws.
            if (capturing)
                return;
            var dialog = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = "이미지|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp"
            };
            if (dialog.ShowDialog(this) is not true)
                return;
            capturing = true;
            try { await CaptureService.EditExistingImageAsync(this, dialog.FileName, null); }
            finally { capturing = false; }
        });
        menu.Items.Add(editExisting);
        CaptureButton.ContextMenu = menu;
        CaptureButton.ToolTip = "영역 캡처 (Ctrl+Alt+S) · 우클릭으로 방식 선택";
    }

    void InitializeTodoReminders()
    {
        // Each timer tick checks the to-do reminders.
        todoReminderTimer.Tick += (_, _) => CheckTodoReminders();
        // The reminder checker must not survive the main window's closure. DispatcherTimer does not disappear automatically when the WPF object is gone.
        Loaded += (_, _) => todoReminderTimer.Start();
        Closed += (_, _) => todoReminderTimer.Stop();
    }
}
