/*
 * Folder-rename scenarios that share one root folder, pane, window and service set, held in the
 * fields of FolderRenameTestDependencies. MakeFolder, BeginWithNameAsync and RenameToAsync drive a
 * rename through the pane's editor. Some scenarios instead call FileService.ExecuteAsync,
 * UndoAsync or MainWindow.RenameAsync directly. Progress and MetadataChanged handlers are attached
 * for a single operation to count copy/verify work, cancel, or inject a failure. Most scenarios
 * end with AssertListed and AssertSafeWorkspace, which check that disk, UI model, selection and
 * editor state agree and that no ".aiexplorer-*" temporary entries remain.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    #region 029 desktop native tests
    private sealed class FolderRenameTestDependencies
    {
        public string root=null!;
        public FilePane pane=null!;
        public MainWindow w=null!;
        public AppServices s=null!;

        internal string MakeFolder(string name)
        {
            var path=Path.Combine(root,name);
            Directory.CreateDirectory(path);return path;
        }

        internal void AssertSafeWorkspace()=>
            Assert(!Directory.GetFileSystemEntries(root,".aiexplorer-*").Any(),
                "실패·취소 후 임시 결과가 남지 않음");

        /// <summary>
        /// Single throws unless exactly one root entry matches case-insensitively. The pane entry's
        /// Name must equal that on-disk name exactly, so a case-only mismatch fails. The folder
        /// must be the only selection, and rename editing, the editor and any delayed re-entry must
        /// all be cleared.
        /// </summary>
        internal void AssertListed(string path)
        {
                var physicalName=Path.GetFileName(
                    Directory.GetFileSystemEntries(root).Single(p=>p.Equals(path,StringComparison.OrdinalIgnoreCase)));
                var entry=pane.Entries.SingleOrDefault(e=>e.Path.Equals(path,StringComparison.OrdinalIgnoreCase));
                Assert(entry!=null&&entry.Name==physicalName&&entry.IsDirectory,
                    "실제 폴더 이름과 UI 모델 일치: "+physicalName);
                Assert(pane.Selected.Count==1&&pane.Selected[0].Path.Equals(path,StringComparison.OrdinalIgnoreCase),
                    "현재 실제 폴더 선택 유지");
                Assert(!pane.IsRenameEditing&&pane.RenameEditor is null&&!pane.RenameDelayPending,
                    "편집 종료·지연 재진입 해제");
        }

        /// <summary>
        /// Navigates and selects first because BeginRename acts on the current selection. Yielding
        /// at ContextIdle lets the editor appear before RenameEditor is read. The name is typed but
        /// not committed.
        /// </summary>
        internal async Task<TextBox> BeginWithNameAsync(string path,string name)
        {
                await w.NavigateAsync(root,pane);
                await w.SelectPathAsync(path,pane);
                pane.BeginRename();await Dispatcher.Yield(DispatcherPriority.ContextIdle);
                var box=pane.RenameEditor;
                Assert(box!=null&&pane.IsRenameEditing,"폴더 이름 변경 편집 진입");
                box.Text=name;return box;
        }

        internal async Task RenameToAsync(string path,string name)
        {
            await BeginWithNameAsync(path,name);
            // FinishRename(true) commits the typed name. Waiting for WhenRenameSettled and then
            // Settle lets the pane finish refreshing before any assertion runs.
            pane.FinishRename(true);await pane.WhenRenameSettled;await Settle();
        }

        internal async Task ExclusiveFolderRenameReplacesPanesAtomicallyAsync()
        {
            var original=MakeFolder("잠긴원본");
            var target=Path.Combine(root,"잠긴변경후");
            var content=Path.Combine(original,"fixture.txt");
            File.WriteAllText(content,"합성 폴더 이름 변경 원본");
            int copied=0,verified=0,tampered=0;
            // Counts copy and verify progress. On the first verify only (Exchange returns 0 once),
            // it overwrites a file that must lie inside root under a ".aiexplorer-move-" folder. A
            // copy-based fallback would then hit a corrupted temporary result.
            Action<JobProgress> observe=progress=>
            {
                if(progress.Type=="copy")Interlocked.Increment(ref copied);
                if(progress.Type!="verify")return;
                Interlocked.Increment(ref verified);
                if(Interlocked.Exchange(ref tampered,1)!=0)return;
                var relative=Path.GetRelativePath(root,progress.Current);
                Assert(FileService.Inside(root,progress.Current)&&
                    relative.Split(Path.DirectorySeparatorChar).Any(
                        name=>name.StartsWith(".aiexplorer-move-",StringComparison.Ordinal)),
                    "합성 임시 결과 이외 파일 변조 금지");
                File.WriteAllText(progress.Current,"합성 동기화 충돌로 바뀐 임시 결과");
            };
            // The folder is held through HoldRenameDirectory for the whole rename, so the native
            // rename is expected to fail.
            using(HoldRenameDirectory(original))
            {
                s.Files.Progress+=observe;
                try{await RenameToAsync(original,Path.GetFileName(target));}
                finally{s.Files.Progress-=observe;}
                Assert(pane.LastRenameError is IOException,
                    "native 이름 변경 오류를 명확히 반환");
                // Zero copy and verify events shows that the failure did not fall back to copying.
                // The message includes the error text to help diagnosis.
                Assert(copied==0&&verified==0,
                    "이름 변경 실패에 복사 대체 경로가 없음 · 이전 동작 오류="+pane.LastRenameError?.Message);
                // Runs only after the IOException check above has passed, so LastRenameError is
                // non-null here.
                Assert(!pane.LastRenameError.Message.Contains("복사 무결성",StringComparison.Ordinal),
                    "이름 변경 오류를 복사 무결성 위반으로 잘못 안내하지 않음");
                Assert(Directory.Exists(original)&&!Directory.Exists(target)&&File.ReadAllText(content)==
                    "합성 폴더 이름 변경 원본","원본 하나만 유지·내용 보존");
                AssertListed(original);AssertSafeWorkspace();
            }
        }

        internal async Task EmptyFolderRenameMovesExactlyOnceAndPreservesMetadataAsync()
        {
            var original=MakeFolder("빈폴더전");
            var target=Path.Combine(root,"빈폴더후");
            // Tags, note, favorite flag and favorite group are saved on the folder's own path, so
            // the rename must carry its metadata over to the new path.
            var meta=s.Files.Entry(original).Meta;
            meta.Tags.Add("검증/이름");meta.Note="빈 폴더 메모";meta.Favorite=true;
            meta.FavoriteGroup="합성 즐겨찾기";s.Store.SaveMeta(meta);
            await RenameToAsync(original,Path.GetFileName(target));
            Assert(!Directory.Exists(original)&&Directory.Exists(target)&&!Directory.GetFileSystemEntries(target).Any(),
                "빈 폴더를 복사하지 않고 이름 변경");
            var moved=s.Files.Entry(target).Meta;
            Assert(moved.Tags.Contains("검증/이름")&&moved.Note=="빈 폴더 메모"&&moved.Favorite&&
                moved.FavoriteGroup=="합성 즐겨찾기","폴더 분류와 명시 즐겨찾기 유지");
            // The favorites list must point at the new path, and no metadata record may remain at
            // the old one.
            Assert(s.Files.SavedEntries("favorites").Any(e=>e.Path.Equals(target,StringComparison.OrdinalIgnoreCase))&&
                !s.Store.AllMeta().Any(m=>m.Path.Equals(original,StringComparison.OrdinalIgnoreCase)),
                "즐겨찾기는 새 경로에 연결·이전 경로 제거");
            AssertListed(target);AssertSafeWorkspace();
        }

        internal async Task RepresentativeFolderRenamePreservesContentAndClassificationAsync()
        {
            var original=MakeFolder("자료.v1");var target=Path.Combine(root,"이름변경 자료.v2");
            Directory.CreateDirectory(Path.Combine(original,"빈 하위폴더"));
            var leaf=Path.Combine(original,"하위");Directory.CreateDirectory(leaf);
            var content=Path.Combine(leaf,"문서.txt");File.WriteAllText(content,"문서 내용 유지");
            // A 64 KiB file of bytes i%251, for example index 251 → 0 and index 300 → 49, adds
            // binary content to the signature.
            File.WriteAllBytes(Path.Combine(original,"binary.dat"),
                Enumerable.Range(0,64*1024).Select(i=>(byte)(i%251)).ToArray());
            var meta=s.Files.Entry(content).Meta;
            meta.Tags.Add("하위/검증");meta.Note="하위 메모";meta.Favorite=true;
            meta.FavoriteGroup="하위 즐겨찾기";s.Store.SaveMeta(meta);
            // The content signature and shell identity are captured before the rename. Matching
            // afterwards, with zero copy/verify events, shows an in-place rename instead of a
            // copy.
            var signature=FileService.Signature(original);var identity=ShellInterop.Identity(original);
            int copies=0;Action<JobProgress> observe=p=>
            {
                if(p.Type is "copy" or "verify")Interlocked.Increment(ref copies);
            };
            s.Files.Progress+=observe;
            try{await RenameToAsync(original,Path.GetFileName(target));}
            finally{s.Files.Progress-=observe;}
            Assert(!Directory.Exists(original)&&FileService.Signature(target)==signature&&
                ShellInterop.Identity(target)==identity&&copies==0,
                "파일 내용·폴더 identity 유지·불필요한 읽기/복사 없음");
            var movedLeaf=Path.Combine(target,"하위","문서.txt");
            var movedMeta=s.Files.Entry(movedLeaf).Meta;
            Assert(movedMeta.Tags.Contains("하위/검증")&&movedMeta.Note=="하위 메모"&&movedMeta.Favorite&&
                movedMeta.FavoriteGroup=="하위 즐겨찾기","하위 파일 분류와 즐겨찾기 연결 유지");
            // No metadata path may remain under the old folder, including the nested file's
            // record.
            Assert(!s.Store.AllMeta().Any(m=>FileService.Inside(original,m.Path)),"이전 폴더 아래 분류 경로가 남지 않음");
            AssertListed(target);AssertSafeWorkspace();
        }

        internal async Task FinishEscapeRenameDoesNotReenterOrCreateFolderAsync()
        {
            var original=MakeFolder("편집취소전");var target=Path.Combine(root,"편집취소후");
            await BeginWithNameAsync(original,Path.GetFileName(target));
            // FinishRename(false) discards the typed name, so neither folder creation nor a rename
            // may happen.
            pane.FinishRename(false);await pane.WhenRenameSettled;await Settle();
            Assert(Directory.Exists(original)&&!Directory.Exists(target),
                "취소한 이름으로 실제 폴더를 만들지 않음");
            AssertListed(original);AssertSafeWorkspace();
        }

        internal async Task CancelledFolderRenamePreservesOriginalAsync()
        {
            var original=MakeFolder("작업취소전");var target=Path.Combine(root,"작업취소후");
            using var cancel=new CancellationTokenSource();bool stopped=false;
            // Cancels on the first rename progress report (Done==0), so ExecuteAsync is expected
            // to throw OperationCanceledException before anything moves.
            Action<JobProgress> stop=p=>
            {
                if(p.Type=="rename"&&p.Done==0)cancel.Cancel();
            };
            s.Files.Progress+=stop;
            try{await s.Files.ExecuteAsync("rename",new[]{original},
                Path.GetFileName(target),"keep",cancel.Token);}
            catch(OperationCanceledException){stopped=true;}
            finally{s.Files.Progress-=stop;}
            Assert(stopped&&Directory.Exists(original)&&!Directory.Exists(target),
                "실제 이름 변경 전에 취소됨");
            // This rename bypassed the UI, so the test navigates and selects the folder before
            // AssertListed checks the selection.
            await w.NavigateAsync(root,pane);await w.SelectPathAsync(original,pane);
            AssertListed(original);AssertSafeWorkspace();
        }

        internal async Task CaseOnlyFolderRenamePreservesMetadataAndRoundTripsAsync()
        {
            // The target differs only in letter case. The on-disk name is read back and compared
            // exactly.
            var original=MakeFolder("CaseFolder029");var target=Path.Combine(root,"casefolder029");
            File.WriteAllText(Path.Combine(original,"note.txt"),"대소문자 이름 변경");
            var meta=s.Files.Entry(original).Meta;
            meta.Tags.Add("케이스/검증");meta.Note="대소문자 메모";meta.Favorite=true;
            s.Store.SaveMeta(meta);
            await RenameToAsync(original,Path.GetFileName(target));
            Assert(Path.GetFileName(Directory.GetDirectories(root).Single(p=>p.Equals(target,
                StringComparison.OrdinalIgnoreCase)))==Path.GetFileName(target),
                "실제 디렉토리에 요청한 대소문자 적용");
            AssertListed(target);
            var moved=s.Files.Entry(target).Meta;
            Assert(moved.Tags.Contains("케이스/검증")&&moved.Note=="대소문자 메모"&&moved.Favorite,
                "대소문자 변경에도 분류 연결");
            // The operation is matched by an exact-case destination, so the original-case record
            // is not picked up. Undoing it must report a restore and bring back the original
            // casing, not be rejected as a collision with its own path.
            var operation=s.Store.Operations().Single(o=>o.Type=="rename"&&
                o.Items.Any(i=>i.To.Equals(target,StringComparison.Ordinal)));
            Assert((await s.Files.UndoAsync(operation)).Any(v=>v.StartsWith("복원:",StringComparison.Ordinal))&&
                Path.GetFileName(Directory.GetDirectories(root).Single(p=>p.Equals(original,
                StringComparison.OrdinalIgnoreCase)))==Path.GetFileName(original),
                "대소문자 되돌리기도 자기 경로 충돌로 거부하지 않음");
            await w.NavigateAsync(root,pane);await w.SelectPathAsync(original,pane);
            AssertListed(original);AssertSafeWorkspace();
        }

        internal async Task FailedFolderRenameUndoRetainsOriginalAndHistoryAsync()
        {
            var original=MakeFolder("되돌리기전");var target=Path.Combine(root,"되돌리기후");
            File.WriteAllText(Path.Combine(original,"문서.txt"),"복원 내용");
            // The rename runs directly through ExecuteAsync so the recorded operation can be
            // undone twice.
            var operation=await s.Files.ExecuteAsync("rename",new[]{original},
                Path.GetFileName(target),"keep");
            int copies=0;bool failed=false;
            Action<JobProgress> observe=p=>
            {
                if(p.Type is "copy" or "verify")Interlocked.Increment(ref copies);
            };
            using(HoldRenameDirectory(target))
            {
                s.Files.Progress+=observe;
                try{await s.Files.UndoAsync(operation);}
                catch(IOException){failed=true;}
                finally{s.Files.Progress-=observe;}
                // While the target is held, the undo must throw IOException without copying. The
                // folder stays renamed and the item's State stays "done", so a later undo is still
                // possible.
                Assert(failed&&copies==0&&!Directory.Exists(original)&&Directory.Exists(target)&&
                    operation.Items.Single().State=="done",
                    "실패한 되돌리기는 실제 이름과 이력을 유지");
            }
            // After the hold is released, the same operation undoes normally.
            await s.Files.UndoAsync(operation);
            Assert(Directory.Exists(original)&&!Directory.Exists(target)&&
                File.ReadAllText(Path.Combine(original,"문서.txt"))=="복원 내용","잠금 해제 후 정상 복원");
            await w.NavigateAsync(root,pane);await w.SelectPathAsync(original,pane);
            AssertListed(original);AssertSafeWorkspace();
        }

        internal async Task NotificationFailureDoesNotReportPartialRenameAsFailureAsync()
        {
            var original=MakeFolder("알림실패전");var target=Path.Combine(root,"알림실패후");
            File.WriteAllText(Path.Combine(original,"문서.txt"),"알림 실패에도 보존할 내용");
            var meta=s.Files.Entry(original).Meta;
            meta.Tags.Add("알림/검증");meta.Note="알림 실패 합성 메모";meta.Favorite=true;
            s.Store.SaveMeta(meta);
            await w.NavigateAsync(root,pane);await w.SelectPathAsync(original,pane);
            await Settle();
            int notified=0;IOException? failure=null;
            // Throws only once, and only after the target exists and its metadata has moved, which
            // simulates a failure after the rename has finished.
            Action failOnce=()=>
            {if(Directory.Exists(target)&&s.Store.AllMeta().Any(m=>
                m.Path.Equals(target,StringComparison.OrdinalIgnoreCase))&&
                Interlocked.Exchange(ref notified,1)==0)throw new IOException("합성 메타데이터 알림 실패029");};
            s.Store.MetadataChanged+=failOnce;
            try{await w.RenameAsync(s.Files.Entry(original),Path.GetFileName(target));}
            catch(IOException e){failure=e;}
            finally{s.Store.MetadataChanged-=failOnce;}
            // RenameAsync must let that notification exception through unchanged rather than wrap
            // or replace it.
            Assert(failure!=null&&failure.Message=="합성 메타데이터 알림 실패029",
                "실제 파일 작업 뒤의 원래 알림 예외 보존");
            Assert(!Directory.Exists(original)&&Directory.Exists(target)&&
                File.ReadAllText(Path.Combine(target,"문서.txt"))=="알림 실패에도 보존할 내용",
                "물리적 새 이름과 내용 보존");
            var moved=s.Files.Entry(target).Meta;
            // The failed notification must not roll back or lose the metadata already moved to the
            // new path.
            Assert(moved.Tags.Contains("알림/검증")&&moved.Note=="알림 실패 합성 메모"&&moved.Favorite,
                "트랜잭션 완료 뒤 알림 오류로 분류가 소실되지 않음");
            AssertListed(target);
            // Even though the call threw, the pane must not list the old name, which no longer
            // exists.
            Assert(!pane.Entries.Any(e=>e.Path.Equals(original,StringComparison.OrdinalIgnoreCase)),
                "실패 예외가 있어도 실제 없는 이전 이름을 표시하지 않음");
            AssertSafeWorkspace();
        }
    }
    #endregion
}
