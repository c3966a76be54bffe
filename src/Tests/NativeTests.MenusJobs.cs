/*
 * Drives the main window end to end and checks what a user would see: file and folder-tree context
 * menus, command bar layout, text centring in list rows, job progress reporting, the
 * permanent-delete path and sharing. Most methods write a file into a folder from Folder028,
 * navigate the primary pane there and select the file before acting. Hooks on the pane, the window
 * and RecycleOperation swap app launching, share sending and native deletion for lambdas that
 * record their arguments. Each hook is set back to null in a finally block, so a failed assertion
 * does not leave it in place.
 */
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    sealed partial class MenuAndJobChecks{
 /// <summary>
 /// The file is selected before the menu is built, so the context menu is built with a selection.
 /// </summary>
 internal async Task OpenWithMenuAsync(){string folder=Folder028(s,"연결메뉴");string file=Path.Combine(folder,"예제.txt");File.WriteAllText(file,"합성 자료");await w.NavigateAsync(folder,w.PrimaryPane,true,true);await w.SelectPathAsync(file,w.PrimaryPane);
 // The override returns one fixed entry, so the submenu contents do not depend on what is
 // installed.
 var pane=w.PrimaryPane;pane.RecommendedAppsOverride=_=>Task.FromResult<IReadOnlyList<AssociatedApp>>(new[]{new AssociatedApp("synthetic-app","검증 연결 앱","",0)});
 // Path and id are joined with a pipe so that one string comparison checks both arguments.
 string? opened=null;w.AssociatedAppLauncher=(p,id)=>{opened=p+"|"+id;return Task.CompletedTask;};
 try{var menu=pane.BuildContextMenu();Assert(menu.Items.OfType<MenuItem>().Any(i=>Equals(i.Header,"공유…")&&i.IsEnabled)&&menu.Items.OfType<MenuItem>().Any(i=>Equals(i.Header,"Windows 확장 메뉴…")&&i.IsEnabled),"공유와Windows확장메뉴");
 // The callback returning true lets PopulateApps apply its results. Clicking the first entry
 // must hand the launcher the file path and the id "synthetic-app".
 var apps=new MenuItem();await pane.PopulateApps(apps,file,()=>true);Assert(apps.Items.OfType<MenuItem>().Any(i=>Equals(i.Header,"다른 앱 선택…")),"추천 앱과다른앱선택");(apps.Items[0] as MenuItem)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));await Settle();Assert(opened==file+"|synthetic-app","앱ID와원본경로전달");
 // The lookup now waits on a TaskCompletionSource and the callback returns false. The result is
 // released only after PopulateApps has started, which models a menu that closed while apps
 // were loading.
 var delayed=new TaskCompletionSource<IReadOnlyList<AssociatedApp>>();pane.RecommendedAppsOverride=_=>delayed.Task;var x=pane.PopulateApps(apps,file,()=>false);delayed.SetResult(Array.Empty<AssociatedApp>());await x;
 // On the same apps item, the late empty result must leave exactly one entry, and that entry must
 // be disabled.
 Assert(apps.Items.Count==1&&!(apps.Items[0] as MenuItem)!.IsEnabled,"닫힌메뉴에이전앱결과적용없음");
 // Tree menu items are matched by Tag rather than by Header.
 var tree=w.BuildTreeContextMenu(folder);Assert(tree.Items.OfType<MenuItem>().Any(i=>Equals(i.Tag,"windowsmenu"))&&tree.Items.OfType<MenuItem>().Any(i=>Equals(i.Tag,"share")),"좌측트리에도공유/Windows메뉴");
}finally{pane.RecommendedAppsOverride=null;w.AssociatedAppLauncher=null;}}
 /// <summary>
 /// Runs the real association lookup and shell parsing on a new file. Every id and name must be
 /// non-empty and ids unique ignoring case. ProbeSelectionAsync must count one item for one path,
 /// and the unchanged file content shows nothing wrote to it.
 /// </summary>
 internal async Task NativeMenuProbeAsync(){string root=Folder028(s,"네이티브메뉴");string file=Path.Combine(root,"검증.txt");File.WriteAllText(file,"읽기전용검증");var apps=await AppAssociations.ListRecommendedAsync(file);Assert(apps.All(a=>a.Id.Length>0&&a.Name.Length>0)&&apps.Select(a=>a.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()==apps.Count,"설치된추천앱목록형식");Assert(await COMNativeShellContextMenu.ProbeSelectionAsync(new[]{file})==1,"실제PIDL파싱");Assert(File.ReadAllText(file)=="읽기전용검증","PIDL파싱만호출하고셸명령실행없음");}
 /// <summary>
 /// Checks four cases: widths 1050 and 1450, each at scales 1 and 1.25. Each visible button's
 /// window-space bounds must fit the window width within 1 pixel, and each pair with i&lt;j is
 /// tested once for overlap. The bar's bottom must not pass the primary pane's top.
 /// </summary>
 internal async Task CommandBarLayoutAsync(){var bar=(System.Windows.Controls.Border)w.FindName("CommandBar")!;var buttons=TodoVisual<System.Windows.Controls.Button>(bar).ToArray();foreach(double width in new[]{1050d,1450d})
{w.Width=width;foreach(double sc in new[]{1d,1.25}){bar.LayoutTransform=new ScaleTransform(sc,sc);await Settle();var visible=buttons.Where(b=>b.IsVisible).Select(b=>(b.Name,b.TransformToAncestor(w).TransformBounds(new Rect(b.RenderSize)))).ToArray();for(int i=0;i<visible.Length;i++){Assert(visible[i].Item2.Left>=0&&visible[i].Item2.Right<=w.ActualWidth+1,"버튼창폭초과:"+visible[i].Name);for(int j=i+1;j<visible.Length;j++)Assert(!visible[i].Item2.IntersectsWith(visible[j].Item2),"버튼겹침:"+visible[i].Name+"/"+visible[j].Name);}double bottom=bar.TransformToAncestor(w).TransformBounds(new Rect(bar.RenderSize)).Bottom;Assert(bottom<=w.PrimaryPane.TransformToAncestor(w).Transform(new System.Windows.Point(0,0)).Y+1,"도구모음과파일목록분리");}}
// Scale and width are reset first. Requiring at least 8 distinct colours among the 9 brushes
// allows a single repeat, and the cast expects each resource to be a SolidColorBrush.
bar.LayoutTransform=Transform.Identity;w.Width=1450d;await Settle();Assert(new[]{"IconFile","IconClipboard","IconDelete","IconOrganize","IconTag","IconView","IconSearch","IconCapture","IconSettings"}.Select(k=>((SolidColorBrush)Application.Current.Resources[k]).Color).Distinct().Count()>=8,"기능별구분색");Assert(((System.Windows.Controls.Button)w.FindName("MoreButton")!).ToolTip!.ToString()!.Contains("설정"),"삼점설정버튼도움말");Shot028(w,s,"028-색상아이콘과분류도구모음");}
 /// <summary>
 /// Only the row at index 0 is read. Each TextBlock's vertical midpoint must be within 2 pixels of
 /// its cell's midpoint: for a cell 30 high, the midpoint must lie strictly between 13 and 17.
 /// </summary>
 internal async Task RowCenteringAsync(){string folder=Folder028(s,"행중앙정렬");Directory.CreateDirectory(Path.Combine(folder,"폴더"));File.WriteAllText(Path.Combine(folder,"파일.txt"),"내용");await w.NavigateAsync(folder,w.PrimaryPane,true,true);await Settle();var row=(System.Windows.Controls.DataGridRow)w.PrimaryPane.GridView.ItemContainerGenerator.ContainerFromIndex(0)!;Assert(row!=null,"첫행생성");foreach(var cell in TodoVisual<System.Windows.Controls.DataGridCell>(row!)){var text=TodoVisual<System.Windows.Controls.TextBlock>(cell).FirstOrDefault();if(text!=null){var b=text.TransformToAncestor(cell).TransformBounds(new Rect(text.RenderSize));Assert(Math.Abs(b.Top+b.Height/2-cell.ActualHeight/2)<2,"실제텍스트중앙:"+text.Text);}}Shot028(w,s,"028-목록행중앙정렬");}
 internal async Task JobProgressPopupAsync(){
// gate keeps the job running after it reports, and entered tells the test that all reports have
// been sent.
var gate=new TaskCompletionSource<bool>();var entered=new TaskCompletionSource<bool>();
var job=RunJob(w,"합성 복사",async _=>{OperationScope.Report(new JobProgress{Type="copy",Total=4,Done=1,Current=@"C:\synthetic\복사.txt"});
// Ten thousand byte reports follow the count report. The popup must show BytesDone 10000 while
// still keeping Total 4 and Done 1 from the earlier report.
for(int i=1;i<=10000;i++)OperationScope.Report(new JobProgress{Type="copy",Current=@"C:\synthetic\복사.txt",BytesDone=i,BytesTotal=20000});entered.SetResult(true);await gate.Task;OperationScope.Report(new JobProgress{Type="copy",Total=4,Done=4,Current=@"C:\synthetic\복사.txt"});},true);
// The assertions run after a fixed 650 ms pause, so a popup that shows or updates later than that
// fails.
await entered.Task;await Task.Delay(650);
// Single fails if the window owns more than one unfinished popup.
var popup=Application.Current.Windows.OfType<TaskProgressWindow>().Single(p=>Equals(p.Owner,w)&&!p.Completed);var progress=(System.Windows.Controls.TextBlock)w.FindName("StatusText")!;
Assert(popup.IsVisible&&popup.CurrentProgress.Total==4&&popup.CurrentProgress.Done==1&&popup.CurrentProgress.BytesDone==10000&&progress.Text.Contains("1/4")&&progress.Text.Contains("경과"),"1만알림도최신값/파일수/바이트/경과");
// After Hide, a left click on the status text must make the popup visible again.
popup.Hide();progress.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,0,MouseButton.Left){RoutedEvent=UIElement.MouseLeftButtonDownEvent});Assert(popup.IsVisible,"상태표시줄클릭재열기");
// Awaiting a dispatcher call at Input priority shows the UI thread still runs work while the job
// waits on gate.
int heartbeat=0;await w.Dispatcher.InvokeAsync(()=>heartbeat++,System.Windows.Threading.DispatcherPriority.Input);Assert(heartbeat==1,"작업중UI응답");
// Releasing gate sends the final 4/4 report. Afterwards no jobs may be running and the popup must
// be completed and hidden.
Shot028(popup,s,"028-작업진행상태");gate.SetResult(true);await job;Assert(w.RunningJobs==0&&popup.Completed&&!popup.IsVisible,"완료후팝업과작업종료");
}

 internal async Task StackedJobsStatusAsync(){var firstRelease=new TaskCompletionSource<bool>();var secondRelease=new TaskCompletionSource<bool>();
// Determinate progress: 50 of 100 bytes, while Done 2 of Total 10 would give 20.
var first=RunJob(w,"첫복사",async _=>{OperationScope.Report(new JobProgress{Type="copy",Total=10,Done=2,Current="첫파일",BytesDone=50,BytesTotal=100});await firstRelease.Task;},true);
// The second job starts 240 ms later with false and reports a wait with no totals.
await Task.Delay(240);var second=RunJob(w,"둘째대기",async _=>{OperationScope.Report(new JobProgress{Type="wait",Current="둘째대기"});await secondRelease.Task;},false);try{await Task.Delay(300);
// While both jobs run, the bar, cancel button and status text must follow the newer job.
var bar=(System.Windows.Controls.ProgressBar)w.FindName("JobBar")!;var stop=(System.Windows.Controls.Button)w.FindName("CancelJobButton")!;Assert(bar.IsIndeterminate&&!stop.IsEnabled&&((System.Windows.Controls.TextBlock)w.FindName("StatusText")!).Text.Contains("둘째대기"),"마지막작업의대기막대/문구/취소상태일치");
// Bar value 50 shows the display returns to the first job's byte ratio. TrySetResult makes a
// repeat release harmless, and WhenAll keeps either job from outliving the method.
secondRelease.TrySetResult(true);await second;Assert(!bar.IsIndeterminate&&bar.Value==50&&stop.IsEnabled,"첫작업상태로복귀");}finally{secondRelease.TrySetResult(true);firstRelease.TrySetResult(true);await Task.WhenAll(first,second);}}
 internal async Task PermanentDeleteGuardAsync(){string folder=Folder028(s,"영구삭제검증");string file=Path.Combine(folder,"실제로삭제하지않음.txt");File.WriteAllText(file,"삭제하지않는합성검증");await w.NavigateAsync(folder,w.PrimaryPane,true,true);await w.SelectPathAsync(file,w.PrimaryPane);
// With no override, the call must throw InvalidOperationException and leave the file in place.
bool rejected=false;try{await w.PermanentDeleteAsync();}catch(InvalidOperationException){rejected=true;}Assert(rejected&&File.Exists(file),"검증모드실삭제차단");
string[]? deleted=null;nint owner=0;ApartmentState state=ApartmentState.Unknown;RecycleOperation.PermanentDeleteOverride=(paths,hwnd)=>{deleted=paths.ToArray();owner=hwnd;state=Thread.CurrentThread.GetApartmentState();};try{
// The expected call passes exactly the selected file, with the main window's handle as owner, on
// an STA thread. The file still exists because the override deletes nothing.
await w.PermanentDeleteAsync();Assert(deleted?.Single()==file&&owner==new System.Windows.Interop.WindowInteropHelper(w).Handle&&state==ApartmentState.STA&&File.Exists(file),"영구삭제전용API호출정보; native삭제는stub");}finally{RecycleOperation.PermanentDeleteOverride=null;}}

 /// <summary>
 /// The file is resolved as a Windows Runtime StorageFile so it can go into the package.
 /// </summary>
 internal async Task ShareAsync(){string root=Folder028(s,"공유");string file=Path.Combine(root,"공유.txt");File.WriteAllText(file,"합성 공유");var item=await StorageFile.GetFileFromPathAsync(file);string[]? given=null;
// Read back through GetView, the package must keep the item's path and title and request Copy.
var package=new DataPackage();WindowsShare.Populate(package,new IStorageItem[]{item},"합성 공유");var view=package.GetView();var items=await view.GetStorageItemsAsync();Assert(items.Count==1&&items[0].Path==file&&view.Properties.Title=="합성 공유"&&package.RequestedOperation==DataPackageOperation.Copy,"공유 패키지 원본 보존과복사");
// Clicking ShareButton must pass the launcher only the selected path.
await w.NavigateAsync(root,w.PrimaryPane,true,true);await w.SelectPathAsync(file,w.PrimaryPane);w.ShareLauncher=p=>{given=p;return Task.CompletedTask;};try{((System.Windows.Controls.Button)w.FindName("ShareButton")!).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));await Settle();Assert(given?.Single()==file,"상단공유선택전달; 네이티브공유전송대체");}finally{w.ShareLauncher=null;}}
 }
    sealed partial class ScreenshotRunContext{public string screenshots;public string root;public AppServices s;public MainWindow w;}
}
