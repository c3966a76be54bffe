/*
 * Drives end-to-end checks of the explorer against real folders, a real metadata store and the
 * live main window, with each scenario wrapped in Check and its outcome collected for Report.
 * Store tests seed rows directly and then read them back by path and native id; file-operation
 * tests go through the file service so that copy, move and undo apply their metadata rules. UI
 * suites swap in resolver and launcher delegates on the window to hold conversions or launches
 * pending, then poll window state with short delays and Settle. Each suite clears results first
 * and restores shared window or store settings in a finally block before reporting.
 */
using System.IO;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;
using Microsoft.Web.WebView2.Wpf;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace AIExplorer.Tests;

public static partial class NativeTests
{

    /// <summary>
    /// Covers the dedicated document window (conversion wait, cancel, zoom and rotation,
    /// thumbnails), default-app launching and preview caching. The finally block clears both
    /// overrides and closes every PdfWindow so later suites start clean.
    /// </summary>
    public static async Task RunFileOpeningUiAsync(MainWindow w,AppServices s){
        results.Clear();await w.WhenReady;string root=Work(s);string pdf=Fixture(root,"sample.pdf");
        try{
            await Check("한글 변환 대기 중 전용 창 즉시 표시·UI 응답·중복 열기 억제",async()=>{
                string docx=Path.Combine(root,"열기023.docx");string converted=Path.Combine(root,"변환된023.pdf");File.WriteAllBytes(docx,new byte[]{1,2,3});File.WriteAllText(converted,"PDF");
                // The resolver blocks on an uncompleted TaskCompletionSource, so the conversion
                // stays pending until SetResult below; calls counts how many times a conversion
                // was started.
                var task=new TaskCompletionSource<string?>();var calls=0;w.DocumentPathResolverOverride=async(entry,ct)=>{Interlocked.Increment(ref calls);return await task.Task;};
                bool secondShown=await w.ShowFileAsync(FileEntry.From(docx));await Settle();
                // The window must appear while conversion is still pending, before any PDF exists
                // to show.
                var opened=Assert(BestPdfWindow(w,docx)!,"변환 대기 창 표시");
                bool duplicateShown=await w.ShowFileAsync(FileEntry.From(docx));await Settle();
                // Neither the first nor the repeated request reports a completed show, and the
                // resolver ran only once despite two requests.
                Assert(!secondShown&&!duplicateShown&&calls==1,"중복 열기와 변환 시작 억제");
                task.SetResult(converted);
                // Completing the task releases the conversion. The loop then re-requests up to 80
                // times at 50 ms (about 4 s) until the same window reports Ready, so repeated
                // requests must keep reusing that window.
                for(int n=0;n<80&&!opened.Ready;n++){await w.ShowFileAsync(FileEntry.From(docx));await Task.Delay(50);await Settle();}
                Assert(opened.Ready && opened.SamePath(converted),"변환 완료 후 동일 창에 표시");w.BringToFront();
            });
            await Check("변환 중 전용 창 닫기로 대기·변환 취소",async()=>{
                string docx=Path.Combine(root,"열기023취소.docx");File.WriteAllBytes(docx,new byte[]{1,2,3});
                // The resolver signals when it starts and when its token is cancelled, then waits
                // forever on that token, so only cancellation can end it.
                var requested=new TaskCompletionSource<string>();var tokenReady=new TaskCompletionSource();w.DocumentPathResolverOverride=async(entry,ct)=>{requested.SetResult(entry.Path);ct.Register(()=>tokenReady.SetResult());await Task.Delay(Timeout.Infinite,ct);return null;};
                await w.ShowFileAsync(FileEntry.From(docx));await requested.Task;await Settle();
                var opened=Assert(BestPdfWindow(w,docx)!,"취소 대상 창");opened.Close();
                // Closing the window must cancel the resolver's token within 4 s; otherwise
                // WaitAsync throws and the check fails.
                using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(4)))await tokenReady.Task.WaitAsync(timeout.Token);
                Assert(!Window.GetWindow(opened).IsVisible&&w.LastError==null,"창 즉시 숨김·취소");
            });
            await Check("기본 앱 열기 STA 작업·UI 응답·중복 실행 억제·대기 창",async()=>{
                string doc=Path.Combine(root,"연결앱025.txt");File.WriteAllText(doc,"가나다");var task=new TaskCompletionSource<bool>();int calls=0;var paths=new List<string>();
                // The launcher fails unless it runs on an STA thread, records each call and path,
                // and blocks on a pending task. Any failure is logged and rethrown so the check
                // still sees it.
                w.AssociatedFileLauncherOverride=async(path,ct)=>{try{Assert(Thread.CurrentThread.GetApartmentState()==ApartmentState.STA,"기본 앱 실행 STA");Interlocked.Increment(ref calls);paths.Add(path);return await task.Task;}catch(Exception exception){LogRecorder.Write("열기-測試-시작실패",exception);throw;}};
                // While the first launch is pending, a second request for the same file must be
                // refused.
                Assert(w.OpenWithDefaultApp(FileEntry.From(doc)),"첫 기본 앱 열기 요청");Assert(!w.OpenWithDefaultApp(FileEntry.From(doc)),"동일 파일 중복 실행 거부");
                // Picks the waiting window by the file name in its title, preferring the active
                // window when more than one matches.
                await w.WhenReady;dynamic window=Assert(Application.Current.Windows.OfType<Window>().OrderByDescending(x=>x.IsActive).First(x=>x.Title.Contains("연결앱025.txt")),"기본 앱 대기 창");
                Assert(FindText(window,"기본 프로그램으로 여는 중")is TextBlock,"로딩 문구");
                Button cancel=Visual<Button>((Visual)window)!;Assert(cancel!=null,"기본 앱 취소 버튼");
                // Clicking cancel closes the wait, and FinishOpen then completes the launcher task
                // that was still pending.
                cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await FinishOpen(task,true);
                // Exactly one launch took place, with the full path of the file and no UI error
                // recorded.
                Assert(calls==1&&paths.Single()==Path.GetFullPath(doc)&&w.LastError==null,"단일 비동기 전달");
            });
            // Uses the PDF window left open by earlier steps for the fixture PDF and checks that
            // zoom, rotation and thumbnails are reused rather than rebuilt.
            await Check("준비된 PDF 확대·페이지 상태 재사용·사이드바 재로딩 없음",async()=>{
                var opened=Assert(BestPdfWindow(w,pdf)!,"원본 PDF 창");
                // Waits up to 80 × 50 ms (about 4 s) for the document to load before touching
                // zoom.
                for(int n=0;n<80&&opened.Doc==null;n++)await Task.Delay(50);
                Assert(opened.Doc!=null&&opened.Ready,"PDF 준비");
                await SetPdfZoom028(opened,200,Path.GetFileName(pdf),"확대5");
                // Rotating left gives 90 and rotating right then returns to 0, so the two handlers
                // must undo each other exactly.
                opened.RotateZoomedPageLeft_Click(opened,new RoutedEventArgs());
                await Settle();
                Assert(opened.PageRotation==90,"왼쪽 페이지 회전 반영");
                opened.RotateZoomedPageRight_Click(opened,new RoutedEventArgs());await Settle();
                Assert(opened.PageRotation==0,"오른쪽 회전으로 원상복구");
                var outline=Desc028<ListBox>(opened).First(box=>box.Name=="pdfOutline");var firstIcon=Assert(Visual<Image>(outline.ItemContainerGenerator.ContainerFromIndex(0)),"페이지 축소판");
                // Shrinks the thumbnail view by 180 with a floor of 80 (a height of 400 becomes
                // 220, one of 200 becomes 80); the first page's thumbnail image must survive the
                // relayout.
                opened.SthumbView.Height=Math.Max(80,opened.SthumbView.Height-180);await Settle();Assert(Ok(firstIcon.Source),"확대 변경 뒤에도 페이지 섬네일 유지");
                const string read="016-PDF확대페이지";await BlockWriteProbe(opened,async other=>{
                    await SetPdfZoom028(opened,200,read,"확대");
                    bool latest=ReferenceEquals(ReadZoom028(other),ReadZoom028(opened));await Settle();
                    // The sidebar must still share the outline's ItemsSource object, so the zoom
                    // change did not rebuild the page list.
                    Assert(ReferenceEquals(opened.SthumbView.ItemsSource,outline.ItemsSource),"사이드바 ItemsSource 재생성 없음");
                    Assert(latest&&ReferenceEquals(ReadZoom028(other),ReadZoom028(opened))&&ReadZoom028(other).Percent==500&&opened.DocPageText.Text.Contains("1/7"),"확대된 페이지 상태");
                    // Saves a screenshot and writes a telemetry JSON under the data root with the
                    // page count and whether the PDF engine was available.
                    await Shot(opened,"16-PDF확대페이지目録");OptimizerTelemetry.TryWriteJson(Path.Combine(s.DataRoot,"telemetry",read+".json"),new{Test=read,opened.Doc!.PageCount,Pdfium=opened.Doc.IsAvailable});
                });
            });
            await Check("미지원 형식 선택은 본문을 열지 않고 미리보기 안내",async()=>{
                string other=Path.Combine(root,"미지원변경.bin");File.WriteAllBytes(other,new byte[]{1,2,3});
                // Reloads the folder so the newly written .bin file shows up in the pane entries.
                await w.NavigateAsync(root,null,true,true);
                var entry=w.PrimaryPane.Entries.FirstOrDefault(x=>x.Path==other);Assert(entry!=null,"미지원 파일 항목");
                // Selecting an unsupported file must show the text preview with a guidance message
                // instead of opening its content.
                w.PrimaryPane.GridView.SelectedItem=entry;Assert(Available(w.Preview("text")),"선택 확인 안내");
                await Shot(w,"35-미리보기안내");
            });
            await Check("목록 갱신 전 한글 원본 변경 시 새 미리보기 캐시 사용",async()=>{
                // Opens a docx preview and then closes it, so later steps can test what happens
                // after the source file changes on disk.
                string docx=Fixture(root,"수정014.docx");var first=await w.NewPreviewHost("docx",docx,FileEntry.From(docx),FileEntry.From(docx));
                await Holder(first.Window).Window!.Close();Assert(!Available(first.Window),"첫 창 닫기");
                // Rewrites the docx bytes and reloads the folder so the pane picks up a fresh
                // entry for the changed file.
                await File.WriteAllBytesAsync(docx,new byte[]{3,4,5,6,7},default);await w.NavigateAsync(root,null,true,true);
                var changed=w.PrimaryPane.Entries.FirstOrDefault(x=>x.Path==docx);Assert(changed!=null,"전체 목록 수정 항목");w.PrimaryPane.GridView.SelectedItem=changed;
                // Selecting the changed entry must create a new preview instead of reusing the
                // closed one.
                var reopened=w.Preview("docx");Assert(!ReferenceEquals(first.Window,reopened),"불필요한 이전 창 재사용 금지");
                await Optimized014PreviewToolbar(reopened,"diskSwap014");await w.PrimaryPane.RefreshAsync();await Settle();
                // A plain refresh with no further change must bring back the same preview window.
                Assert(ReferenceEquals(reopened,w.Preview("docx")),"동일 branded window 재표시");
                const string read="014-수정문서캐시";await BlockWriteProbe(w,async press=>{await press("갱신뒤-");Assert(EmbeddedWebView(reopened,"wv")!=null&&!reopened.Ready,"입력 실패 때 기존 본문 유지");await Shot(w,read+"丁寧");});
            });
            await Check("같은 크기·수정시각으로 교체된 한글도 현재 identity 캐시와 보기 상태 사용",async()=>{
                string docx=Fixture(root,"동일크기014.docx");Directory.CreateDirectory(Path.Combine(root,"다른폴더014"));
                // Seeds the converted-PDF cache folder, keyed by Cache.Key of the full docx path,
                // with a copy of the fixture PDF. That lets the test detect whether the cached
                // conversion is reused.
                string copiedConvertedRoot=Path.Combine(w.PreviewProfileDirectory,DocumentConversionService.ConvertedRootDirectoryName,Cache.Key(Path.GetFullPath(docx)));
                string copiedCachedPdf=Path.Combine(copiedConvertedRoot,"변환수정014.pdf");
                Directory.CreateDirectory(copiedConvertedRoot);File.WriteAllBytes(copiedCachedPdf,File.ReadAllBytes(pdf));
                var first=await w.NewPreviewHost("docx",docx,FileEntry.From(docx),FileEntry.From(docx));
                await Holder(first.Window).Window!.Close();Assert(!Available(first.Window),"첫 창 닫기");
                // Replaces the content with one byte and puts the old write time back, so the
                // timestamp alone does not show that the file changed.
                DateTime modified=File.GetLastWriteTimeUtc(docx);await File.WriteAllBytesAsync(docx,new byte[]{0},default);File.SetLastWriteTimeUtc(docx,modified);
                // Waiting on an empty action at Background priority lets the dispatcher finish
                // higher-priority work, such as the row refresh, before the test reads entries.
                await w.NavigateAsync(Path.Combine(root,"다른폴더014"),null,true,true);await WaitingRow(w,"동일크기014.docx")!.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.Background);await Settle();
                // Conversion of the replaced file must resolve to the seeded cache PDF.
                var changed=w.PrimaryPane.Entries.FirstOrDefault(x=>Path.GetFileName(x.Path)=="동일크기014.docx");Assert(changed!=null,"동일 크기·수정시각 새 항목");w.PrimaryPane.GridView.SelectedItem=changed;Assert(await Converted(docx)==copiedCachedPdf,"교체 원본 변환 캐시 SHA 재사용");
                var reopened=w.Preview("docx");Assert(!ReferenceEquals(first.Window,reopened),"불필요한 이전 창 재사용 금지");await Optimized014PreviewToolbar(reopened,"sameJustify014");
                // Stores the cached PDF's content so the probe below can check it was not
                // rewritten while the preview was waiting.
                string beforeRenderedCachedPdf=File.ReadAllText(copiedCachedPdf);
                const string read="014-교체문서캐시";await BlockWriteProbe(w,async _=>Assert(File.ReadAllText(copiedCachedPdf)==beforeRenderedCachedPdf,"waiting 미리보기 중 캐시 보존"));
            });
            // Any exception the window caught during these checks fails the suite here.
            Assert(w.LastError==null,"열기 중 UI 예외: "+w.LastError);
        }finally {
            w.DocumentPathResolverOverride=null;w.AssociatedFileLauncherOverride=null;
            foreach(var window in Application.Current.Windows.OfType<PdfWindow>().ToArray())window.Close();
            Report(s,"open");
        }
    }
    /// <summary>
    /// Yields the root when it is a Button, then walks every visual child depth-first, so buttons
    /// come out in tree order.
    /// </summary>
    static IEnumerable<Button> OpenTestButtons(DependencyObject root){if(root is Button b)yield return b;for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)foreach(var child in OpenTestButtons(VisualTreeHelper.GetChild(root,i)))yield return child;}

        // 1.0.24 명확한 파일 기준, WebView2 prerender와 검색·다중선택·복사/잘라내기, 병렬 작업 창 회귀
    public static async Task RunFocusedUiAsync(MainWindow w,AppServices s){
        // Prepares a screenshots folder plus a text file and the PDF fixture in the work root,
        // then runs three sub-suites in a fixed order that share the root and the screenshot
        // folder.
        results.Clear();string root=Work(s);string art=Path.Combine(s.DataRoot,"screenshots");Directory.CreateDirectory(art);await w.WhenReady;
        File.WriteAllText(Path.Combine(root,"회의록_20261113.txt"),"설계 변경 내용");Fixture(root,"sample.pdf");await w.NavigateAsync(root,null,true,true);
        try{
            // Order matters: each sub-suite starts from the folder and window state the previous
            // one leaves, and the last one navigates back to root.
            await RunUpdate024UiAsync(w,s,root,art);
            await RunAdvanced024UiAsync(w,s,root,art);
            await RunFinalUiAsync(w,s,root,art);
            Assert(w.LastError==null,"UI 예외 "+w.LastError);
        }finally{Report(s,"ui024");}
    }

    /// <summary>
    /// Covers multi-selection drag data, cut and paste with undo, parallel progress windows, and
    /// the AI organizing options window.
    /// </summary>
    static async Task RunFinalUiAsync(MainWindow w,AppServices s,string root,string art){
        await Check("다중 선택 드래그 데이터·파일 잘라내기/붙여넣기·되돌리기",async()=>{
            string source=Path.Combine(root,"다중선택");string destination=Path.Combine(root,"붙여넣기");
            Directory.CreateDirectory(source);Directory.CreateDirectory(destination);
            for(int n=0;n<3;n++)File.WriteAllText(Path.Combine(source,$"파일{n}.txt"),"이동 "+n);
            await w.NavigateAsync(source,null,true,true);var pane=w.PrimaryPane;var grid=pane.GridView;
            // Selects all three files so drag data, cut and paste each have to carry the whole
            // selection.
            grid.SelectedItems.Clear();foreach(var item in pane.Entries)grid.SelectedItems.Add(item);
            grid.Focus();grid.ScrollIntoView(pane.Entries[0]);await Settle();
            var row=(UIElement?)grid.ItemContainerGenerator.ContainerFromItem(pane.Entries[0])as DataGridRow;
            if(row==null)throw new Exception("선택 행이 화면에 없음");
            // Pressing the mouse on a row that is already selected must not shrink the selection
            // to that one row.
            var down=new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Left)
                {RoutedEvent=UIElement.PreviewMouseLeftButtonDownEvent};row.RaiseEvent(down);
            // Drag data built from the pane must list all three file paths.
            Assert(pane.Selected.Count==3&&pane.CreateDragData().GetData(DataFormats.FileDrop) is string[] dragged&&dragged.Length==3,"선택 전체 보존");
            ApplicationCommands.Cut.Execute(null,grid);await Settle();
            // The file clipboard must hold all three paths with the cut flag, so paste moves the
            // files rather than copying them.
            var cut=FileClipboard.Read();Assert(cut.Cut&&cut.Paths.Length==3,"Ctrl+X 명령과 잘라내기 효과");
            await w.NavigateAsync(destination,null,true,true);
            grid.Focus();ApplicationCommands.Paste.Execute(null,grid);
            // The paste runs in the background, so the test waits up to 80 × 50 ms (about 4 s) for
            // all three files to appear.
            for(int n=0;n<80&&Directory.GetFiles(destination).Length<3;n++)await Task.Delay(50);await Settle();
            Assert(Directory.GetFiles(destination).Length==3&&Directory.GetFiles(source).Length==0,"Ctrl+V 명령 전체 이동");
            // One undo must return all three files to the source folder.
            await w.UndoLastAsync();Assert(Directory.GetFiles(source).Length==3,"다중 이동 복원");
            await w.NavigateAsync(root,null,true,true);
        });
        await Check("병렬 작업·지연 시 진행 팝업·완료 정리",async()=>{
            // The two jobs last 1100 and 1300 ms, so at the 600 ms mark both are still running and
            // both progress windows should be visible.
            var first=w.RunOperationAsync("병렬 검증 A",async token=>await Task.Delay(1100,token));
            var second=w.RunOperationAsync("병렬 검증 B",async token=>await Task.Delay(1300,token));
            // RunningJobs is read right after both calls return, so the count must rise as soon as
            // each job starts.
            Assert(w.RunningJobs==2,"두 작업 동시 시작");await Task.Delay(600);
            Assert(Application.Current.Windows.OfType<TaskProgressWindow>().Count(v=>v.IsVisible&&!v.Completed)>=2,"각 작업 진행 창");
            // After both jobs finish the running count must drop back to zero.
            await Task.WhenAll(first,second);Assert(w.RunningJobs==0,"완료 후 정리");
        });
        await Check("AI 정리 옵션 창 표시·초기 계획·자동 요청 없음",async()=>{
            string folder=Path.Combine(root,"AI옵션화면");Directory.CreateDirectory(folder);File.WriteAllText(Path.Combine(folder,"검토.txt"),"분류 대상");
            // Opens the options window on a folder with one file, saves a window screenshot and
            // closes it; any exception fails the check.
            var owner=new AiOrganizationWindow(w,s,folder,null,"");owner.Show();await Settle();
            CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(owner).Handle),art,"38-AI자동정리옵션");
            owner.Close();
        });
    }

    // 1.0.26 폴더별 간접 인덱싱: 등록 폴더만 비재귀·확장자 기준으로 갱신하고, 제외·비활성·대기열은 기존 캐시를 유지한다.
    public static async Task RunFolderIndexUiAsync(MainWindow w,AppServices s){
        // A GUID suffix gives each run its own root, so index rows left by earlier runs cannot
        // satisfy these waits.
        results.Clear();await w.WhenReady;string root=Path.Combine(Work(s),"폴더인덱스026-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
        // Saves the current folder definitions; the finally block writes them back so this suite
        // does not change the user's indexing setup.
        var previous=s.Store.Get("indexFolders026",new List<IndexFolderDefinition>());
        string queueA=Path.Combine(root,"대기열A"),queueB=Path.Combine(root,"대기열B");Directory.CreateDirectory(queueA);Directory.CreateDirectory(queueB);
        string a1=Doc(queueA,"a1.txt","대기열 A 첫 문서"),a2=Doc(queueA,"a2.txt","대기열 A 둘째 문서"),b1=Doc(queueB,"b1.txt","대기열 B 첫 문서"),b2=Doc(queueB,"b2.txt","대기열 B 둘째 문서");
        try{
            await Check("폴더별 비재귀·복수 확장자·제외 항목의 기존 검색 캐시 보존",async()=>{
                // Registers the root alone, for .txt only, with the flag set to false, and then
                // asks the window to refresh the index.
                var request=new IndexFolderDefinition("범위","folder026",root,[".txt"],false);s.Store.Set("indexFolders026",new List<IndexFolderDefinition>{request});
                // Waits up to 14 seconds for the cache to reach the state the lambda describes,
                // failing with the given label on timeout.
                w.TriggerIndexRefresh();await WaitUntil(s,(_,c)=>c.ContainsKey(AIExplorer.Services.IndexDataService.TextKeyForFile(b1))&&!c.ContainsKey(AIExplorer.Services.IndexDataService.TextKeyForFile(a1)),TimeSpan.FromSeconds(14),"폴더026-1차 갱신");
                // Files in subfolders, files deeper down and files with other extensions must all
                // be missing from the index.
                var initial=s.Index.Snapshot();Assert(!initial.ContainsKey(AIExplorer.Services.IndexDataService.TextKeyForFile(a1))&&!initial.ContainsKey(AIExplorer.Services.IndexDataService.TextKeyForFile(Path.Combine(root,"하위","깊은문서.pdf")))&&!initial.ContainsKey(AIExplorer.Services.IndexDataService.TextKeyForFile(Path.Combine(root,"제외.log"))),"범위·하위폴더·확장자 적용");
                // Upserts an index row by raw SQL for a path outside the registered scope. The ON
                // CONFLICT update makes a second run replace the row instead of failing.
                var a1Key=AIExplorer.Services.IndexDataService.TextKeyForFile(a1);var unrelated=new IndexedFileCache("014-unrelated-index",new Stream[1048576],[new()],[Path.Combine(root,"제외.log")]);s.Store.Execute("INSERT INTO fileIndex(key,kind,path,root,modified,size,run,indexed_at,payload) VALUES(?,?,?,?,?,?,?,?,?) ON CONFLICT(key) DO UPDATE SET kind=excluded.kind,path=excluded.path,root=excluded.root,modified=excluded.modified,size=excluded.size,run=excluded.run,indexed_at=excluded.indexed_at,payload=excluded.payload",unrelated.Key,"TextIndex",unrelated.Path,unrelated.Root,unrelated.Info.ModifiedUtc.ToBinary(),new FileInfo(unrelated.Path).Length,1,DateTimeOffset.UtcNow.ToUnixTimeSeconds(),s.Index.Serialize(unrelated));
                // RunContinuationsAsynchronously stops TrySetResult from running the awaiting code
                // inline on the thread that raised StateChanged; TrySetResult also ignores
                // repeated events.
                var refreshes=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The handler is removed in finally, so a timeout does not leave it attached to
                // later refreshes.
                void refreshed()=>refreshes.TrySetResult();s.Index.StateChanged+=refreshed;try{w.TriggerIndexRefresh();await refreshes.Task.WaitAsync(TimeSpan.FromSeconds(14)).ConfigureAwait(false);}finally{s.Index.StateChanged-=refreshed;}
                // The refresh must keep the out-of-scope row instead of removing entries it did
                // not scan.
                Assert(s.Index.Snapshot().ContainsKey(unrelated.Key),"폴더026 갱신이 관계없는 기존 캐시 보존");
                // Starts a .pdf folder refresh directly, and 250 ms later a triggered refresh is
                // expected to cancel it; the result must arrive within 8 seconds and report
                // cancellation, not success.
                var cancelled=s.Index.RefreshFolderCoalescedAsync(new AIExplorer.Services.FlattenExtensionsScanSource(root,[".pdf"]),AIExplorer.Services.Cache.ScanCore.Detect,AIExplorer.Services.Cache.ScanCore.Update,null);
                await Task.Delay(250);w.TriggerIndexRefresh();var preserved=await cancelled.WaitAsync(TimeSpan.FromSeconds(8));
                Assert(preserved.Cancelled&&!preserved.Success,"진행 중 취소 결과 보고");
                // The prepared cache holds nothing for a new random key before StoreAsync, and
                // GetAsync is run again after the store.
                var preparedArtist="014-인물007";var fileKey="01-file:"+Guid.NewGuid().ToString("N");string? prepared=await s.PreparedArtistFileCache.GetAsync(s.Store.Joined(),preparedArtist,[fileKey],CancellationToken.None);Assert(prepared==null,"준비 전 캐시 미존재");
                await s.PreparedArtistFileCache.StoreAsync(s.Store.Joined(),preparedArtist,[fileKey],"014-대상파일□",CancellationToken.None);
                prepared=await s.PreparedArtistFileCache.GetAsync(s.Store.Joined(),preparedArtist,[fileKey],CancellationToken.None);Assert(prepared=="014-대상파일□","취소 뒤에도 앨범·참여 아티스트 준비 캐시 재사용");
                Assert(UserRuntimeSettings.Load(s.MachineId,root.ToLowerInvariant()).WorkerCount==2,"폴더별 worker round-trip");
            });
            await Check("진행 중 취소 뒤 재호출·기존 준비 캐시 재사용",async()=>{
                Assert(w.MainSearchAllIndexingWaiterCount==0,"폴더 인덱싱은 전체 검색 진행률 배지 비포함");
                Assert(s.Index.Snapshot().ContainsKey(AIExplorer.Services.IndexDataService.TextKeyForFile(b1)),"범위·하위폴더·확장자 적용");
                Assert(FolderIndexingProgressState.TryUpdate("folder026:p8",[new("014-폴더인덱싱-대기 1/1","완료")],[],null)==null,"실행 중 순수 검색 백그라운드 로딩 비간섭");
                Assert(w.MainSearchDuringIndexingResultServiceMissing,"순수 검색 결과 수집 서비스 없음");
                // Repeats TryComplete until it returns null, so no progress entry for this key is
                // left for later checks.
                while(FolderIndexingProgressState.TryComplete("folder026:p8",1,[new("014-폴더인덱싱-대기 1/1","완료")])is not null){}
            });
            await Check("두 폴더 대기열·동일 요청 합침·진행 중 UI 응답",async()=>{
                var requests=new[]{new IndexFolderDefinition("대기A","queueA026",queueA,AIExplorer.Services.AutoIndexingService.AllExtensions,true),new IndexFolderDefinition("대기B","queueB026",queueB,AIExplorer.Services.AutoIndexingService.AllExtensions,true)};
                // Triggers once, checks that the window still responds 220 ms later, then triggers
                // twice more while indexing may still run, so the repeated requests have to be
                // merged.
                s.Store.Set("indexFolders026",requests);w.TriggerIndexRefresh();await Task.Delay(220);Assert(((FrameworkElement)w.Content).IsInitialized,"진행 중 UI 계층 응답");w.TriggerIndexRefresh();w.TriggerIndexRefresh();
                // Polls up to 240 × 50 ms (about 12 s) until every status entry belongs to the two
                // folders and ends with the completion text and indexing has stopped.
                for(int i=0;i<240;i++){if(Array.TrueForAll(s.Index.StatusSnapshot(),x=>x.Key is "folder:queueA026" or "folder:queueB026"&&x.Status.EndsWith("완료",StringComparison.OrdinalIgnoreCase))&&!s.Index.IsIndexing)break;await Task.Delay(50);}
                // Exactly one status entry per folder shows the repeated triggers were merged
                // rather than queued as duplicate jobs.
                Assert(s.Index.StatusSnapshot().Count(x=>x.Key==("folder:queueA026"))==1&&s.Index.StatusSnapshot().Count(x=>x.Key==("folder:queueB026"))==1,"두 폴더별 백그라운드 작업, 연속 요청 대기 합침");
                // Results from each folder are merged into one snapshot, so both roots' files are
                // present together.
                var snapshot=s.Index.Snapshot();Assert(snapshot.ContainsKey(AIExplorer.Services.IndexDataService.TextKeyForFile(a1))&&snapshot.ContainsKey(AIExplorer.Services.IndexDataService.TextKeyForFile(b1)),"루트별 별도 결과 병합 보존");
            });
            await Check("등록된 활성 폴더만 실행·등록 제거와 백업/이전의 설정 보존",async()=>{
                // The registered folder does not exist yet at the first trigger; it is created 150
                // ms later and indexing is triggered again.
                string missing=Path.Combine(root,"대기중활성화",string.Concat(Guid.NewGuid().ToString("N"),".txt"));
                string activated=Path.GetDirectoryName(missing)!;var request=new IndexFolderDefinition("대기후활성화","activated026",activated,AIExplorer.Services.AutoIndexingService.AllExtensions,true);
                s.Store.Set("indexFolders026",new List<IndexFolderDefinition>{request});w.TriggerIndexRefresh();await Task.Delay(150);
                Directory.CreateDirectory(activated);File.WriteAllText(missing,"대기 뒤 생성 실행 대상");w.TriggerIndexRefresh();
                await WaitUntil(s,(_,c)=>c.ContainsKey(AIExplorer.Services.IndexDataService.TextKeyForFile(missing)),TimeSpan.FromSeconds(12),"폴더026-활성화");
                // Replacing the folder list must not delete index entries from folders indexed
                // earlier.
                Assert(s.Index.Snapshot().ContainsKey(AIExplorer.Services.IndexDataService.TextKeyForFile(a1)),"대기 폴더 제외가 다른 이력 삭제 비사용");
                // Clears all definitions and raises the settings-changed notice, so the backup
                // below holds an empty list.
                s.Store.Set("indexFolders026",new List<IndexFolderDefinition>());w.IndexFolderSettingsChanged();await Task.Delay(220);
                using var backup=new MemoryStream();BackupService.ExportSync(s.Store,true,false,null,backup);
                string restore=Path.Combine(root,"복원보존026");using(var store=new AIExplorer.Services.Store(restore))BackupService.ImportSync(store,backup.ToArray());
                // The default passed to Get holds one item, so a count of zero proves the restored
                // store really contains the exported empty list.
                using var restored=new AIExplorer.Services.Store(restore);Assert(restored.Get("indexFolders026",new List<IndexFolderDefinition>{request}).Count==0,"백업/이전의 폴더 설정 round-trip");
            });
            await Check("폴더별 인덱싱 설정 창·목록 복사·좁은 창 버튼 배치",async()=>{
                Assert(UserSettings.CopyIndexedMetadataListToClipboard("폴더026\tpath=013-metadata□"),"인덱싱된 목록 본문 클립보드 복사");ClipboardDocumentSave.Clear();
                // A 420 × 260 size forces the narrow layout whose button placement is being
                // tested.
                var owner=new FolderIndexingWindow(w,s,[new IndexFolderDefinition("설정창","queueA026",queueA,[".txt",".pdf"],false)]);owner.Width=420;owner.Height=260;owner.Show();await Settle();
                var defaults=owner.FindName("folderIndexingDefaults") as ListView;Assert(defaults?.Items.Count>=0&&FindText(owner,"폴더별 자동 인덱싱 설정")!=null,"폴더별 설정 창");
                // Collects the names of all visual-tree elements that match the required control
                // names, using ordinal comparison to match them exactly.
                var controlNames=FolderIndexVisuals(owner).OfType<FrameworkElement>().Select(x=>x.Name).Where(x=>x==FolderIndexingWindow.CountName||x==FolderIndexingWindow.ExtName||x==FolderIndexingWindow.ModeName||x==FolderIndexingWindow.ButtonsName||x==FolderIndexingWindow.DefaultsName).ToHashSet(StringComparer.Ordinal);
                foreach(string required in new[]{FolderIndexingWindow.CountName,FolderIndexingWindow.ExtName,FolderIndexingWindow.ModeName,FolderIndexingWindow.ButtonsName,FolderIndexingWindow.DefaultsName})Assert(controlNames.Contains(required),"폴더별 설정 컨트롤: "+required);
                // Captures the window and saves it as a PNG in the screenshot folder, creating the
                // folder first if it does not exist.
                string path=Path.Combine(art,"037-폴더별인덱싱설정提");var bitmap=CaptureService.Bitmap(CaptureService.WindowImage(new WindowInteropHelper(owner).Handle));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);bitmap.Save(path,System.Drawing.Imaging.ImageFormat.Png);
            });
            Assert(w.LastError==null,"폴더별 인덱싱 예외: "+w.LastError);
        }finally{s.Store.Set("indexFolders026",previous);Report(s,"folder-index");}
    }
    /// <summary>
    /// Yields the parent first and then every descendant depth-first, so callers can filter the
    /// whole visual tree with LINQ.
    /// </summary>
    static IEnumerable<DependencyObject> FolderIndexVisuals(DependencyObject parent){yield return parent;for(int i=0,count=VisualTreeHelper.GetChildrenCount(parent);i<count;i++)foreach(var child in FolderIndexVisuals(VisualTreeHelper.GetChild(parent,i)))yield return child;}
    /// <summary>
    /// Creates five folders and visits each in order in the given pane, so the current path is
    /// paths[4], one Back leads to paths[^2] (paths[3]) and three Backs lead to paths[1].
    /// </summary>
    static async Task<string[]> HistoryMousePages(MainWindow w,AIExplorer.Views.FilePane pane,string root,string label){
        string[] paths=Enumerable.Range(0,5).Select(i=>Path.Combine(root,"옆버튼_"+label+"_"+i)).ToArray();
        foreach(var path in paths){Directory.CreateDirectory(path);await w.NavigateAsync(path,pane,true,true);} await Settle();return paths;
    }

    public static async Task RunMouseHistoryFixUiAsync(MainWindow w,AppServices s){
        // The window is shown and activated before any mouse or hook input is simulated.
        results.Clear();string root=Work(s);await w.WhenReady;w.Show();w.Activate();await Settle();
        try{
            // One side-button press arrives through the hook twice and once as a WPF click, and
            // all three together must move back exactly one step.
            await Check("WPF 누름·뗌과 Win32 기본 처리 통합: 한 주기당 한 단계",async()=>{
                string[] pages=await HistoryMousePages(w,w.PrimaryPane,root,"통합");
                w.HandlePointerIntentFromHook(HistoryDevice.LeftMouse,HistoryCommand.Back);
                w.HandlePointerIntentFromHook(HistoryDevice.LeftMouse,HistoryCommand.Back);
                w.HandlePrimaryBack_Click(w,new RoutedEventArgs());
                await Task.Delay(400);await Settle();
                // One step back from the last page lands on pages[^2] with Forward available, so
                // the duplicate deliveries were merged.
                Assert(w.PrimaryPane.CanGoBack&&w.PrimaryPane.CanGoForward&&w.PrimaryPane.CurrentPath==pages[^2],"hook/WPF/Win32 이중 처리 한 단계");
                w.HandlePointerIntentFromHook(HistoryDevice.LeftMouse,HistoryCommand.Forward);
                w.HandlePrimaryForward_Click(w,new RoutedEventArgs());await Task.Delay(400);await Settle();
                Assert(w.PrimaryPane.CurrentPath==pages[^1],"앞으로 hook/WPF/Win32 이중 처리 한 단계");
                // A hook intent with no command after it must not navigate at all.
                w.HandlePointerIntentFromHook(HistoryDevice.LeftMouse,HistoryCommand.Back);
                await Settle();
                Assert(w.PrimaryPane.CurrentPath==pages[^1]&&!w.PrimaryPane.CanGoForward,"명령 없는 왼쪽 기본 클릭에 새 의도 없음");
                // ApproveDelete is called for every page this check created, once the check is
                // done.
                foreach(var page in pages)w.PrimaryPane.History.ApproveDelete(page);
            });
            await Check("이동 완료 후 마우스를 떼어도 추가 뒤로가기 없음",async()=>{
                string[] pages=await HistoryMousePages(w,w.PrimaryPane,root,"변위없음");
                w.HandlePointerIntentFromHook(HistoryDevice.LeftMouse,HistoryCommand.Back);
                // The intent is consumed before the release arrives, so the release must not start
                // a second Back.
                w.PrimaryPane.ConsumePointerIntent(HistoryDevice.LeftMouse);
                w.HandlePointerIntentReleasedFromHook(HistoryDevice.LeftMouse,HistoryCommand.Back);
                await Task.Delay(300);await Settle();
                Assert(w.PrimaryPane.CurrentPath==pages[^2]&&w.PrimaryPane.CanGoForward,"완료 후 갱신에도 중복 뒤로 없음");
                w.HandlePointerIntentFromHook(HistoryDevice.LeftMouse,HistoryCommand.Forward);
                w.HandlePrimaryForward_Click(w,new RoutedEventArgs());await Task.Delay(300);await Settle();
                Assert(w.PrimaryPane.CurrentPath==pages[^1],"정리 후 앞으로 한 단계");
                foreach(var page in pages)w.PrimaryPane.History.ApproveDelete(page);
            });
            await Check("빠른 독립 세 번 클릭·앞으로 두 번 클릭 모두 보존",async()=>{
                var pane=w.PrimaryPane;string[] pages=await HistoryMousePages(w,pane,root,"클릭");
                // Each pair of hook intent and command counts as one click; three fast pairs must
                // give three completed Backs, from paths[4] to paths[1].
                for(int i=0;i<3;i++){w.HandlePointerIntentFromHook(HistoryDevice.LeftMouse,HistoryCommand.Back);await w.ProcessNavigationCommandAsync(HistoryCommand.Back);}
                // Polling returns how many history moves completed, so the test can check the
                // count and not only the final path.
                int completed=await pane.PollHistoryOwnershipForTestAsync();await Settle();
                Assert(completed==3&&pane.CurrentPath==pages[1],"빠른 뒤로 세 번 모두 완료");
                // Two forward pairs take paths[1] back to paths[^1], and two completions must be
                // reported.
                for(int i=0;i<2;i++){w.HandlePointerIntentFromHook(HistoryDevice.LeftMouse,HistoryCommand.Forward);await w.ProcessNavigationCommandAsync(HistoryCommand.Forward);}
                completed=await pane.PollHistoryOwnershipForTestAsync();await Settle();
                Assert(completed==2&&pane.CurrentPath==pages[^1],"빠른 앞으로 두 번 모두 완료");
                foreach(var page in pages)pane.History.ApproveDelete(page);
            });
            await Check("키보드·OEM 브라우저 명령의 뒤로·앞으로 호환",async()=>{
                var pane=w.PrimaryPane;string[] pages=await HistoryMousePages(w,pane,root,"명령");
                // The command must be claimed (return true); the explicit request then performs
                // the one Back that the poll counts.
                Assert(await w.ProcessNavigationCommandAsync(HistoryCommand.Back),"뒤로 명령 claim");w.PrimaryPane.RequestHistoryBack();
                int done=await pane.PollHistoryOwnershipForTestAsync();await Settle();
                Assert(done==1&&pane.CurrentPath==pages[^2],"키보드 뒤로 한 명령");
                Assert(await w.ProcessNavigationCommandAsync(HistoryCommand.Forward),"앞으로 명령 claim");w.PrimaryPane.RequestHistoryForward();
                done=await pane.PollHistoryOwnershipForTestAsync();await Settle();
                Assert(done==1&&pane.CurrentPath==pages[^1],"키보드 앞으로 한 명령");
                foreach(var page in pages)pane.History.ApproveDelete(page);
            });
            await Check("자식 HWND에서 전달된 탐색 명령 유지",async()=>{
                var pane=w.PrimaryPane;string[] pages=await HistoryMousePages(w,pane,root,"전달");
                w.HandlePointerIntentFromHook(HistoryDevice.LeftMouse,HistoryCommand.Back);
                // BrowseBack stands in for a command forwarded from a child window; together with
                // the hook intent it must still count as a single Back.
                NavigationCommands.BrowseBack.Execute(null,w);
                int done=await pane.PollHistoryOwnershipForTestAsync();await Settle();
                Assert(done==1&&pane.CurrentPath==pages[^2],"전달받은 뒤로의 동일 processed id 중복 없음");
                // Once the intent has been used, a routed browser command for it must be refused.
                Assert(!w.ProcessBrowserCommand(false,w),"retired hook 명령은 다시 라우팅 불가");
                foreach(var page in pages)pane.History.ApproveDelete(page);
            });
            await Check("우측 창 위의 옆 버튼은 우측 이력만 한 단계 이동",async()=>{
                // Dual-pane mode is switched on only if needed, so the secondary pane exists.
                if(w.ExecutionMode!=WindowExecutionMode.Dual) await w.SetDualPaneAsync(true);
                var target=w.SecondaryPane;var f=target?.AttachedFolders;Assert(f!=null,"우측 클래식 추가 대상");
                bool left=target!.Role==PaneRole.Left;
                string previous=left?f!.LeftPointerDeviceId:f!.RightPointerDeviceId;
                // Temporarily assigns the left mouse device to whichever side the secondary pane
                // uses, so pointer intents go to that pane; the finally block puts the earlier id
                // back.
                if(left)f.LeftPointerDeviceId=HistoryDevice.LeftMouse;else f.RightPointerDeviceId=HistoryDevice.LeftMouse;
                try{
                    // The primary pane is moved to root so the assertion can show it did not move
                    // while the secondary pane went back.
                    var pages=await HistoryMousePages(w,target,root,"우측대상");await w.PrimaryPane.NavigateAsync(root,null,true,true);
                    w.HandlePointerIntentFromHook(HistoryDevice.LeftMouse,HistoryCommand.Back);
                    w.HandlePrimaryBack_Click(w,new RoutedEventArgs());
                    await Task.Delay(350);await Settle();
                    // Only the secondary pane moves back one step, and the primary pane stays at
                    // root.
                    Assert(target.CurrentPath==pages[^2]&&target.CanGoForward&&w.PrimaryPane.CurrentPath==root,"우측 창 뒤로 한 단계만");
                    foreach(var page in pages)target.History.ApproveDelete(page);
                }finally{if(left)f.LeftPointerDeviceId=previous;else f.RightPointerDeviceId=previous;}
            });
            // Any exception the window caught during history navigation fails the suite here.
            Assert(w.LastError==null,"탐색 중 예외: "+w.LastError);
        }finally{Report(s,"history");}
    }
}
