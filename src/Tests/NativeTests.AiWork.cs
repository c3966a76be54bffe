/*
 * Runs release UI checks on the explorer's main window. They cover the clipboard cut state, the
 * settings and to-do views, and the AI work panel that moves between a preview tab and a floating
 * window. They also cover AI search conversations and cancellation, the organization review and
 * in-place renaming. ReleaseSelectionChecks works through the shared releaseContext window and the
 * folder field, and creates its own fixture files there. RenameChecks reads its window, pane and
 * paths from public fields the caller fills first. Controls are driven by raised click events or
 * key presses, waits use Settle or dispatcher yields, and results go through Assert with
 * diagnostic text.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    private sealed partial class ReleaseSelectionChecks
    {
        /// <summary>
        /// Writes two fixture files to the clipboard with the second argument true. It then expects
        /// the pane to mark the first entry as cut and the status text to carry a count of two. The
        /// failure message gathers the shared state and a fresh Read so a mismatch can be traced.
        /// </summary>
        internal async Task VerifyClipboardCutAsync()
        {
            var first = Path.Combine(folder, "a.txt");
            var second = Path.Combine(folder, "b.md");
            await FileClipboard.WriteAsync(new[] { first, second }, true, null);
            ClipboardState.Refresh();
            releaseContext.w.PrimaryPane.RefreshClipboard();
            var dimmed = releaseContext.w.PrimaryPane.Entries.Single(e => e.Path == first).IsCut211 && ClipboardState.Status.Contains("2개");
            Assert(dimmed, "이동 대기·흐림: dim=" + releaseContext.w.PrimaryPane.Entries.Single(e => e.Path == first).IsCut211 +
                "; stateCut=" + ClipboardState.Cut +
                "; statePaths=" + ClipboardState.Paths.Count +
                "; readCut=" + FileClipboard.Read().Item2 +
                "; readPaths=" + FileClipboard.Read().Item1.Length +
                "; aMatch=" + ClipboardState.Paths.Contains(first) +
                "; status=" + ClipboardState.Status);

            // Captures the ticket of this cut so the completion below is tied to it. Only the
            // first file is moved on disk, so completion should leave just the second path
            // pending.
            var ticket = ClipboardState.Ticket;
            File.Move(first, Path.Combine(releaseContext.root, "moved-a.txt"));
            await ClipboardState.CompleteMoveAsync(new[] { first, second }, ticket);
            Assert(ClipboardState.Cut && ClipboardState.Paths.Count == 1 && ClipboardState.Paths[0] == second,
                "남은 파일만 이동 대기: " + ClipboardState.CompletionTrace + "; cut=" + ClipboardState.Cut + "; count=" + ClipboardState.Paths.Count + "; match=" + ClipboardState.Paths.Contains(second));

            // A new write with the flag false replaces the clipboard. A completion is then tried
            // with the stale ticket from the earlier cut, and the assert expects the newer ticket
            // and the non-cut state to survive it.
            await FileClipboard.WriteAsync(new[] { second }, false, null);
            var replacement = ClipboardState.Ticket;
            await ClipboardState.CompleteMoveAsync(new[] { second }, ticket);
            Assert(ClipboardState.Ticket == replacement && !FileClipboard.Read().Item2, "새 클립보드 보호");

            // Plain text placed on the clipboard must clear the pending paths once Refresh runs.
            Clipboard.SetText("fixture211");
            ClipboardState.Refresh();
            Assert(ClipboardState.Paths.Count == 0, "텍스트 복사로 대기 해제");
        }

        /// <summary>
        /// Builds the settings window and the API setup dialog, and checks static path validation
        /// and browser command parsing. It then shows settings to screenshot and scroll, checks
        /// toolbar button order, and opens the to-do view in the primary pane.
        /// </summary>
        internal async Task VerifySettingsAndTodoAsync()
        {
            var settings = new SettingsWindow(releaseContext.w, releaseContext.s);
            var settingsShortcutChoice = new ApiSetupDialog(releaseContext.w, releaseContext.s);
            Assert(settingsShortcutChoice.ModelChoice is not null && settings.BrowserChoice.Items.Count == 3, "AI 연결 설정의 모델·브라우저 선택");
            settingsShortcutChoice.Close();
            var invalidPathRejected = false;
            // A relative path must throw ArgumentException. Any other exception type is not caught
            // here and escapes the check.
            try { SettingsWindow.ValidatePaths(@"relative\path"); }
            catch (ArgumentException) { invalidPathRejected = true; }
            Assert(invalidPathRejected, "상대 제외 경로 거부");
            // The same folder given twice on separate lines must collapse to one entry.
            Assert(SettingsWindow.ValidatePaths(folder + "\n" + folder).Count == 1, "제외 폴더 중복 제거");
            // A quoted executable path containing spaces, followed by arguments and a %1
            // placeholder. Only the unquoted path inside the quotes should come back.
            var nestedBrowserCommand = "\"C:\\Program Files\\Browser\\browser.exe\" --single-argument %1";
            Assert(BrowserHwp.CommandExecutable(nestedBrowserCommand) == @"C:\Program Files\Browser\browser.exe", "HTTPS 기본 브라우저 실행 경로 해석");
            settings.Show();
            await Settle();
            await Settle();
            releaseContext.SaveShot(settings, "release211-settings");
            settings.Scroller.ScrollToEnd();
            await Settle();
            // A ScrollableHeight above zero shows the settings content is taller than the
            // scroller's viewport.
            Assert(settings.Scroller.ScrollableHeight > 0, "작은 화면에서 설정 스크롤");
            settings.Close();
            var moreButton = (Button)releaseContext.w.FindName("MoreButton");
            var propertiesButton = (Button)releaseContext.w.FindName("PropertiesButton");
            // Both buttons must share one panel parent, with MoreButton placed after
            // PropertiesButton among that panel's children.
            Assert(ReferenceEquals(moreButton.Parent, propertiesButton.Parent) && ((Panel)moreButton.Parent).Children.IndexOf(moreButton) > ((Panel)propertiesButton.Parent).Children.IndexOf(propertiesButton), "파일 작업 그룹 마지막에 추가 작업");

            new TodoService(releaseContext.s.Store).Save(new TodoItem { Title = "문서 검토 및 일정 확인", Due = DateTime.Today, Priority = 2 });
            await releaseContext.w.NavigateAsync("todo", releaseContext.w.PrimaryPane, true, true);
            await Settle();
            releaseContext.SaveShot(releaseContext.w, "release211-todo");
            Assert(releaseContext.w.PrimaryPane.Mode == "todo" && releaseContext.w.PrimaryPane.TodoView?.IsVisible == true, "탐색기 내 할 일 화면");
        }

        /// <summary>
        /// Checks the AI work panel's placement. With nothing selected it must open in a floating
        /// window, and it must return to the preview tab when that window closes. Typed text must
        /// survive reopening because the same element is moved, not rebuilt. With a file selected
        /// it must stay in the tab.
        /// </summary>
        internal async Task VerifyAiWorkEntryAsync()
        {
            var aiTarget = Path.Combine(folder, "ai-work-local-search-proof.txt");
            File.WriteAllText(aiTarget, "AI 작업 로컬 검색 검증");
            await releaseContext.w.NavigateAsync(folder, releaseContext.w.PrimaryPane, true, true);
            releaseContext.w.PrimaryPane.ClearSelection211();

            var aiGroup = (FrameworkElement)releaseContext.w.FindName("ToolsCommandsGroup");
            var aiEntry = (Button)releaseContext.w.FindName("AiToolsButton");
            Assert(aiEntry.IsVisible && aiGroup.IsAncestorOf(aiEntry), "AI 작업은 상단 도구 그룹에서 열기");

            // The AI work content is taken from the second preview tab. All later checks compare
            // against this exact element by reference.
            var aiTab = (TabItem)releaseContext.w.DocumentPreview.Tabs.Items[1];
            var aiWork = aiTab.Content as FrameworkElement ?? throw new InvalidOperationException("미리보기 AI 작업 내용이 없습니다.");
            Window? directFloating = null;
            try
            {
                aiEntry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Settle();
                directFloating = releaseContext.AiWorkWindow();
                // The reference checks confirm the element moved: it is now the window's content
                // and no longer the tab's.
                Assert(directFloating.IsVisible && ReferenceEquals(directFloating.Content, aiWork) && !ReferenceEquals(aiTab.Content, aiWork), "선택이 없을 때만 동일 작업 화면을 별도 창에 넣기");

                // The request box is found by its automation name. Single fails if no box or more
                // than one box matches.
                var sharedText = System.Linq.Enumerable.OfType<TextBox>(ArchiveVisuals(aiWork)).Single(box => AutomationProperties.GetName(box) == "AI 요청 입력");
                sharedText.Text = "같은 작업 대상의 요청 초안";

                releaseContext.SaveShot(directFloating, "release211-ai-floating");
                directFloating.Close();
                // Clearing directFloating after Close keeps the finally block from closing the
                // window a second time.
                directFloating = null;
                Assert(ReferenceEquals(aiTab.Content, aiWork), "별도 창 닫기 후 미리보기 탭에 같은 화면 복원");

                aiEntry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Settle();
                directFloating = releaseContext.AiWorkWindow();
                Assert(ReferenceEquals(directFloating.Content, aiWork) &&
                       System.Linq.Enumerable.OfType<TextBox>(ArchiveVisuals(aiWork)).Single(box => AutomationProperties.GetName(box) == "AI 요청 입력").Text == "같은 작업 대상의 요청 초안",
                    "같은 작업 대상으로 다시 열었을 때 입력 유지");

                // After a file is selected, the same click is expected to select the AI tab
                // instead of showing a window. directFloating still holds the earlier window so
                // its visibility can be checked.
                await releaseContext.w.SelectPathAsync(aiTarget, releaseContext.w.PrimaryPane);
                aiEntry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Settle();
                await Settle();
                Assert(!directFloating.IsVisible && ReferenceEquals(aiTab.Content, aiWork) && ReferenceEquals(releaseContext.w.DocumentPreview.Tabs.SelectedItem, aiTab),
                    "파일을 선택하면 별도 창 없이 기존 AI 작업 탭 열기");
                directFloating = null;
            }
            finally
            {
                // Closes a floating window left open by a failed assert. Otherwise the
                // owner-and-title lookup in the next check would find more than one window.
                if (directFloating?.IsVisible == true) directFloating.Close();
            }
        }

        /// <summary>
        /// Sends two search requests through the floating AI work window. Each term's result must
        /// appear in the conversation and its file must be listed in the primary pane. The first
        /// answer must still be shown after the second request.
        /// </summary>
        internal async Task VerifyAiConversationAsync()
        {
            const string firstSearchResult = "ai-work-local-search-proof";
            const string secondSearchResult = "ai-work-next-search-proof";
            File.WriteAllText(Path.Combine(folder, firstSearchResult + ".txt"), "첫 번째 로컬 검색 응답");
            File.WriteAllText(Path.Combine(folder, secondSearchResult + ".txt"), "두 번째 로컬 검색 응답");
            await releaseContext.w.NavigateAsync(folder, releaseContext.w.PrimaryPane, true, true);
            releaseContext.w.PrimaryPane.ClearSelection211();
            ((Button)releaseContext.w.FindName("AiToolsButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Settle();
            // Finds the window by owner and title. Single throws if none is open or an earlier
            // window was left behind.
            var floating = Application.Current.Windows.OfType<Window>().Single(item => ReferenceEquals(item.Owner, releaseContext.w) && item.Title == "AI 작업");
            try
            {
                var visibleWork = (FrameworkElement)floating.Content;
                // A result counts as visible when some TextBlock in the window's visual tree
                // contains both the search-result label and the term.
                bool hasVisibleResult(string term) => System.Linq.Enumerable.OfType<TextBlock>(ArchiveVisuals(visibleWork)).Any(block => block.Text.Contains("검색 결과") && block.Text.Contains(term));
                async Task RequestSearchAsync(string term)
                {
                    var input = System.Linq.Enumerable.OfType<TextBox>(ArchiveVisuals(visibleWork)).Single(box => AutomationProperties.GetName(box) == "AI 요청 입력");
                    input.Text = "검색: " + term;
                    var send = System.Linq.Enumerable.OfType<Button>(ArchiveVisuals(visibleWork)).Single(button => AutomationProperties.GetName(button) == "보내기");
                    // The send button must be enabled even though this check sets up no AI
                    // connection.
                    Assert(send.IsEnabled, "AI 연결 없이 검색 요청 전송");
                    send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    // Polls up to 50 times at 100 ms, giving each request about five seconds. If
                    // the result never appears, the assert after the loop fails.
                    for (var attempt = 0; attempt < 50 && !hasVisibleResult(term); attempt++) await Task.Delay(100);
                    Assert(hasVisibleResult(term) && System.Linq.Enumerable.Any(releaseContext.w.PrimaryPane.Entries, item => item.Path == Path.Combine(folder, term + ".txt")),
                        "실제 파일 검색 결과와 대화 답변 표시");
                }

                await RequestSearchAsync(firstSearchResult);
                await RequestSearchAsync(secondSearchResult);
                Assert(hasVisibleResult(firstSearchResult) && hasVisibleResult(secondSearchResult), "두 번째 요청 후에도 이전 답변 유지");
                releaseContext.SaveShot(floating, "release211-ai-conversation");
            }
            finally
            {
                if (floating.IsVisible) floating.Close();
            }
        }

        /// <summary>
        /// Checks that pressing CancelJobButton makes RunAiWorkAsync end with
        /// OperationCanceledException rather than completing with an answer.
        /// </summary>
        internal async Task VerifySearchCancellationAsync()
        {
            await releaseContext.w.NavigateAsync(folder, releaseContext.w.PrimaryPane, true, true);
            // RunContinuationsAsynchronously keeps the awaiting test code from resuming inline
            // inside the hook's TrySetResult call.
            var cancellationFinished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var previousSideEffectMode = releaseContext.w.Testing;
            releaseContext.w.Testing = true;
            // The hook signals that the scan has started, then waits indefinitely on its token.
            // The search can therefore only end through cancellation.
            releaseContext.w.BeforeSearchScan = async cancellationToken =>
            {
                cancellationFinished.TrySetResult(true);
                await Task.Delay(Timeout.Infinite, cancellationToken);
            };
            try
            {
                var search = releaseContext.w.RunAiWorkAsync("search", new AiOptions { Prompt = "대화 검색 중지 검증" }, CancellationToken.None, null);
                // Waits up to five seconds for the hook to signal. WaitAsync throws
                // TimeoutException if the scan never starts.
                await cancellationFinished.Task.WaitAsync(TimeSpan.FromSeconds(5));
                ((Button)releaseContext.w.FindName("CancelJobButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                var canceled = false;
                // Normal completion, or any other exception type, leaves canceled false.
                try { await search; }
                catch (OperationCanceledException) { canceled = true; }
                Assert(canceled, "별도의 검색 중지에서 완료 답변 대신 취소를 표시");
            }
            finally
            {
                // Removes the hook and restores Testing so later checks run searches without the
                // blocking delay.
                releaseContext.w.BeforeSearchScan = null;
                releaseContext.w.Testing = previousSideEffectMode;
            }
        }

        /// <summary>
        /// Selects a subfolder and checks that the organization scope comes from that selection
        /// rather than from the listed folder. It then runs "organize" while a timer closes the
        /// review window once it appears. Finally it confirms the nested file was not moved.
        /// </summary>
        internal async Task VerifyOrganizationReviewAsync()
        {
            var organizeFolder = Path.Combine(folder, "선택한 정리 범위");
            Directory.CreateDirectory(organizeFolder);
            var nestedOrganizeFile = Path.Combine(organizeFolder, "대상.txt");
            File.WriteAllText(nestedOrganizeFile, "폴더 정리 기본 범위");
            await releaseContext.w.NavigateAsync(folder, releaseContext.w.PrimaryPane, true, true);
            await releaseContext.w.SelectPathAsync(organizeFolder, releaseContext.w.PrimaryPane);
            var organizeScopes = AiOrganizationScope.FromSelection(releaseContext.w.PrimaryPane.Selected);
            Assert(organizeScopes.Count == 1 && organizeScopes[0].Folder == organizeFolder, "현재 목록의 부모 폴더 대신 선택한 하위 폴더를 사용");
            var organizeOpened = false;
            // Polls every 80 ms for a visible review window owned by the main window. When one
            // appears it records that it opened and closes it, so the check does not stay on an
            // open review.
            var organizeCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            organizeCloseTimer.Tick += (_, _) =>
            {
                var review = Application.Current.Windows.OfType<AiOrganizationWindow>().SingleOrDefault(item => ReferenceEquals(item.Owner, releaseContext.w) && item.IsVisible);
                if (review is null) return;
                organizeOpened = true;
                review.Close();
            };
            organizeCloseTimer.Start();
            try
            {
                var organized = await releaseContext.w.RunAiWorkAsync("organize", new AiOptions(), CancellationToken.None, null);
                Assert(organizeOpened && organized.Text.Contains("AI 자동 정리"), "API 연결이나 실제 파일 변경 없이 정리 범위 검토 창 열기");
            }
            finally { organizeCloseTimer.Stop(); }
            Assert(File.Exists(nestedOrganizeFile), "검토만으로 파일은 이동하지 않음");
        }
    }

    private sealed partial class RenameChecks
    {
        /// <summary>
        /// These fields are filled by the caller before any check runs. The Enter and Escape checks
        /// share original and renamed; the blur check uses its own pair.
        /// </summary>
        public MainWindow w;
        public FilePane pane;
        public string original;
        public string renamed;
        public AppServices s;
        public string root;
        public string blurOriginal;
        public string blurRenamed;
        public string occupied;

        /// <summary>
        /// Selects the path, starts a rename and yields at ContextIdle so the editor exists before
        /// it is read. The text is replaced but not committed; the caller then confirms, cancels or
        /// moves focus.
        /// </summary>
        internal async Task<TextBox> BeginRenameAsync(string path, string value)
        {
            await w.SelectPathAsync(path, pane);
            pane.BeginRename();
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            var editableTextBox = pane.RenameEditor;
            Assert(editableTextBox is not null && pane.IsRenameEditing, "이름 바꾸기 편집기 진입");
            editableTextBox!.Text = value;
            return editableTextBox;
        }

        internal void AssertRenameDisplay(string expectedPath, string expectedName)
        {
            Assert(!pane.IsRenameEditing && pane.RenameEditor is null, "편집 모드 종료");
            // Paths are compared ignoring case, as on the Windows file system.
            var entry = pane.Entries.FirstOrDefault(e => e.Path.Equals(expectedPath, StringComparison.OrdinalIgnoreCase));
            Assert(entry is not null && entry.Name == expectedName && entry.DisplayName == expectedName, "모델에 실제 파일명 표시 · 위치=" + pane.Location + " · nav=" + pane.NavigationId + " · 항목=" + string.Join(", ", pane.Entries.Select(item => Path.GetFileName(item.Path) + ":" + item.Name)));

            // Scrolling the entry into view and forcing layout lets the DataGrid generate a row.
            // Without this, ContainerFromItem can return null for a virtualized row.
            pane.GridView.ScrollIntoView(entry);
            pane.GridView.UpdateLayout();
            var row = pane.GridView.ItemContainerGenerator.ContainerFromItem(entry) as DataGridRow;
            Assert(row is not null && !row.IsEditing && RenameTexts(row).Contains(expectedName), "이름 셀이 읽기 화면으로 즉시 복귀");

            // Exactly one entry must remain selected, and it must be at the new path.
            Assert(pane.Selected.Count == 1 && pane.Selected[0].Path.Equals(expectedPath, StringComparison.OrdinalIgnoreCase), "이름 변경 후 선택 보존");
            Assert(!pane.RenameDelayPending, "지연 이름 변경 상태 해제");
        }

        internal async Task VerifyEnterRenameAsync()
        {
            var editableTextBox = await BeginRenameAsync(original, Path.GetFileName(renamed));
            // Before Enter, the selected model still carries the old name, so typing alone does
            // not rename.
            Assert(pane.Selected[0].Name == Path.GetFileName(original), "확정 전 모델 이름 변경 금지");
            PressEditorKey(editableTextBox, Key.Enter);
            // Waits for the rename to settle before checking the disk and the display.
            await pane.WhenRenameSettled;
            await Settle();
            Assert(!File.Exists(original) && File.ReadAllText(renamed) == "Enter로 확정할 테스트 문서", "실제 파일 이름 변경과 내용 유지");
            AssertRenameDisplay(renamed, Path.GetFileName(renamed));
        }

        internal async Task VerifyEscapeRenameAsync()
        {
            var cancelEditor = await BeginRenameAsync(renamed, "취소됨.txt");
            // Reloads the root listing and reapplies the view while the editor is open. The same
            // editor instance must survive, still holding the typed text.
            pane.SetEntries(s.Files.List(root).Items, true);
            pane.ApplyView();
            Assert(ReferenceEquals(cancelEditor, pane.RenameEditor) && cancelEditor.Text == "취소됨.txt", "갱신 요청이 편집 중 입력을 덮어쓰지 않음");
            PressEditorKey(cancelEditor, Key.Escape);
            await pane.WhenRenameSettled;
            await Settle();
            Assert(File.Exists(renamed) && !File.Exists(Path.Combine(root, "취소됨.txt")), "취소 시 원본 보존");
            AssertRenameDisplay(renamed, Path.GetFileName(renamed));
            // Waits 1.7 seconds, then checks that neither editing nor a delayed rename has started
            // again after the cancel.
            await Task.Delay(1700);
            Assert(!pane.IsRenameEditing && !pane.RenameDelayPending, "취소 이후 지연 재진입 없음");
        }

        /// <summary>
        /// Commits the rename by moving keyboard focus to the search box instead of pressing a key.
        /// The Background yield lets the focus change be processed before waiting on the rename.
        /// </summary>
        internal async Task VerifyBlurRenameAsync()
        {
            await BeginRenameAsync(blurOriginal, Path.GetFileName(blurRenamed));
            var searchBox = (TextBox)w.FindName("SearchBox");
            searchBox.Focus();
            await Dispatcher.Yield(DispatcherPriority.Background);
            await pane.WhenRenameSettled;
            await Settle();
            Assert(!File.Exists(blurOriginal) && File.ReadAllText(blurRenamed) == "포커스를 옮겨 확정할 문서", "포커스 종료로 실제 파일명 확정");
            AssertRenameDisplay(blurRenamed, Path.GetFileName(blurRenamed));
            // Focus must still be within the search box after the rename completes.
            Assert(searchBox.IsKeyboardFocusWithin, "완료 시 입력 포커스를 강제로 되돌리지 않음");
        }
    }
}
