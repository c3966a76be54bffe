/*
 * Tests for two features. RenameChecks checks that a file-pane refresh held at its
 * folder-enumeration hook keeps the old list until it finishes, and that renaming onto a name
 * already in use leaves both files as they were. AiConversationRestoreTest checks that an AI
 * conversation is saved and later restored. Each step runs through WithUi, which opens a new
 * MainWindow and a new AppServices on the same profile and HttpClient. CreateWorkbookAsync must
 * run first: it sets outputPath and makes the single HTTP call that RestoreAndClearAsync and
 * ClearedConversationStaysClearedAsync later check against.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;
using Microsoft.Win32;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    private sealed partial class RenameChecks
    {
        internal async Task PendingRefreshKeepsEntriesAsync()
        {
            var snapshot=pane.Entries.ToArray();
            // Both sources run their continuations asynchronously. Without this, TrySetResult
            // could run the hook's or the test's continuation inline on the calling thread.
            var entered=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var release=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The hook blocks only on enumeration of root. It signals `entered`, then waits for
            // `release`. The token lets the navigation's own cancellation end the wait.
            w.BeforeFolderEnumerationForTests=async(path,token)=>
            {
                if(path.Equals(root,StringComparison.OrdinalIgnoreCase))
                {
                    entered.TrySetResult(true);
                    await release.Task.WaitAsync(token);
                }
            };
            Task? refresh=null;
            try
            {
                refresh=w.NavigateAsync(root,pane);
                // WaitAsync throws TimeoutException if enumeration does not reach the hook within
                // 3 seconds, so the test cannot hang.
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(3));
                // While enumeration is held, the refresh must still be running and the pane must
                // hold exactly the snapshot entries.
                Assert(!refresh.IsCompleted&&pane.Entries.Count==snapshot.Length&&snapshot.All(pane.Entries.Contains),
                    "대기 중 기존 목록을 비우거나 중간 배치로 바꾸지 않음");
                AssertRenameDisplay(blurRenamed,Path.GetFileName(blurRenamed));
                // The selection changes mid-refresh, so after release the final list replacement
                // must keep the renamed entry displayed correctly.
                pane.Select(renamed,true);
                release.TrySetResult(true);
                await refresh;
                AssertRenameDisplay(renamed,Path.GetFileName(renamed));
                // Paths are compared case-insensitively. Any path that appears twice means old and
                // new names both survived the swap.
                Assert(pane.Entries.Select(entry=>entry.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()==pane.Entries.Count,
                    "최종 교체 후 이전·새 파일명의 중복 항목 없음");
            }
            finally
            {
                // Releases again in case an assertion threw before release. TrySetResult is a
                // no-op if the task is already set. Clearing the hook and awaiting the refresh
                // keeps it from leaking into later tests.
                release.TrySetResult(true);
                w.BeforeFolderEnumerationForTests=null;
                if(refresh!=null)await refresh;
            }
        }

        internal async Task ConflictingRenameKeepsBothFilesAsync()
        {
            // BeginRenameAsync returns the editor already holding the occupied file's name.
            // Pressing Enter commits that conflicting name.
            PressEditorKey(await BeginRenameAsync(blurRenamed,Path.GetFileName(occupied)),Key.Enter);
            await pane.WhenRenameSettled;
            await Settle();
            // The IOException may be recorded on either the window or the pane, so either one
            // passes.
            Assert(w.LastError is IOException||pane.LastRenameError is IOException,"충돌 오류 안내");
            Assert(File.ReadAllText(occupied)=="충돌 대상 원본 보존"&&File.Exists(blurRenamed),
                "두 파일을 덮어쓰거나 임의 이름으로 바꾸지 않음");
            AssertRenameDisplay(blurRenamed,Path.GetFileName(blurRenamed));
            // Waits 1.7 seconds, then checks that the failed rename has not put the pane back into
            // editing or a delayed rename.
            await Task.Delay(1700);
            Assert(!pane.IsRenameEditing&&!pane.RenameDelayPending,"실패 이후 재진입 없음");
        }
    }

    private sealed class AiConversationRestoreTest
    {
        public string profile=null!;
        public HttpClient http=null!;
        public string folder=null!;
        public string? outputPath;
        public string scope=null!;
        public FolderWorkbookApiFixture httpFixture=null!;

        /// <summary>
        /// Each call builds its own AppServices, so stored data can only come back from the profile
        /// on disk. With `first`, it saves model settings and a credential before the window opens.
        /// The window is closed in finally, and the services are disposed after it.
        /// </summary>
        internal async Task WithUi(Func<MainWindow,AppServices,Task> inspect,bool first=false)
        {
            using var services=new AppServices(profile,http);
            if(first)
            {
                services.Settings.Model="fixture-model-connection-details";
                services.SaveSettings(services.Settings);
                services.Credentials.Save("sk-conversation-ui-fixture-only");
            }
            var window=new MainWindow(services,folder){Testing=true,ShowActivated=false};
            try
            {
                window.Show();
                await window.WhenReady;
                window.SetPreview(true);
                // Select the AI pane explicitly in this isolated test window.
                window.DocumentPreview.Tabs.SelectedIndex = 1;
                await Settle();
                // Every step starts from the fixture folder with nothing selected.
                Assert(window.ActivePane.Selected.Count == 0 && window.ActivePane.Location == folder,
                    "모의 자료 폴더를 선택 항목 없이 열었습니다.");
                await inspect(window,services);
            }
            finally{window.Close();}
        }

        internal async Task CreateWorkbookAsync(MainWindow window,AppServices services)
        {
            const string fullPrompt="현재 폴더 문서의 승인 절차를 검토하고 엑셀로 저장해 주세요.";
            var compactButton=ApiErrorButton(window,"AiCompactConnection");
            var accessibleName=AutomationProperties.GetName(compactButton);
            Assert(compactButton.IsEnabled&&Equals(compactButton.ToolTip,"AI 연결 설정 열기")&&
                accessibleName.StartsWith("OpenAI API · ",StringComparison.Ordinal)&&
                accessibleName.EndsWith(" · AI 연결 설정 열기",StringComparison.Ordinal)&&
                !ApiErrorTextShown(window,"INVALID_API_KEY"),
                "작업 화면에는 공급자와 상태만 담긴 연결 설정 바로가기가 표시됩니다.");
            // Single throws unless exactly one text box has this automation name.
            var request=ArchiveVisuals(window.DocumentPreview).OfType<TextBox>().Single(
                box=>AutomationProperties.GetName(box)=="AI 요청 입력");
            request.Text=fullPrompt;
            var send=ArchiveVisuals(window.DocumentPreview).OfType<Button>().Single(
                button=>AutomationProperties.GetName(button)=="보내기");
            // Raises ButtonBase.ClickEvent directly on the button instead of simulating mouse
            // input.
            send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await WaitForAiUiAsync(()=>ApiErrorButton(window,"OpenAiWorkbook")!=null,"엑셀 결과가 표시되지 않았습니다.");
            // The workbook link's tooltip carries the output path. If the tooltip is not a string,
            // `as` gives null and the File.Exists check fails.
            outputPath=ApiErrorButton(window,"OpenAiWorkbook")!.ToolTip as string;
            Assert(File.Exists(outputPath)&&services.Store.ReadAiConversation(scope,32).Count==1,
                "생성한 엑셀과 대화 한 건을 로컬에 저장했습니다.");
        }

        internal async Task RestoreAndClearAsync(MainWindow window,AppServices services)
        {
            var restoredLink=ApiErrorButton(window,"OpenAiWorkbook");
            var restored=ApiErrorTextShown(window,"")&&ApiErrorTextShown(window,"")&&
                Equals(restoredLink?.ToolTip,outputPath)&&httpFixture.Calls==1;
            Assert(restored,"새 창과 새 저장소 인스턴스에서 요청, 응답과 엑셀 링크를 복원합니다.");
            var clearAction=ApiErrorButton(window,"AiClearConversation");
            Assert(clearAction.IsEnabled,"복원한 대화를 초기화할 수 있습니다.");
            // The first call cancels the confirmation (false), so both the screen and the stored
            // record must stay. The second call confirms (true).
            await ConfirmAiConversationClearAsync(window,clearAction,false);
            Assert(ApiErrorTextShown(window,"")&&services.Store.ReadAiConversation(scope,32).Count==1,
                "확인 창에서 취소하면 화면과 저장 기록이 유지됩니다.");
            await ConfirmAiConversationClearAsync(window,clearAction,true);
            // After clearing, the stored conversation count drops to 0, but the generated workbook
            // file stays on disk.
            Assert(!ApiErrorTextShown(window,"")&&ApiErrorButton(window,"OpenAiWorkbook")==null&&
                services.Store.ReadAiConversation(scope,32).Count==0&&File.Exists(outputPath),
                "초기화를 확인하면 현재 대화가 지워지고 생성한 엑셀 파일은 유지됩니다.");
        }

        /// <summary>
        /// Runs synchronously and returns a completed task so it fits WithUi's callback type.
        /// </summary>
        internal Task ClearedConversationStaysClearedAsync(MainWindow window,AppServices services)
        {
            Assert(!ApiErrorTextShown(window,"")&&!ApiErrorTextShown(window,"")&&ApiErrorButton(window,"OpenAiWorkbook")==null&&
                services.Store.ReadAiConversation(scope,32).Count==0&&httpFixture.Calls==1,
                "대화 초기화는 창을 다시 열어도 유지되며 외부 요청을 다시 보내지 않습니다.");
            return Task.CompletedTask;
        }
    }
}
