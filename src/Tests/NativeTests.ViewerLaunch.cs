/*
 * Runs UI checks against a live main window and its document preview pane, asserting on visible
 * state and shared icon objects. The icon checks compare ImageSource references with ==, which for
 * ImageSource is reference equality, so they pass only when the toolbar and the popup menus hand
 * out the same instance. The conversion and launch checks put a resolver or launcher override on
 * the window and hold it on a gate. They release the gate in a finally block, close leftover
 * viewer windows, wait for pending opens and clear the override, so each check leaves the window
 * as it found it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// Records one anonymous entry per child currently in the tile panel, so only realized cards
    /// appear. Positions come from TranslatePoint of the origin into the panel, so they are
    /// panel-relative. A card with no TextBlock or Image yields null fields rather than throwing.
    /// </summary>
    public static object[] VirtualSnapshot(MainWindow w){
        var panel=w.FindName("TilePanel") as Views.VirtualizingTilePanel;
        Assert(panel!=null,"타일 패널");
        var cards=Enumerable.Range(0,panel.Children.Count).Select(i=>{
            var card=(FrameworkElement)VisualTreeHelper.GetChild(panel,i);
            var text=VisualChild<TextBlock>(card);var image=VisualChild<Image>(card);
            return new{item=card.DataContext?.ToString(),card.ActualWidth,card.ActualHeight,position=card.TranslatePoint(new Point(),panel),label=text?.Text,labelSize=text?.RenderSize,labelPosition=text?.TranslatePoint(new Point(),panel),foreground=text?.Foreground?.ToString(),isVisible=text?.IsVisible,opacity=text?.Opacity,image=image?.RenderSize,imagePosition=image?.TranslatePoint(new Point(),panel),source=image?.Source?.ToString()};});
        return cards.ToArray();
    }

    internal static Task MenuIconsFollowToolbar(MainWindow w)
    {
        // Each pair links a toolbar button name to the header its menu item carries. The check
        // needs both icons to share one Source object, not just look alike.
        foreach(var (name,header) in new[]{("CutButton","잘라내기"),("CopyButton","복사"),("PasteButton","붙여넣기"),("RenameButton","이름 바꾸기"),("DeleteButton","삭제"),("ShareButton","공유…"),("OpenWithButton","연결 프로그램"),("FavoriteButton","즐겨찾기 추가/해제"),("TagButton","태그 관리"),("CleanupButton","파일 정리..."),("CompressButton","압축하기..."),("ExtractButton","압축 풀기..."),("CompareButton","좌우 폴더 보기"),("SwapPanesButton","좌우 창 바꾸기"),("CopyAcrossButton","선택 항목을 반대편에 복사"),("MoveAcrossButton","선택 항목을 반대편으로 이동"),("WorkspaceOpenButton","작업 환경 열기"),("IndexButton","본문 검색 준비"),("CaptureButton","화면 캡처")}){
            // The cast assumes every listed button's Content is an Image; any other content throws
            // InvalidCastException.
            var toolbar=(Image)((Button)w.FindName(name)).Content;
            var item=new MenuItem{Header=header};
            PopupPresentation.Decorate(item,header);
            var icon=item.Icon as Image;
            Assert(icon!=null&&icon.Source==toolbar.Source,name+" 메뉴 아이콘 불일치");
        }
        var more=new MenuItem{Header="추가작업"};
        var copy=new MenuItem{Header="복사"};
        more.Items.Add(copy);
        // Only the parent is decorated here, so the child's icon can only come from Decorate
        // walking the parent's Items.
        PopupPresentation.Decorate(more,"more");
        var child=copy.Icon as Image;
        Assert(child!=null&&child.Source==ToolbarIconFactory.Create("copy").Source,"하위 메뉴 공유");
        // An item that already carries its own Image must keep that exact object after Decorate.
        var native=new Image{Tag="native-app",Source=ToolbarIconFactory.Create("open").Source};
        var external=new MenuItem{Header="외부 앱",Icon=native};
        PopupPresentation.Decorate(external,"외부 앱");
        Assert(external.Icon==native,"Windows/연결앱의 고유 아이콘 유지");
        var renamed=new MenuItem{Header="실제 연결 앱 이름"};
        // The first call uses the command key and the second a display title; the icon chosen by
        // the first call must survive the second.
        PopupPresentation.Decorate(renamed,"openwith");
        PopupPresentation.Decorate(renamed,"실제 연결 앱 이름");
        var kept=renamed.Icon as Image;
        Assert(kept!=null&&kept.Source==ToolbarIconFactory.Create("openwith").Source,"동적 제목에서도 원래 명령의 아이콘 유지");
        Assert(PopupPresentation.SnippingIcon().Source==ToolbarIconFactory.Create("capture").Source,"캡처 버튼 공유");
        return Task.CompletedTask;
    }

    internal static Task ThemeIconsShared(MainWindow w,AppServices s)
    {
        // The current theme is kept so the finally block can restore it even when an assertion
        // throws mid-loop.
        string theme=s.Settings.Theme;
        try{
            foreach(ExplorerPalette palette in ExplorerTheme.Palettes){
                s.Settings.Theme=palette.Id;
                // The theme changes through a settings save, and the button image is read again
                // after each save rather than cached.
                s.SaveSettings(s.Settings);
                var button=(Image)((Button)w.FindName("CopyButton")).Content;
                var menu=(Image)PopupPresentation.Icon("복사");
                // Besides sharing one instance, the source must be frozen, which WPF requires
                // before a Freezable can be used across threads.
                Assert(button.Source==menu.Source&&button.Source.IsFrozen,palette.Name+" 공통 아이콘");
                // Makes sure the factory does not return one source for every command, which would
                // let the equality checks pass trivially.
                Assert(button.Source!=ToolbarIconFactory.Create("delete").Source,"명령 구분 유지");
            }
        }finally{
            s.Settings.Theme=theme;
            s.SaveSettings(s.Settings);
        }
        return Task.CompletedTask;
    }

    internal static async Task ToolbarToolsDoNotOverlap(MainWindow w,AppServices s)
    {
        // Two window widths at a fixed height of 800.
        foreach(double width in new[]{1050d,1450d}){
            w.Width=width;
            w.Height=800d;
            await Settle();
            // Only neighbours in this order are compared, so the list must follow the on-screen
            // order; non-adjacent pairs are never checked.
            var tools=new[]{"CompareButton","SwapPanesButton","CopyAcrossButton","MoveAcrossButton","PreviewToggle"}.Select(n=>(FrameworkElement)w.FindName(n)).ToArray();
            for(int i=0;i<tools.Length-1;i++){
                // Maps each element's own bounds into window coordinates so that two siblings can
                // be compared. WPF's Rect.IntersectsWith also counts edges that only touch, so the
                // buttons need a real gap.
                Rect current=tools[i].TransformToAncestor(w).TransformBounds(new Rect(tools[i].RenderSize));
                Rect next=tools[i+1].TransformToAncestor(w).TransformBounds(new Rect(tools[i+1].RenderSize));
                // The message carries the width and the pair index; for example "1050/2" means
                // CopyAcrossButton met MoveAcrossButton at width 1050.
                Assert(!current.IntersectsWith(next),"도구 겹침:"+width.ToString()+"/"+i.ToString());
            }
        }
        Shot028(w,s,"029-상단-공통아이콘");
    }

    internal static async Task ConversionShowsLoadingWindow(MainWindow w,AppServices s,string root,string pdf)
    {
        string path=Path.Combine(root,"delayed-conversion.hwp");
        File.WriteAllText(path,"fixture");
        FileEntry entry=s.Files.Entry(path);
        // Asynchronous continuations stop TrySetResult from running the resolver's continuation
        // inline on the test's own thread.
        var release=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        int resolutions=0;
        // The resolver counts each call and then waits for the gate, and the token can end that
        // wait early.
        w.DocumentPathResolverOverride=async(_,token)=>{Interlocked.Increment(ref resolutions);await release.Task.WaitAsync(token);return pdf;};
        Task? open=null;
        try{
            open=w.OpenEntryAsync(entry);
            await Task.Delay(120);
            var window=Application.Current.Windows.OfType<PdfWindow>().Single(v=>v.Title==entry.Name);
            // Gives the open 120 ms to show the viewer; the window must be visible and loading
            // while the open task is still pending.
            Assert(window.IsVisible&&window.IsLoading&&!open.IsCompleted,"변환 완료 전에 로딩 창 표시");
            // A second open of the same entry, made while the first is still pending, must return
            // without calling the resolver again or adding a window.
            await w.OpenEntryAsync(entry);
            Assert(resolutions==1&&Application.Current.Windows.OfType<PdfWindow>().Count(v=>v.Title==entry.Name)==1,"동일 요청은 기존 창 활성화");
            int heartbeat=0;
            // Awaiting an Input-priority dispatcher item proves the UI thread still handles
            // messages while the conversion is blocked.
            await w.Dispatcher.InvokeAsync(()=>heartbeat++,DispatcherPriority.Input);
            Assert(heartbeat==1,"로딩 중 UI 메시지 처리");
            release.TrySetResult(true);
            await open.WaitAsync(TimeSpan.FromSeconds(12));
            Assert(await window.WhenReady&&window.Viewer.IsRendered,"변환 후 한 번의 전용 뷰어 로딩");
            window.Close();
        }finally{
            // Setting the result again does nothing if it was already set. It makes sure the
            // pending open can end before the override is cleared.
            release.TrySetResult(true);
            foreach(var t in Application.Current.Windows.OfType<PdfWindow>().Where(v=>v.Title==entry.Name).ToArray())t.Close();
            if(open!=null)await open.WaitAsync(TimeSpan.FromSeconds(12));
            w.DocumentPathResolverOverride=null;
        }
    }

    internal static async Task ClosingCancelsConversion(MainWindow w,AppServices s,string root,string pdf)
    {
        string path=Path.Combine(root,"cancel-conversion.hwp");
        File.WriteAllText(path,"fixture");
        FileEntry entry=s.Files.Entry(path);
        CancellationToken captured=default;
        // The resolver waits forever, so only cancelling the token it captured can end the open.
        w.DocumentPathResolverOverride=async(_,token)=>{captured=token;await Task.Delay(Timeout.Infinite,token);return pdf;};
        try{
            Task open=w.OpenEntryAsync(entry);
            await Task.Delay(100);
            var window=Application.Current.Windows.OfType<PdfWindow>().Single(v=>v.Title==entry.Name);
            Assert(window.IsLoading,"취소 전 로딩 상태");
            window.Close();
            // Closing the window must end the open within 2 s, cancel the captured token and make
            // WhenReady yield false.
            await open.WaitAsync(TimeSpan.FromSeconds(2));
            Assert(captured.IsCancellationRequested&&!await window.WhenReady,"닫기로 변환 토큰 취소·대기 종료");
        }finally{
            foreach(var t in Application.Current.Windows.OfType<PdfWindow>().Where(v=>v.Title==entry.Name).ToArray())t.Close();
            w.DocumentPathResolverOverride=null;
        }
    }

    internal static async Task AssociatedLaunchOnSeparateSta(MainWindow w,AppServices s,string root)
    {
        string path=Path.Combine(root,"associated-launch.txt");
        File.WriteAllText(path,"fixture");
        FileEntry entry=s.Files.Entry(path);
        // A blocking event is used because the callback runs synchronously on the launch thread.
        // The finally block sets it before the using disposes it.
        using var release=new ManualResetEventSlim(false);
        var started=new TaskCompletionSource<(int Thread,ApartmentState Apartment)>(TaskCreationOptions.RunContinuationsAsynchronously);
        int launches=0;
        // The callback counts launches, records its thread and apartment, and then blocks. If it
        // is not released within 8 s, it throws TimeoutException.
        w.AssociatedFileLauncherOverride=p=>ShellInterop.OpenOnStaAsync(p,_=>{
            Interlocked.Increment(ref launches);
            started.TrySetResult((Environment.CurrentManagedThreadId,Thread.CurrentThread.GetApartmentState()));
            if(!release.Wait(TimeSpan.FromSeconds(8)))throw new TimeoutException("fixture release");
        });
        Task? first=null;
        Task? second=null;
        try{
            first=w.OpenEntryAsync(entry);
            // The second open is issued only after the first launch has started, so it arrives
            // while that launch is blocked.
            var launch=await started.Task.WaitAsync(TimeSpan.FromSeconds(3));
            second=w.OpenEntryAsync(entry);
            Assert(launch.Apartment==ApartmentState.STA&&launch.Thread!=w.Dispatcher.Thread.ManagedThreadId,"UI와 별도 STA에서 ShellExecute 실행");
            int heartbeat=0;
            await w.Dispatcher.InvokeAsync(()=>heartbeat++,DispatcherPriority.Input);
            // The progress window is looked up only after 550 ms, and Single needs exactly one
            // window whose title starts with that prefix.
            await Task.Delay(550);
            var progress=Application.Current.Windows.OfType<TaskProgressWindow>().Single(v=>v.Title.StartsWith("기본 앱 열기 대기",StringComparison.Ordinal));
            // launches==1 shows the second open joined the first instead of launching again. Both
            // tasks must still be pending while the launch is blocked.
            Assert(heartbeat==1&&launches==1&&progress.IsVisible&&!first.IsCompleted&&!second.IsCompleted,"느린 외부 앱 대기 중 응답·중복 억제·진행 표시");
            // After the request has gone to the shell, no visible button whose content is 중단 may
            // be offered.
            Assert(!TodoVisual<Button>(progress).Any(b=>object.Equals(b.Content,"중단")&&b.IsVisible),"이미 전달한 외부 실행에 중단을 약속하지 않음");
            release.Set();
            await Task.WhenAll(first,second).WaitAsync(TimeSpan.FromSeconds(3));
            Assert(progress.Completed,"실행 요청 완료 후 대기 창 정리");
        }finally{
            release.Set();
            if(first!=null)await first.WaitAsync(TimeSpan.FromSeconds(3));
            if(second!=null)await second.WaitAsync(TimeSpan.FromSeconds(3));
            w.AssociatedFileLauncherOverride=null;
        }
    }

    /// <summary>
    /// The sidebar preview is set up first; opening the same entry must carry its page and zoom
    /// into the viewer window.
    /// </summary>
    internal static async Task PreparedViewerKeepsState(MainWindow w,AppServices s,string pdf)
    {
        FileEntry entry=s.Files.Entry(pdf);
        await w.DocumentPreview.ShowAsync(entry,null,null);
        // Go(1) is expected to show as PageNumber 2, and SetZoom(0.75) as a ZoomPercent of 75
        // within 1.
        w.DocumentPreview.PdfView.Go(1);
        w.DocumentPreview.PdfView.SetZoom(0.75);
        await w.DocumentPreview.PdfView.RenderAsync();
        int resolutions=0;
        // The counter goes up before the throw, so even a swallowed exception leaves resolutions
        // at 1 and fails the check.
        w.DocumentPathResolverOverride=(_,_)=>{resolutions++;throw new Exception("prepared viewer must not resolve");};
        try{
            await w.OpenEntryAsync(entry).WaitAsync(TimeSpan.FromSeconds(12));
            var window=Application.Current.Windows.OfType<PdfWindow>().Single(v=>v.Title==entry.Name);
            Assert(resolutions==0&&window.Viewer.PageNumber==2&&Math.Abs(window.Viewer.ZoomPercent-75d)<1d,"준비된 경로·페이지·배율 유지");
            Assert(w.DocumentPreview.PreviewReady&&w.DocumentPreview.PdfView.PageNumber==2,"사이드바 미리보기 유지");
            window.Close();
        }finally{
            foreach(var t in Application.Current.Windows.OfType<PdfWindow>().Where(v=>v.Title==entry.Name).ToArray())t.Close();
            w.DocumentPathResolverOverride=null;
        }
    }

    internal static async Task LockedUnsupportedPreview(MainWindow w,AppServices s,string root)
    {
        string path=Path.Combine(root,"unsupported-cad.fixturecad");
        File.WriteAllText(path,"fixture");
        FileEntry entry=s.Files.Entry(path);
        int viewed=0;
        // A named local function gives the same delegate for both subscribing and unsubscribing.
        void Viewed(string _)=>viewed++;
        // FileShare.None makes any other open of the file fail until this stream is disposed at
        // the end of the method.
        using var locked=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.None);
        w.DocumentPreview.FileViewed+=Viewed;
        try{
            // A non-default tab is selected before showing; the finally block puts tab 0 back.
            w.DocumentPreview.Tabs.SelectedIndex=1;
            var watch=Stopwatch.StartNew();
            await w.DocumentPreview.ShowAsync(entry,null,null);
            watch.Stop();
            // The preview must be ready within 1 s without raising FileViewed, even though the
            // file cannot be opened.
            Assert(w.DocumentPreview.PreviewReady&&viewed==0&&watch.Elapsed<TimeSpan.FromSeconds(1),"배타 잠금 파일에서도 불필요한 읽기·열람 기록 없음");
        }finally{
            w.DocumentPreview.FileViewed-=Viewed;
            w.DocumentPreview.Tabs.SelectedIndex=0;
        }
    }

    internal static async Task ChangedSourceUsesFreshCache(MainWindow w,AppServices s,string root)
    {
        string path=Path.Combine(root,"cached-source-change.hwp");
        File.WriteAllText(path,"old fixture");
        string originalCache=CachedPdfPath(s,path);
        // The entry is taken before the change, so its size and time go stale.
        FileEntry staleEntry=s.Files.Entry(path);
        await w.DocumentPreview.ShowAsync(staleEntry,null,null);
        Assert(w.DocumentPreview.PreviewReady,"기존 한글 캐시 준비");
        File.AppendAllText(path," updated");
        // Pushing the write time 2 s ahead makes sure it differs from the one recorded in
        // staleEntry.
        File.SetLastWriteTimeUtc(path,DateTime.UtcNow.AddSeconds(2d));
        string freshCache=CachedPdfPath(s,path);
        // The cache path must follow the file's current state, or the new one would equal the old.
        Assert(freshCache!=originalCache,"새 원본 지문");
        try{
            await w.OpenEntryAsync(staleEntry).WaitAsync(TimeSpan.FromSeconds(12));
            var window=Application.Current.Windows.OfType<PdfWindow>().Single(v=>v.Title==staleEntry.Name);
            Assert(window.Viewer.FilePath==freshCache,"오래된 목록 정보와 무관하게 현재 원본 캐시 선택");
            window.Close();
        }finally{
            foreach(var t in Application.Current.Windows.OfType<PdfWindow>().Where(v=>v.Title==staleEntry.Name).ToArray())t.Close();
        }
    }

    internal static async Task ReplacedSourceUsesFreshCache(MainWindow w,AppServices s,string root)
    {
        string path=Path.Combine(root,"cached-source-identity.hwp");
        // The original and the replacement are both 12 characters, so the size does not change.
        File.WriteAllText(path,"AAAAAAAAAAAA");
        string previousCache=CachedPdfPath(s,path);
        FileEntry staleEntry=s.Files.Entry(path);
        string previousFingerprint=DocumentService.Fingerprint(path);
        await w.DocumentPreview.ShowAsync(staleEntry,null,null);
        w.DocumentPreview.PdfView.Go(1);
        w.DocumentPreview.PdfView.SetZoom(0.8);
        await w.DocumentPreview.PdfView.RenderAsync();
        Assert(w.DocumentPreview.PreviewReady,"교체 전 한글 미리보기와 상태 준비");
        string replacement=path+".replacement";
        File.WriteAllText(replacement,"BBBBBBBBBBBB");
        // The stale entry's time is copied onto the replacement, and the assertion below confirms
        // it is still there after the overwriting move.
        File.SetLastWriteTimeUtc(replacement,staleEntry.ModifiedUtc);
        File.Move(replacement,path,true);
        var info=new FileInfo(path);
        // Confirms the setup: size and write time match the stale entry, and only
        // DocumentService.Fingerprint tells the two files apart.
        Assert(info.Length==staleEntry.Size&&info.LastWriteTimeUtc==staleEntry.ModifiedUtc&&DocumentService.Fingerprint(path)!=previousFingerprint,"크기·시각은 같고 실제 파일 identity만 달라진 합성 원본");
        string freshCache=CachedPdfPath(s,path);
        Assert(freshCache!=previousCache,"교체 원본의 새로운 캐시");
        try{
            await w.OpenEntryAsync(staleEntry).WaitAsync(TimeSpan.FromSeconds(12));
            var window=Application.Current.Windows.OfType<PdfWindow>().Single(v=>v.Title==staleEntry.Name);
            Assert(window.Viewer.FilePath==freshCache,"오래된 목록의 identity와 무관하게 현재 변환 캐시 선택");
            // Page 2 and zoom 80 must survive the viewer checking the current source again.
            Assert(window.Viewer.PageNumber==2&&Math.Abs(window.Viewer.ZoomPercent-80d)<1d,"현재 원본 경로를 재검증해도 준비된 페이지·확대 상태 유지");
            // The sidebar must still show the old cache path, which shows that opening the window
            // did not reload it.
            Assert(w.DocumentPreview.PreviewReady&&w.DocumentPreview.PdfView.FilePath==previousCache,"사이드바를 중복 로딩하지 않음");
            window.Close();
        }finally{
            foreach(var t in Application.Current.Windows.OfType<PdfWindow>().Where(v=>v.Title==staleEntry.Name).ToArray())t.Close();
        }
    }
}
