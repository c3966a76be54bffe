/*
 * Routes window-wide keyboard shortcuts to tab, navigation, clipboard, delete and open actions,
 * and runs the long AI, archive and indexing commands of the main window. Each long command
 * records the pane it started in, along with that pane's NavigationId and often the session and
 * selection. It then awaits its work through JobAsync or a background task, and applies results
 * such as the preview, selection or navigation only if those recorded values still match. Indexing
 * progress is offered from the worker into latestIndexProgress and drawn by a dispatcher timer,
 * and a non-null indexCancel is what marks indexing as running. The shared fields aiWork211, job,
 * searchCancel and indexCancel block re-entry and decide what Escape cancels.
 */
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using Forms = System.Windows.Forms;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
namespace AIExplorer;

public partial class MainWindow : Window
{
 /// <summary>
 /// Checks run in a fixed order, and the first match returns. Ctrl+Shift+A needs exactly those
 /// modifiers. For Escape, a region selection is cancelled first; text boxes and rename editing
 /// keep Escape for themselves; otherwise the running job is cancelled, else the search, else the
 /// cut state is cleared.
 /// </summary>
 async void OnKeys(object sender,KeyEventArgs e){
  if(e.Key==Key.A && Keyboard.Modifiers==(ModifierKeys.Control|ModifierKeys.Shift)){e.Handled=true; await Safe(OpenAiTabAsync);return;}
  if(e.Key==Key.Escape)
  {
   if(active.CancelRegionSelection()){e.Handled=true;return;}
   if(e.OriginalSource is TextBoxBase||active.IsRenameEditing)return;
   if(job!=null)job.Cancel();else if(searchCancel!=null)searchCancel.Cancel();else AIExplorer.Views.ClipboardState.CancelCut();
   return;
  }
  // HasFlag tests only for the flag, so Ctrl+Shift still counts as control here, and the Ctrl+T
  // branch then reads Shift separately to restore a closed tab.
  bool control=Keyboard.Modifiers.HasFlag(ModifierKeys.Control),alt=Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
  // With Alt held WPF reports Key.System and puts the pressed key in SystemKey.
  var altKey=e.Key==Key.System?e.SystemKey:e.Key;
  if(control&&e.Key==Key.N){e.Handled=true;OpenNewWindow(null);return;}
  // In split view with focus inside the active pane, that pane's own address bar takes focus;
  // otherwise the shared address editing is used.
  if((control&&e.Key==Key.L)||(alt&&altKey==Key.D)){if(session.Split&&active.IsKeyboardFocusWithin)active.AddressBar.FocusAddress();else EditAddress();e.Handled=true;return;}
  // Ctrl+F is left alone while the preview pane has focus.
  if(control&&e.Key==Key.F&&!PreviewPane.IsKeyboardFocusWithin){SearchBox.Focus();SearchBox.SelectAll();e.Handled=true;return;}
  if(control&&e.Key==Key.T){e.Handled=true;if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))RestoreClosedTab();else AddTab("home");return;}
  if(control&&e.Key==Key.W){if(FolderTabs.SelectedItem is TabItem t)CloseTab(t);e.Handled=true;return;}
  if(alt&&altKey==Key.P){SetPreview(!services.Settings.PreviewVisible);e.Handled=true;return;}
  if(e.Key==Key.F5){e.Handled=true;await Safe(RefreshAsync);return;}
  // 뒤로/앞으로/상위 폴더도 키보드 포커스 위치와 무관하게 전역 처리해 창에서 '뒤'가 계속 반응하도록 한다.
  if(alt&&altKey==Key.Left){OnBack(this,e);e.Handled=true;return;}
  if(alt&&altKey==Key.Right){OnForward(this,e);e.Handled=true;return;}
  if(alt&&altKey==Key.Up){OnUp(this,e);e.Handled=true;return;}
  if(PreviewPane.IsKeyboardFocusWithin||e.OriginalSource is TextBoxBase||active.Mode=="todo")return;
  // Without Ctrl, F2, Delete and Enter act only when focus is inside the active pane, while
  // Ctrl+C, Ctrl+X and Ctrl+V work from anywhere else in the window.
  if(!active.IsKeyboardFocusWithin&&!control)return;
  if(control&&e.Key==Key.C){e.Handled=true;await Safe(()=>CopyAsync(false));}
  else if(control&&e.Key==Key.X){e.Handled=true;await Safe(()=>CopyAsync(true));}
  else if(control&&e.Key==Key.V){e.Handled=true;await Safe(()=>PasteAsync());}
  else if(e.Key==Key.F2){e.Handled=true;active.BeginRename();}
  else if(e.Key==Key.Delete){e.Handled=true;await Safe(Keyboard.Modifiers==ModifierKeys.Shift?new Func<Task>(PermanentDeleteAsync):new Func<Task>(DeleteAsync));}
  else if(e.Key==Key.Enter&&active.Selected.Count==1){e.Handled=true;await Safe(()=>OpenAsync(active.Selected[0]));}
 }

 /// <summary>
 /// Re-entry is blocked in two ways: aiWork211 covers this window, and a lease keyed on data root,
 /// scope, kind, question and model covers other windows. original keeps folders for organising,
 /// while selected keeps files only.
 /// </summary>
 public async Task AnalyzeSelectionAsync(string kind,AiOptions options)
 {
  if(aiWork211){Notify("AI 분석이 진행 중입니다.");return;}
  FilePane pane=active;
  FileEntry[] original=pane.Selected.ToArray();
  FileEntry[] selected=original.Where(e=>!e.IsDirectory).ToArray();
  string question=options.Prompt.Trim();
  // Organising is dispatched before the empty-selection check because it can fall back to the
  // current folder.
  if(kind=="organize"){await OpenAiOrganizationAsync(this,pane,original,question);return;}
  if(original.Length==0){Notify("AI로 작업할 파일을 선택해 주세요.");return;}
  // A count outside 1..FolderAiLimit throws instead of notifying, as does a selection made only of
  // folders.
  if(selected.Length==0||selected.Length>FolderAiLimit)throw new InvalidOperationException("한 번에 1~12개 파일을 선택해 주세요.");
  // When not connected, the connection dialog must return true, or the request is dropped.
  if(!services.Ai.IsConnected&&!AIExplorer.Views.AiConnectionDialog.Show(this,services))return;
  if((kind=="qa"||kind=="custom")&&question.Length==0){Notify("AI의 직접 요청 칸에 질문이나 작업 내용을 입력해 주세요.");return;}
  string scope=Store.AiScope(selected.Select(e=>e.Path));
  // An identical request already holding the lease makes TryEnter return null. The using disposes
  // the lease on every exit, including the early returns below.
  using var lease=AIExplorer.Services.AiRequestLease.TryEnter(services.DataRoot+"|"+scope+"|"+kind+"|"+question+"|"+services.Settings.Model);
  if(lease==null){Notify("다른 창에서 같은 AI 요청을 처리하고 있습니다.");return;}
  // The flag is set only after all early returns, so the finally block is the only place that
  // resets it.
  aiWork211=true;
  long navigation=pane.NavigationId;
  try
  {
   // 어떤 진입 경로에서도 요청 전 미리보기를 먼저 보여 준다.
   SetPreview(true);
   CancelSelectionPreview(false);
   // The awaited preview may let the user navigate away, which the following check detects; a
   // return inside try still runs finally.
   if(selected.Length==1)await PreviewPane.ShowAsync(selected[0]);
   else await PreviewPane.ShowAggregate(selected);
   if(!IsCurrent(pane)||pane.NavigationId!=navigation)return;
   PreviewPane.SetAiSelection(selected);
   PreviewPane.SetAiBusy("선택한 "+selected.Length+"개 파일을 분석하고 있습니다…");
   AiResult? result=null;
   // The 120 ms delay uses the job token, so cancelling during it leaves result null.
   await JobAsync("AI 분석",async ct=>{await Task.Delay(120,ct);result=await AnalyzeDocumentsAsync(kind,selected,question,options,ct);});
   // A result that arrives after the pane has moved is not shown, and the user is told it was
   // saved instead.
   if(result!=null&&IsCurrent(pane)&&pane.NavigationId==navigation)
   {PreviewPane.SetAiSelection(selected);PreviewPane.Tabs.SelectedIndex=1;PreviewPane.ShowSummary(result);}
   else if(result!=null)Notify("AI 분석을 저장했습니다. 같은 파일을 선택한 뒤 저장된 분석에서 확인할 수 있습니다.");
  }
  finally
  {
   aiWork211=false;
   // The busy state is cleared here only for the same pane and navigation, and only when the
   // success path has not already cleared it.
   if(IsCurrent(pane)&&pane.NavigationId==navigation&&PreviewPane.IsAiBusy){PreviewPane.EndAiBusy();PreviewPane.ShowCached();}
  }
 }
 /// <summary>
 /// Returns false only when no scope could be found and the folder picker was dismissed; otherwise
 /// it returns true after the modal dialog closes.
 /// </summary>
 internal async Task<bool> OpenAiOrganizationAsync(Window owner,FilePane pane,IReadOnlyList<FileEntry> selection,string prompt)
 {
  IReadOnlyList<AiOrganizationScope> scopes=AiOrganizationScope.FromSelection(selection);
  if(scopes.Count==0)
  {
   // A non-empty selection that yields no scopes is an error. An empty one falls back to the
   // pane's folder if it exists, else to a folder picker.
   if(selection.Count>0)throw new InvalidOperationException("정리할 수 있는 실제 파일이나 폴더를 선택해 주세요.");
   string? folder=Directory.Exists(pane.Location)?pane.Location:Dialogs.Folder(owner,null);
   if(folder==null)return false;scopes=new[]{new AiOrganizationScope(folder,null)};
  }
  var window=new AiOrganizationWindow(owner,services,scopes,prompt);
  window.ShowDialog();
  // The pane is refreshed only when the dialog reports a change.
  if(window.Changed)await RefreshAsync();
  return true;
 }
 /// <summary>
 /// Documents load one at a time on the thread pool, with cancellation checked between files.
 /// beforeModel runs once, after every document is loaded and before the model call.
 /// </summary>
 async Task<AiResult> AnalyzeDocumentsAsync(string kind,IReadOnlyList<FileEntry> selected,string question,AiOptions options,CancellationToken token,Action? beforeModel=null)
 {
  var documents=new List<DocumentData>(selected.Count);
  foreach(var entry in selected)
  {
   token.ThrowIfCancellationRequested();
   documents.Add(await Task.Run(()=>services.Documents.GetAsync(entry.Path,token,false,false),token));
  }
  beforeModel?.Invoke();
  return await services.Ai.RunAsync(kind,documents,question,options,token);
 }

 async void OnCompressToolbar(object sender,RoutedEventArgs e)=>await Safe(()=>CompressSelectionAsync());
 async void OnExtractToolbar(object sender,RoutedEventArgs e)=>await Safe(()=>ExtractSelectionAsync());
 /// <summary>
 /// Extract is enabled only if at least one selected non-folder has a supported archive path.
 /// </summary>
 void UpdateArchiveToolbar(){CompressButton.IsEnabled=active!=null&&active.Selected.Count>0;ExtractButton.IsEnabled=active!=null&&active.Selected.Any(f=>!f.IsDirectory&&ArchiveListing.IsSupportedPath(f.Path));}
 /// <summary>
 /// Compound suffixes come before ".tar" and ".gz", so "report.tar.gz" yields "report" rather than
 /// "report.tar". A bare ".zip" leaves an empty stem and gets the fixed fallback name.
 /// </summary>
 public static string ArchiveBaseName(string path)
 {
  string? segment=ArchiveSource.SplitBaseName(path);
  if(segment!=null)return segment;
  string name=Path.GetFileName(path);
  string[] suffixes={".tar.gz",".tar.gzip",".tgz",".gzip",".zip",".7z",".rar",".tar",".gz"};
  foreach(var suffix in suffixes)
   if(name.EndsWith(suffix,StringComparison.OrdinalIgnoreCase))return name[..^suffix.Length] is {Length:>0} stem?stem:"압축해제";
  return Path.GetFileNameWithoutExtension(name);
 }
 async Task RefreshArchiveOutputs(IEnumerable<string> results)
 {
  // Each distinct parent folder, compared case-insensitively, is reloaded only in panes showing it
  // and not in search mode; the tree is rebuilt once afterwards.
  foreach(var parent in results.Select(Path.GetDirectoryName).Where(p=>p!=null).Distinct(StringComparer.OrdinalIgnoreCase)){
   foreach(var pane in new[]{LeftPane,RightPane})
    if(pane.Mode!="search"&&pane.Location.Equals(parent,StringComparison.OrdinalIgnoreCase))await NavigateAsync(parent!,pane,false,false);
  }
  BuildTree();
 }
 // 압축·압축풀기 결과 선택은 창 전체가 아니라 시작한 활성 창에서만 적용한다.
 public async Task CompressSelectionAsync(IEnumerable<string>? sources=null,FilePane? origin=null)
 {
  FilePane pane=origin??active;
  string[] inputs=(sources??pane.Selected.Select(f=>f.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  if(inputs.Length==0){Notify("압축할 파일이나 폴더를 선택해 주세요.");return;}
  // A single folder input proposes its parent: "C:\Docs\Reports\" is trimmed first, so the result
  // is "C:\Docs" rather than the folder itself. Otherwise the pane's folder is used if it exists,
  // else the first input's parent.
  string initial=inputs.Length==1&&Directory.Exists(inputs[0])?Path.GetDirectoryName(inputs[0].TrimEnd(Path.DirectorySeparatorChar))??pane.Location:
   Directory.Exists(pane.Location)?pane.Location:Path.GetDirectoryName(inputs[0])!;
  // Tests can replace the dialog through CompressDialogForTests.
  var request=Testing&&CompressDialogForTests!=null?CompressDialogForTests(inputs,initial):ArchiveDialogs.Compress(this,inputs,initial);
  if(request==null)return;
  // These values are recorded so the new archive is selected only if the user stayed put.
  var model=session;long revision=pane.NavigationId;string location=pane.Location;var selected=pane.Selected.Select(f=>f.Path).ToArray();
  Operation? result=null;
  await JobAsync("압축하기",async ct=>
  {
   result=await services.Files.CompressFilesAsync(inputs,request.OutputPath,request.Options,ct);
  });
  // A null operation is taken to mean creation was skipped.
  if(result==null){Notify("같은 이름이 있어 압축 생성을 건너뛰었습니다.");return;}
  // Single throws unless exactly one item is done.
  var record=result.Items.Single(i=>i.State=="done");
  // current is computed before the refresh, because the refresh may navigate the pane. The later
  // revision+1 tolerance leaves room for that one navigation.
  bool current=session==model&&pane.NavigationId==revision&&pane.Selected.Select(f=>f.Path).SequenceEqual(selected,StringComparer.OrdinalIgnoreCase);
  await RefreshArchiveOutputs([record.To]);
  if(current&&session==model&&pane.NavigationId<=revision+1&&pane.Mode!="search"&&pane.Location.Equals(location,StringComparison.OrdinalIgnoreCase)&&Path.GetDirectoryName(record.To)!.Equals(location,StringComparison.OrdinalIgnoreCase))pane.Select(record.To);
  Notify("압축 파일을 만들었습니다: "+Path.GetFileName(record.To));
  UpdateArchiveToolbar();
 }
 public async Task ExtractSelectionAsync(IEnumerable<string>? sources=null,FilePane? origin=null)
 {
  FilePane pane=origin??active;
  // Non-archive paths are dropped, and inputs sharing a GroupKey are extracted once, keeping the
  // first.
  string[] inputs=(sources??pane.Selected.Where(f=>!f.IsDirectory).Select(f=>f.Path)).Where(ArchiveListing.IsSupportedPath).DistinctBy(ArchiveSource.GroupKey).ToArray();
  if(inputs.Length==0){Notify("압축을 풀 ZIP·7z·RAR·TAR·GZ 파일을 선택해 주세요.");return;}
  // Example: "C:\In\data.tar.gz" proposes "C:\In\data".
  string initial=Path.Combine(Path.GetDirectoryName(inputs[0])!,ArchiveBaseName(inputs[0]));
  var request=Testing&&ExtractDialogForTests!=null?ExtractDialogForTests(inputs[0],initial):ArchiveDialogs.Extract(this,inputs[0],initial);
  if(request==null)return;
  var model=session;long revision=pane.NavigationId;string location=pane.Location;var selected=pane.Selected.Select(f=>f.Path).ToArray();
  var results=new List<string>();int skipped=0;
  try
  {
   await JobAsync("압축풀기",async ct=>
   {
    foreach(var input in inputs)
    {
     ct.ThrowIfCancellationRequested();
     // Only the first input uses the chosen output. Others go beside it under their own base name;
     // with output "D:\Out\data", "x.zip" goes to "D:\Out\x".
     string out2=input==inputs[0]?request.OutputPath:Path.Combine(Path.GetDirectoryName(request.OutputPath)!,ArchiveBaseName(input));
     var result=await services.Files.ExtractFilesAsync(input,out2,request.Options,ct);
     // A null result counts as skipped, and successes collect their output paths for refresh and
     // navigation.
     if(result==null)skipped++;else results.Add(result.Items.Single(i=>i.State=="done").To);
    }
   });
  }
  finally
  {
   // 실패·취소 여부와 무관하게 패스워드 문자열을 즉시 폐기하고 새 출력 항목을 반영한다.
   request.Options.Password="";
   await RefreshArchiveOutputs(results);
  }
  // This check requires the same folder, session and selection, allowing one navigation made by
  // the refresh.
  bool current=session==model&&pane.NavigationId<=revision+1&&pane.Location.Equals(location,StringComparison.OrdinalIgnoreCase)&&pane.Selected.Select(f=>f.Path).SequenceEqual(selected,StringComparer.OrdinalIgnoreCase);
  // One result opens that output; several open the parent of the chosen output.
  if(request.OpenFolder&&results.Count>0&&current)await NavigateAsync(results.Count==1?results[0]:Path.GetDirectoryName(request.OutputPath)!,pane);
  Notify("압축풀기 완료 · "+results.Count.ToString("N0")+"개"+(skipped>0?" · "+skipped.ToString("N0")+"개 건너뜀":""));
  UpdateArchiveToolbar();
 }
 void StartIndexProgress(string id)
 {
  // 백그라운드는 최신 상태만 보관하고 창 포커스와 무관하게 UI 스레드가 주기적으로 그린다.
  latestIndexProgress.Start(id);
  // Each start creates a new timer, and StopIndexProgress stops and releases it.
  indexProgressTimer=new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background,Dispatcher)
   {Interval=TimeSpan.FromMilliseconds(120)};
  indexProgressTimer.Tick+=(_,_)=>FlushIndexProgress(id);
  indexProgressTimer.Start();
 }
 void FlushIndexProgress(string id)
 {
  // Progress is drawn only when Take returns something, the id still equals indexScopeId and
  // indexing is running, so ticks for a finished scope draw nothing.
  var progress=latestIndexProgress.Take(id);
  if(progress!=null&&indexScopeId==id&&indexCancel!=null)UpdateIndexProgress(progress);
 }
 void StopIndexProgress(string id)
 {
  latestIndexProgress.Stop(id);
  indexProgressTimer?.Stop();indexProgressTimer=null;
 }
 /// <summary>
 /// Indexing is defined as running exactly while indexCancel is set.
 /// </summary>
 public bool IsIndexing=>indexCancel!=null;
 public async Task IndexAsync()
 {
  // A second request while indexing only brings the progress window back.
  if(indexCancel!=null){indexWindow?.Show();Notify("본문 검색 준비가 진행 중입니다. 폴더별 등록 작업은 대기열에 추가할 수 있습니다.");return;}
  string path=active.Location;
  // Only rooted, existing folders can be indexed, so locations such as "home" are rejected.
  if(!Path.IsPathRooted(path)||!Directory.Exists(path))throw new IOException("검색 준비할 폴더를 먼저 열어 주세요.");
  // A registered definition for the same path supplies its settings; otherwise a default
  // definition for the path is used.
  var folder=RegisteredIndexFolders.FirstOrDefault(f=>SameIndexPath(f.Path,path))??new AIExplorer.Core.IndexFolderDefinition{Path=path};
  if(!folder.Enabled){Notify("이 폴더의 인덱싱 사용이 꺼져 있습니다. 폴더별 설정에서 변경해 주세요.");return;}
  await StartFolderIndexAsync(folder,searchOptions.IncludeArchives);
 }
 async Task<JobProgress> RunFolderIndexAsync(IndexFolderDefinition definition,bool archives)
 {
  // Each run gets a new token source and scope id, and the cancel button and progress drawing
  // follow these fields.
  var cts=new CancellationTokenSource();indexCancel=cts;indexScopeId=Guid.NewGuid().ToString("N");var window=new TaskProgressWindow(this,"본문 인덱싱",cts,true);indexWindow=window;
  window.Update(new JobProgress
  {
   Type="index",
   Current=definition.Path
  });
  window.Show();
  string scopeId=indexScopeId;StartIndexProgress(scopeId);
  // Progress offered under this scope id is stored as latest until the timer draws it, and
  // disposal ends the routing when the method exits.
  using var scope=new OperationScope(scopeId,p=>latestIndexProgress.Offer(scopeId,p));
  IndexStatusText.Text="인덱싱 준비 중…";IndexStatusText.Visibility=CancelIndexButton.Visibility=Visibility.Visible;
  try
  {
   var progress=await Task.Run(()=>services.Documents.IndexAsync(
    definition.Path,archives,cts.Token,definition.Recursive,definition.Extensions),cts.Token);
   // One last flush pushes the final counters before the timer stops.
   FlushIndexProgress(scopeId);IndexStatusText.Text=(progress.Cancelled?"인덱싱 중단 · ":"인덱싱 완료 · ")+progress.Ready.ToString("N0")+"개";
   IndexStatusText.ToolTip=definition.Path+"\n완료 "+progress.Ready.ToString("N0")+" · 미지원 "+progress.Unsupported.ToString("N0")+" · 온라인 전용 "+progress.OnlineOnly.ToString("N0")+" · 실패 "+progress.Failed.ToString("N0");
   // The summary notification is shown only when no job or search is running.
   if(job==null&&searchCancel==null)Notify(IndexStatusText.ToolTip.ToString()!.Replace("\n"," · "));
   return progress;
  }catch(OperationCanceledException){IndexStatusText.Text="인덱싱 중단";return new JobProgress{Type="index",Current=definition.Path,Cancelled=true};}
  finally
  {
   StopIndexProgress(scopeId);
   // Fields are cleared only if they still belong to this run, so a newer run keeps its window and
   // token; the status text stays visible with the final counts.
   window.Finish();if(indexWindow==window)indexWindow=null;if(indexCancel==cts)indexCancel=null;cts.Dispose();CancelIndexButton.Visibility=Visibility.Collapsed;
  }
 }
 /// <summary>
 /// Queued folder indexes are cancelled before the running one, so cancelling does not simply start
 /// the next queued folder.
 /// </summary>
 void OnCancelIndex(object sender,RoutedEventArgs e){CancelPendingFolderIndexes();indexCancel?.Cancel();}
 /// <summary>
 /// Updates are ignored once indexing has ended or the window is disposed.
 /// </summary>
 void UpdateIndexProgress(JobProgress progress){if(indexCancel==null||disposed)return;indexWindow?.Update(progress);IndexStatusText.Text="인덱싱 "+progress.Done.ToString("N0")+"개 · 완료 "+progress.Ready.ToString("N0")+"개"+(pendingFolderIndexes.Count>0?" · 대기 "+pendingFolderIndexes.Count.ToString("N0")+"개":"");IndexStatusText.ToolTip=progress.Current;}
 void WireClipboard()
 {
  // Wiring is done once; a repeat call returns immediately.
  if(clipboardWired)return;clipboardWired=true;
  AIExplorer.Views.ClipboardState.Changed+=ClipboardChanged;
  // The retry timer is one-shot: it stops itself before refreshing the clipboard state.
  clipboardRetry.Tick+=(_,_)=>{clipboardRetry.Stop();AIExplorer.Views.ClipboardState.Refresh();};
  AIExplorer.Views.ClipboardState.Refresh();
  ClipboardChanged();
  // On close the handler is removed from the static Changed event, and the clipboard format
  // listener is released if a window source exists.
  Closed+=(_,_)=>{clipboardRetry.Stop();AIExplorer.Views.ClipboardState.Changed-=ClipboardChanged;if(source!=null)RemoveClipboardFormatListener(source.Handle);};
 }
}
