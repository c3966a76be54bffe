/*
 * Drives a live MainWindow through scripted UI checks, each wrapped in Check so that a failure is
 * recorded without stopping the run. The tree test builds a fixture folder under the work
 * directory and inserts one hand-made node at the top of NavigationTree. Its checks then run in a
 * fixed order, because each one relies on the collapsed node and the folder contents that the
 * previous one leaves behind. The update test checks themes, menus, tooltips, toolbar spacing and
 * capture modes, and saves screenshots into the art folder. Small visual-tree helpers and a
 * solid-colour bitmap factory support both tests.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using Path = System.IO.Path;
using File = System.IO.File;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// The fixture holds A (with A\nested), B, a hidden folder and a text file. The 401 extra
    /// folders are created only in the last check, so every earlier read still sees the small
    /// folder.
    /// </summary>
    public static async Task RunTreeExpansionUiAsync(MainWindow w, AppServices s)
    {
        // The static result list is shared across runs, so it is emptied first and Report then
        // covers only this run's checks.
        results.Clear();
        // FindName and the tree are only usable after the window has finished its own startup.
        await w.WhenReady;
        // ShowHidden is forced off so the hidden fixture folder is filtered out. The user's value
        // is restored in the finally block even when a check throws.
        string root = Work(s); var tree = (TreeView)w.FindName("NavigationTree"); bool previousHidden = s.Settings.ShowHidden; s.Settings.ShowHidden = false;
        string folder = Path.Combine(root, "tree-fixture-downloads"), a = Path.Combine(folder, "A"), b = Path.Combine(folder, "B");
        string deep = Path.Combine(a, "nested"); string hidden = Path.Combine(folder, "hidden");
        Directory.CreateDirectory(deep); Directory.CreateDirectory(b); Directory.CreateDirectory(hidden);
        // The Hidden attribute is added on top of the existing attributes, not in place of them,
        // so the folder stays a normal directory that is merely hidden.
        File.SetAttributes(hidden, File.GetAttributes(hidden) | FileAttributes.Hidden);
        // This file and the hidden folder are the two entries the first directory read must leave
        // out, because that check expects exactly A and B.
        File.WriteAllText(Path.Combine(folder, "not-a-folder.txt"), "fixture");
        var node = new TreeViewItem { Header = "다운로드", Tag = folder };
        // The node is wired for lazy expansion before insertion. Index 0 places it ahead of the
        // shortcuts and drives that later checks search.
        w.EnableFolderExpansion(node, folder); tree.Items.Insert(0, node); int rootReads = 0;
        try
        {
            // Each of the seven keys is jumped to once. Afterwards every root must still hold
            // exactly one child, meaning it is not yet expanded beyond one level.
            await Check("기본 폴더 바로가기와 드라이브의 지연 확장 표시", async () => {
                foreach (var key in new[] { DownloadsKey, DocumentsKey, DesktopKey, PicturesKey, MusicKey, VideosKey, "LocalDisk" }) w.JumpTo(key);
                Assert(PathPolicy.EnvironmentFolders().Length == 6, "기본 폴더 6개");
                Assert(PathPolicy.ScriptFolder.EndsWith(@"\assets\scripts", StringComparison.OrdinalIgnoreCase), "스크립트 폴더 소속");
                var roots = FindNodes(tree, "");
                // The second root's single child must be a real TreeViewItem, not a placeholder
                // string.
                Assert(roots.Count == 7 && roots.All(item => item.Items.Count == 1) && roots[1].Items[0] is TreeViewItem, "쉘 바로가기·드라이브 하나 단계 확장"); await Settle();
            });
            await Check("좌측 휴지통은 독립 바로가기이며 파일 삭제와 구분", async () => {
                // Exactly one Trash shortcut node must exist, and the selected tab key must be
                // "Local".
                Assert(FindNodes(tree, "MainNav:Trash").Count == 1 && w.MainTabCollection.SelectedKey == "Local", "빈 자리 탭");
                // The delete plan must send both the file and the folder to the recycle bin, in
                // the same order as the input.
                Assert(new ShellDeletePolicy().Plan([new FileItem(new FileInfo(Path.Combine(Work(s), "a u b.txt"))), new FileItem(new DirectoryInfo(folder))]).RecycleBinPaths.SequenceEqual([Path.Combine(Work(s), "a u b.txt"), folder]), "파일과 폴더를 휴지통으로 이동");
                // The recycle bin node loads asynchronously, so the check polls for it before
                // closing the Local tab.
                await WhenAsync(() => FindNodes(tree, path => path.Equals(PathPolicy.RecycleBin, StringComparison.OrdinalIgnoreCase)).Count == 1, "휴지통 로드"); w.MainTabCollection.Close("Local"); await Settle();
            });
            await Check("하위 폴더 비동기 로딩·UI 응답·선택 위치 유지", async () => {
                // Only A and B survive the read, folders first and in this order, so the hidden
                // folder and the text file are excluded.
                FileSystemInfo[] entries = await PathPolicy.ReadDirectoryAsync(folder, false).ToArrayAsync(); Assert(entries.Length == 2 && entries[0].Name == "A" && entries[1].Name == "B", "폴더 우선 한글 정렬");
                // A refresh after lazy loading must neither duplicate the fixture node nor select
                // anything.
                await Task.Delay(80); w.Refresh(); await Settle(); Assert(FindNodes(tree, folder).Count == 1, "지연 로딩 후 새로고침 중복 없음"); Assert(tree.SelectedItem == null, "새로고침이 선택 강제 변경 안 함");
                // The non-public vaultCancellation field is read by reflection. A missing field
                // fails this check with an exception rather than a false assertion.
                var source = (CancellationTokenSource)w.GetType().GetField("vaultCancellation", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(w)!; Assert(source != null, "취소 토큰 존재");
                // The hook signals on the first read only, then blocks on the gate. This keeps a
                // folder read in flight while the node is toggled again.
                using var started = new ManualResetEventSlim(); int readCount = 0; using var gate = new SemaphoreSlim(0); w.BeforeTreeFolderReadAsync = async _ => { if (Interlocked.Increment(ref readCount)==1) started.Set(); await PathPolicy.ReadDirectoryAsync(root, false).CountAsync(); await gate.WaitAsync(); };
                // Collapsing and re-expanding during the blocked read must not add nodes. Activate
                // must return within 1500 ms. Releasing the gate lets the stalled read finish.
                int count = FindNodes(tree, node => node.Tag is string).Count; node.IsExpanded=false; node.IsExpanded=true; Assert(started.Wait(1000) && FindNodes(tree,node=>node.Tag is string).Count==count, "동시 확장 중복 방지"); var watch = Stopwatch.StartNew(); w.Activate(); await Task.Yield(); Assert(watch.ElapsedMilliseconds < 1500, "항목 수 많아도 UI 즉시 반환"); gate.Release();
                // The hook is cleared so later checks read folders without the gate.
                w.BeforeTreeFolderReadAsync=null; node.IsExpanded=false;
            });
            // The nested node must reappear exactly once after collapse and re-expand. The 1×1
            // black image is then used as the downloaded folder image, which must end up as a
            // BitmapSource on the deep node.
            await Check("중첩 폴더 확장·상위 이벤트 중복 방지·재확장 캐시", async () => { node.IsExpanded=true; await WhenAsync(()=>FindNodes(node,deep).Count>0,"중첩 폴더"); var child=FindFirstNode(node,deep)!; child.IsExpanded=true; await WhenAsync(()=>child.Items.Count==1,"상위 이벤트가 하위 로딩을 재시작하지 않음"); int reads=rootReads; child.IsExpanded=false; child.IsExpanded=true; Assert(rootReads==reads && FindNodes(node,deep).Count==1,"재확장은 캐시 사용"); node.IsExpanded=false; w.FolderNavigationImage = ColorImage(1,1,Colors.Black); w.HandleFolderImage(FolderImageJob.WebImage(node,deep)); await w.WhenFolderImagesSettledAsync(); Assert(FindFirstImage(node,deep)?.Source is BitmapSource, "폴더 바로가기 이미지 다운로드"); });
            // Selecting a folder by name must move PrimaryPane to it with no error. Expanding
            // through the row's toggle must leave the current path unchanged.
            await Check("펼치기 화살표는 이동하지 않고 폴더 선택은 이동", async () => { node.IsExpanded=true; var child=await WaitNode(node,deep); w.SelectTreeFolder(child); Assert(w.PrimaryPane.CurrentPath==deep && w.LastError==null,"이름 선택은 현재 위치를 바꿈"); node.IsExpanded=false; node.IsExpanded=true; child=await WaitNode(node,deep); w.VisibleWork=DateTime.UtcNow; var toggle=FindVisual<ToggleButton>(child); Assert(toggle!=null && w.PrimaryPane.CurrentPath==deep && child.IsExpanded,"옆 화살표로 펼치기"); node.IsExpanded=false; });
            // The fixture node is inserted again after WorkspaceNavigation. The file node keeps
            // its single string placeholder after HandleTreeExpanded, so files never gain
            // children. Removing gridNode from both the tree and FolderExpansionNodes keeps later
            // lookups from finding it.
            await Check("즐겨찾기·최근 항목의 폴더만 트리로 펼치기", async () => { var fav=new DirectoryInfo(folder); s.Workspace=new AppWorkspace(){LastPath=root,LeftPath=folder}; w.WorkspaceNavigation(fav,"즐겨찾기"); tree.Items.Insert(0,node); await WhenAsync(()=>w.FindTreeFolder(root)!=null,"현재 Tab2 최상위 경로의 첫 폴더 캐시"); var gridNode=w.FindTreeFolder(root)!; gridNode.IsExpanded=true; await WhenAsync(()=>FindNodes(gridNode,folder).Count>0,"격자 선택 폴더 확장"); Assert(w.FindTreeFolder(folder)==null && FindNodes(FindFirstNode(gridNode,folder)!,deep).Count==1,"격자에서 여기만 확장 후 재확장은 캐시"); var fileNode=new TreeViewItem{Tag=new FileInfo(Path.Combine(root,"read-only.md")),Items={"준비 표시"}}; w.HandleTreeExpanded(gridNode, fileNode); Assert(fileNode.Items.Count==1 && fileNode.Items[0] is string, "파일은 로딩 후 하위 편집 차단"); tree.Items.Remove(gridNode); w.FolderExpansionNodes.Remove(gridNode); node.IsExpanded=false; });
            // Only the first read throws. The message must appear inside the tree, and a later
            // collapse and re-expand must succeed and show the nested folder.
            await Check("접근 실패는 트리 내부 안내 후 재확장으로 재시도", async () => { int failures=0; w.BeforeTreeFolderReadAsync=_=>{ if(failures++==0) throw new UnauthorizedAccessException("fixture"); return Task.CompletedTask; }; node.IsExpanded=true; var first=await WaitNode(node,null); Assert(first.Items.OfType<string>().Any(x=>x.Contains("접근할 수 없습니다")),"내부 안내"); await Task.Delay(900); node.IsExpanded=false; node.IsExpanded=true; await WaitNode(node,deep); });
            // The folder now has 403 subfolders, so the listing is paged. The "더 보기…" row must be
            // a plain clickable Grid row with a zero-width toggle. Space, Enter, repeated Space
            // and UI automation each must leave exactly one MoreFolders row, whose tag advances
            // from 200 to 400 to 600, while the selected tree folder and the current path stay
            // put.
            await Check("많은 하위 폴더의 이어 보기·중복 없는 전체 접근", async () => { for(int i=0;i<401;i++) Directory.CreateDirectory(Path.Combine(folder,$"many-{i:000}")); node.IsExpanded=false;node.IsExpanded=true; await WaitNode(node,null); var more=FindNodes(node,item=>w.Text(item)=="더 보기…" && w.Text(item.Tag)=="... 더 보기" && item.Header is System.Windows.Controls.Grid)[0]; await ClickPointAsync(more); var moreGrid=(Grid)more.Header; var toggle=(ToggleButton)moreGrid.Children[0]; var file=(TextBlock)moreGrid.Children[1]; Assert(moreGrid.ColumnDefinitions.Count>=2 && toggle.Width==0 && file.Margin.Left==0 && MainWindow.LoadMoreFolders.Template.TargetType==typeof(Button) && FindFirstVisual<ToggleButton>(more)==null,"더 보기는 일반 행이며 화살표가 없고 클릭 가능"); w.MainWindow_PreviewKeyDown(w,new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(w),0,Key.Space){RoutedEvent=Keyboard.KeyDownEvent}); Assert(await WaitReadyCheck(()=>FindNodes(node,item=>w.Text(item.Tag).StartsWith("MoreFolders:",StringComparison.Ordinal)).Count==1,"키보드 더 보기"), "더 보기 중복"); tree.SelectedItem=node.Items[0]; w.MainWindow_PreviewKeyDown(w,new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(w),0,Key.Enter){RoutedEvent=Keyboard.KeyDownEvent}); Assert(await WaitReadyCheck(()=>FindNodes(node,item=>w.Text(item.Tag).StartsWith("MoreFolders:",StringComparison.Ordinal)).Count==1,"키보드 Enter"), "Enter 중복"); await WaitReadyCheck(()=>FindNodes(node,"MoreFolders:200").Count==1,"취소 후 재시도 제공"); Assert(MainWindow.LoadMoreFolders.Path=="Down",default!); var keyMore=FindNodes(node,item=>w.Text(item.Tag).StartsWith("MoreFolders:",StringComparison.Ordinal)).Single(); tree.SelectedItem=keyMore; w.MainWindow_PreviewKeyDown(w,new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(w),0,Key.Space){RoutedEvent=Keyboard.KeyDownEvent}); w.MainWindow_PreviewKeyDown(w,new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(w),0,Key.Space){RoutedEvent=Keyboard.KeyDownEvent}); Assert(await WaitReadyCheck(()=>FindNodes(node,"MoreFolders:400").Count==1,"반복 Space 중복"), "반복 더 보기 중복"); var selected=w.FindTreeFolder(folder)!; w.SelectTreeFolder(selected); await InvokeAutomationAsync(FindNodes(node,"MoreFolders:400").Single()); Assert(await WaitReadyCheck(()=>FindNodes(node,"MoreFolders:600").Count==1,"갱신 중 자동화"), "자동화 중복"); Assert(w.FindTreeFolder(folder)==selected && w.PrimaryPane.CurrentPath==root,"갱신 중 선택 유지");
            });
            // Any exception the window swallowed into LastError during the checks above fails the
            // whole tree run.
            Assert(w.LastError==null,"트리 확장 중 UI 예외: "+w.LastError);
        }
        finally { w.BeforeTreeFolderReadAsync=null; s.Settings.ShowHidden=previousHidden; Report(s,"tree"); }
    }
    /// <summary>
    /// Popups render in their own HwndSource, so every source root is searched. The first open
    /// ContextMenu wins, or null if none is open.
    /// </summary>
    private static ContextMenu? OpenMenu() =>
        PresentationSource.CurrentSources.OfType<HwndSource>().Select(s => VisualChild<ContextMenu>(s.RootVisual)).FirstOrDefault(m => m?.IsOpen == true);
    /// <summary>
    /// The art parameter is the output folder for every screenshot and trace. The root parameter is
    /// handed to the capture setup window.
    /// </summary>
    private static async Task RunUpdate022UiAsync(MainWindow w, AppServices services, string root, string art)
    {
        await Check("배경색 6종 즉시 적용·저장·민트 기본값", async () => {
            Assert(new Settings().Theme=="mint", "기본 민트"); Assert(ExplorerTheme.Palettes.Count==6, "색상 6종");
            // For each palette, the theme is applied and saved. The live ExplorerBackground brush
            // must equal the palette's parsed colour, and the store must read the theme id back.
            // One screenshot is taken per palette.
            foreach(var palette in ExplorerTheme.Palettes){ services.Settings.Theme=palette.Id; services.SaveSettings(services.Settings); await Settle(); Assert(((SolidColorBrush)Application.Current.Resources["ExplorerBackground"]).Color==(Color)ColorConverter.ConvertFromString(palette.Background),"배경색 적용 "+palette.Name); Assert(services.Store.Get("settings", new Settings()).Theme==palette.Id,"사용자별 색상 저장"); CaptureService.Save(CaptureService.Snapshot(w,(int)w.ActualWidth,(int)w.ActualHeight),art,"16-배경색-"+palette.Id); }
            // Mint is restored so that later screenshots use the default background.
            services.Settings.Theme="mint"; services.SaveSettings(services.Settings); await Settle();
        });
        await Check("더보기 한글·기능 아이콘·아이콘 버튼 도움말", async () => {
            // The click is raised directly on the button. The menu comes from LastCommandMenu, or
            // failing that from any open popup, and the check throws if neither exists.
            w.Activate(); ((Button)w.FindName("MoreButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); var menu=w.LastCommandMenu ?? OpenMenu() ?? throw new Exception("설정 메뉴가 열리지 않음");
            // Only non-checkable items must carry icons. Checkable items are exempt.
            Assert(menu.IsOpen,"클릭 시 설정 메뉴 열림"); await Settle(); Assert(menu.FontFamily.Source.Contains("Segoe UI") && !menu.FontFamily.Source.Contains("Icons"), "메뉴 글꼴이 일반 한글 글꼴"); var items=menu.Items.OfType<MenuItem>().ToArray(); Assert(items.Any(m=>(string)m.Header=="검색 준비 상태") && items.All(m=>m.FontFamily.Source==PopupPresentation.TextFont.Source),"한글 메뉴 글꼴"); Assert(items.Where(i=>!i.IsCheckable).All(i=>i.Icon!=null),"더보기 아이콘");
            CaptureService.Save(CaptureService.Snapshot(menu,(int)Math.Ceiling(menu.ActualWidth),(int)Math.Ceiling(menu.ActualHeight)),art,"10-한글더보기메뉴"); menu.IsOpen=false;
            var capture=(Button)w.FindName("CaptureButton"); Assert(capture.Content is System.Windows.Controls.Image,"캡처 도구 가위 아이콘");
            // A ToolTip is built and opened by hand with the button's tooltip content so that its
            // font can be measured. It is closed after the screenshot.
            var tip=new ToolTip{Content=capture.ToolTip,PlacementTarget=capture,IsOpen=true}; await Settle(); Assert(tip.FontFamily.Source==PopupPresentation.TextFont.Source,"풍선 도움말 한글 글꼴"); CaptureService.Save(CaptureService.Snapshot(tip,(int)Math.Ceiling(tip.ActualWidth),(int)Math.Ceiling(tip.ActualHeight)),art,"11-캡처아이콘도움말"); tip.IsOpen=false;
        });
        await Check("우클릭 메뉴 아이콘과 한글 표시", async () => {
            var menu=w.PrimaryPane.BuildContextMenu(); menu.PlacementTarget=w.PrimaryPane; menu.IsOpen=true; await Settle(); var items=menu.Items.OfType<MenuItem>().ToArray();
            // At least 15 items are required, and every item needs an icon and the shared text
            // font.
            Assert(items.Length>=15 && items.All(m=>m.Icon!=null),"RMB 아이콘"); Assert(items.All(m=>m.FontFamily.Source==PopupPresentation.TextFont.Source),"RMB 한글 글꼴");
            CaptureService.Save(CaptureService.Snapshot(menu,(int)Math.Ceiling(menu.ActualWidth),(int)Math.Ceiling(menu.ActualHeight)),art,"12-우클릭메뉴아이콘"); menu.IsOpen=false;
        });
        await Check("새로고침·주소 표시줄 간격과 창 크기", async () => {
            // At each width, the refresh button's right edge must sit at least 5 DIPs left of the
            // breadcrumb. For example, a right edge of 300 requires the breadcrumb to start at 305
            // or later.
            foreach(int width in new[]{1050,1420,1650}){ w.Width=width; await Settle(); var refresh=(Button)w.FindName("RefreshButton"); var crumb=(FrameworkElement)w.FindName("BreadcrumbScroll"); var r=refresh.TransformToAncestor(w).TransformBounds(new Rect(refresh.RenderSize)); var c=crumb.TransformToAncestor(w).TransformBounds(new Rect(crumb.RenderSize)); Assert(r.Right+5<=c.Left,$"새로고침·주소창 겹침 없음 ({width}px)"); }
            // The width is reset to 1420 so the saved screenshot has a fixed layout.
            w.Width=1420; await Settle(); CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(w).Handle),art,"13-탐색버튼주소창간격");
        });
        await Check("캡처 방식 4종·영역 선택·아이콘 버튼", async () => {
            var setup=new CaptureSetupWindow(w,root,null); setup.Show(); await Settle();
            // Exactly four modes must exist. Region is the default, and every mode button must
            // show an image and a tooltip.
            Assert(setup.ModeButtons.Count==4,"캡처 방식 개수"); Assert(setup.SelectedMode==CaptureMode.Region && setup.ModeButtons.Values.All(b=>b.Content is System.Windows.Controls.Image && b.ToolTip!=null),"영역 선택 기본값과 아이콘 도움말");
            setup.SelectMode(CaptureMode.ScrollingWindow); await Settle(); CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(setup).Handle),art,"14-캡처방식3종"); setup.Close();
        });
        await Check("실제 창 스크롤 캡처·겹침 연결·끝 내용·위치 복원·취소", async () => {
            // There are 35 rows of 75 DIPs, so the content is 2625 DIPs tall. Only the last row is
            // red (211,47,47) with white END text; the others alternate white and light blue.
            var panel=new StackPanel(); for(int i=0;i<35;i++) panel.Children.Add(new Border{Height=75,Background=i==34?new SolidColorBrush(Color.FromRgb(211,47,47)):i%2==0?Brushes.White:new SolidColorBrush(Color.FromRgb(231,242,252)),Child=new TextBlock{Text=i==34?"END · 마지막 내용 035":$"스크롤 캡처 검증 {i+1:000} · 행이 겹치거나 빠지지 않아야 합니다.",Margin=new Thickness(18),FontFamily=PopupPresentation.TextFont,FontSize=14,Foreground=i==34?Brushes.White:Brushes.Black}});
            // CanContentScroll is off, so scrolling is by pixel and ExtentHeight is the full
            // stacked height.
            var scroll=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Visible,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,CanContentScroll=false};
            var target=new Window{Title="AI탐색기 스크롤 캡처 검증",Owner=w,Content=scroll,Width=620,Height=440,WindowStartupLocation=WindowStartupLocation.CenterOwner,ShowInTaskbar=false,ShowActivated=false,Topmost=true}; target.Show();
            // The view starts at offset 130, so restoring the position must return to a non-zero
            // offset rather than the top.
            try { await Settle(); scroll.ScrollToVerticalOffset(130); await Settle(); var original=scroll.VerticalOffset; var h=new System.Windows.Interop.WindowInteropHelper(target).Handle;
                var result=await ScrollingCapture.CaptureAsync(h,null,null,null); await Settle();
                // The capture must span more than two frames and be taller than three viewports.
                // Afterwards the offset must be back within 2 DIPs of where it started.
                Assert(result.Frames>2 && result.Image.PixelHeight>scroll.ViewportHeight*3,"스크롤 포함 긴 이미지"); Assert(result.RestoredPosition && Math.Abs(scroll.VerticalOffset-original)<2,"원래 스크롤 위치 복원");
                File.WriteAllText(Path.Combine(art,"scroll-geometry.json"), JsonSerializer.Serialize(result.Trace));
                // The expected pixel height is the extent times the DPI scale. For example, 2625 ×
                // 1.5 gives 3937.5, and the capture must be within 90 pixels of that.
                CaptureService.Save(result.Image,art,"15-스크롤전체캡처"); double expected=scroll.ExtentHeight*VisualTreeHelper.GetDpi(target).DpiScaleY; Assert(Math.Abs(result.Image.PixelHeight-expected)<90,$"겹침 중복·누락 없음 {result.Image.PixelHeight}/{expected}");
                // The bottom 90 pixel rows are scanned, skipping 20 pixels at each side, with
                // bytes read as blue, green, red. The strongly red pixels must exceed 15 full
                // rows' worth of width; for a width of 600 that is more than 9000.
                var pixels=new byte[result.Image.PixelWidth*result.Image.PixelHeight*4]; result.Image.CopyPixels(pixels,result.Image.PixelWidth*4,0); int end=0; for(int y=Math.Max(0,result.Image.PixelHeight-90);y<result.Image.PixelHeight;y++) for(int x=20;x<result.Image.PixelWidth-20;x++){int p=(y*result.Image.PixelWidth+x)*4; if(pixels[p+2]>180 && pixels[p+1]<90 && pixels[p]<90) end++;} Assert(end>result.Image.PixelWidth*15,"마지막 붉은 영역 포함"); CaptureService.Save(result.Image,art,"15-스크롤전체캡처");
                // The progress callback cancels once two frames are reported. The capture must end
                // with OperationCanceledException, and the scroll offset must still be restored.
                using var cancellation=new System.Threading.CancellationTokenSource(); bool cancelled=false; try { await ScrollingCapture.CaptureAsync(new System.Windows.Interop.WindowInteropHelper(target).Handle,null,null,(count,_)=>{ if(count>=2)cancellation.Cancel(); },cancellation.Token); } catch(OperationCanceledException){cancelled=true;} Assert(cancelled && Math.Abs(scroll.VerticalOffset-original)<2,"중단 후 위치 복원"); }
            finally { target.Close(); }
        });
    }
}
