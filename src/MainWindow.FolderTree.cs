/*
 * Builds the folder tree's right-click menu and runs its actions, loads tree subfolders in pages
 * on a background thread, and reports running background jobs in the status footer. Menu items
 * call TreeActionAsync with the clicked location and an action key. Expanding a node goes through
 * EnsureTreeFolderLoadedAsync, which starts at most one LoadTreeFolderAsync per node. Every UI
 * update in that load is checked against treeFolderGeneration, so results from a tree that has
 * since been rebuilt are dropped. Jobs started by JobAsync queue progress snapshots under a lock
 * from any thread, and a 200 ms dispatcher timer applies them to each job's window and to the
 * footer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace AIExplorer;

public partial class MainWindow {
    /// <summary>
    /// The menu depends on the location. A blank location gets tree-wide items, and the "tags" and
    /// "searches" nodes get one item each. A "dummy" placeholder gets an empty menu. The recycle
    /// bin shortcut stops after Open. Search entries and paths that do not exist stop after the
    /// window and tab items, and the tab item is disabled for "search:" entries.
    /// </summary>
    internal ContextMenu BuildTreeContextMenu(string location) {
        var menu = Views.PopupPresentation.CreateMenu();
        // Each item captures location and wraps TreeActionAsync in Safe, so the handler acts on
        // the node that was right-clicked.
        void Add(string title, string action, bool enabled) => Views.PopupPresentation.Add(menu, title, enabled, () => Safe(() => TreeActionAsync(location,action)));
        if (string.IsNullOrWhiteSpace(location)) { Add("새 탭","new-tab",true); Add("새로 고침","refresh",true); Add("배경색 선택","theme",true); return menu; }
        if (location=="tags") { Add("태그 관리","tag-library",true); return menu; }
        if (location=="searches") { Add("새로 고침","refresh",true); return menu; }
        if (location=="dummy") return menu;
        Add("열기","open",true);
        if (location==RecycleBinShortcut) return menu;
        Add("새 창에서 열기","window",true); Add("새 탭에서 열기","tab",!location.StartsWith("search:", StringComparison.Ordinal));
        if (!Directory.Exists(location)) return menu;
        Add("Windows 탐색기로 열기","windows-explorer",true); Add("오른쪽 패널에서 열기","right",true);
        // On drive roots, cut, copy, rename, delete and compress stay in the menu but are
        // disabled. TreeActionAsync repeats the root check for these actions.
        menu.Items.Add(new Separator()); var windowsRoot = IsRootFolder(location);
        Add("잘라내기","cut",!windowsRoot); Add("복사","copy",!windowsRoot); Add("붙여넣기","paste",true); Add("새 폴더","new-folder",true); Add("이름 바꾸기","rename",!windowsRoot); Add("삭제","delete",!windowsRoot);
        menu.Items.Add(new Separator()); Add("즐겨찾기 추가/해제","favorite",true); Add("태그 및 정보","tags",true); Add("압축하기","compress",!windowsRoot); Add("인덱싱 추가/설정","indexfolder",true); Add("파일 정리","archive",true); Add("경로 복사","copypath",true); Add("공유…","share",true); Add("속성","properties",true);
        menu.Items.Add(new Separator()); Add("Windows 확장 메뉴…","windowsmenu",true); return menu;
    }

    /// <summary>
    /// Compares the full path, with trailing slashes removed, to its own root. For example, "C:\"
    /// gives "C:" on both sides and counts as a root, while "C:\Data\" gives "C:\Data" against "C:"
    /// and does not. Case is ignored.
    /// </summary>
    static bool IsRootFolder(string path) => string.Equals(Path.GetFullPath(path).TrimEnd('\\','/'),Path.GetPathRoot(Path.GetFullPath(path))?.TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase);

    async Task OpenTreePathAsync(string path) {
        if (path==RecycleBinShortcut){ await Interop.ShellInterop.OpenAsync(path); return; }
        // The text after the 7-character "search:" prefix is matched against saved preset names. A
        // match loads its query and options and runs the search; no match does nothing.
        if(path.StartsWith("search:",StringComparison.Ordinal)){ var parsed=services.Store.Get<List<Core.SearchPreset>>("searches", []).FirstOrDefault(s=>s.Name==path[7..]); if(parsed!=null){SearchBox.Text=parsed.Query;searchOptions=parsed.Options;await SearchAsync();} return; }
        await NavigateAsync(path);
    }

    internal async Task TreeActionAsync(string path,string action) {
        // These actions need no path. Every other action returns silently when the path is blank.
        switch(action){case"new-tab":AddTab("home");return;case"refresh":BuildTree();await RefreshAsync();return;case"theme":Views.ExplorerTheme.Choose(this,services.Settings.Theme,id=>{services.Settings.Theme=id;services.SaveSettings(services.Settings);});return;case"tag-library":Views.TagLibraryEditor.Show(this,services);BuildTree();return;}
        if(string.IsNullOrWhiteSpace(path))return;
        switch(action){
        case"open":await OpenTreePathAsync(path);break;
        case"window":OpenNewWindow(path);break;
        case"tab":AddTab(path);break;
        case"windows-explorer":Interop.ShellInterop.OpenWindowsExplorer(path);break;
        case"right":SetSplit(true,false);await NavigateAsync(path,RightPane);break;
        // Both actions share one call; the flag passed to CopyPathsAsync is true only for "cut".
        case"copy":case"cut":
            if(IsRootFolder(path))break; await CopyPathsAsync([path],action=="cut");break;
        case"paste":await PasteAsync(path);BuildTree();break;
        // In Testing mode the name is fixed and no dialog opens. A cancelled prompt yields null
        // and creates nothing.
        case"new-folder":var folder=Testing?"새 폴더":Views.Dialogs.Prompt(this,"새 폴더","이름","새 폴더");if(folder==null)break;services.Files.Create(path,folder,true);await RefreshMatchingAsync(path);break;
        // In Testing mode the new name is null, so rename is skipped.
        case"rename":if(IsRootFolder(path))return;var newName=Testing?null:Views.Dialogs.Prompt(this,"폴더 이름 바꾸기","새 이름",Path.GetFileName(path));if(newName==null)break;await RenameAsync(services.Files.Entry(path),newName);break;
        case"delete":
            if(IsRootFolder(path))return;
            // Testing mode skips the confirmation. A declined dialog leaves the folder untouched.
            if(!Testing&&!Views.Dialogs.Confirm(this,"폴더 삭제","선택한 폴더와 내용을 휴지통으로 이동할까요?\n"+path))return;
            await MovePathsToRecycleAsync([path]);
            // If FileService.Inside matches the deleted path with the active location, the active
            // pane moves to the deleted folder's parent; otherwise it only refreshes.
            if(Services.FileService.Inside(path,active.Location))await NavigateAsync(Path.GetDirectoryName(path));else await RefreshAsync();
            BuildTree();break;
        // Flips and saves the favorite flag, then rebuilds the tree so the favorites node shows
        // the change.
        case"favorite":var f=services.Files.Entry(path);f.Meta.Favorite=!f.Meta.Favorite;services.Store.SaveMeta(f.Meta);BuildTree();await RefreshAsync();break;
        case"compress":if(IsRootFolder(path))break; await CompressSelectionAsync([path],active);break;
        case"indexfolder":await ConfigureFolderIndexAsync(path);break;
        case"archive":await ShowFileCleanupAsync(path);break;
        case"tags":await EditMetadataAsync(services.Files.Entry(path));break;
        case"copypath":Clipboard.SetText(path);break;
        case"share":await SharePaths([path]);break;
        case"windowsmenu":await ShowWindowsMenu([path]);break;
        case"properties":Interop.ShellInterop.Properties(path,this);break;
        }
    }

    /// <summary>
    /// Returns an already completed task. Empty input leaves the clipboard alone. The "Preferred
    /// DropEffect" stream holds the 4-byte integer 2 for cut and 5 for copy, which the paste side
    /// reads to tell a move from a copy.
    /// </summary>
    Task CopyPathsAsync(IEnumerable<string> inputs,bool cut){
        var paths=inputs.ToArray();if(paths.Length==0)return Task.CompletedTask;
        var data=new DataObject();data.SetData(DataFormats.FileDrop,paths);data.SetData("Preferred DropEffect",new MemoryStream(BitConverter.GetBytes(cut?2:5)));
        Clipboard.SetDataObject(data,true);Notify(paths.Length+"개 항목 "+(cut?"이동":"복사")+" 준비");return Task.CompletedTask;
    }

    /// <summary>
    /// Asks GetNavigationKnownFolderPath for a path. A zero result with a non-zero pointer gives
    /// the string, and finally frees the pointer whether or not it was used. A failure, an empty
    /// result or an exception falls back to "Downloads" under the user profile.
    /// </summary>
    static string DownloadsFolderPath(){ var id=new Guid("374DE290-123F-4565-9164-39C4925E467B"); nint raw=0; try{ if(GetNavigationKnownFolderPath(ref id,0x4000,0,out raw)==0&&raw!=0){var p=System.Runtime.InteropServices.Marshal.PtrToStringUni(raw); if(!string.IsNullOrWhiteSpace(p))return p;} }catch{}finally{if(raw!=0)System.Runtime.InteropServices.Marshal.FreeCoTaskMem(raw);} return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads"); }

    /// <summary>
    /// Optional hook awaited before each folder read, with the folder's path and the load's token.
    /// An exception from it shows the error placeholder; a cancellation discards the load.
    /// </summary>
    internal Func<string,System.Threading.CancellationToken,Task>? BeforeTreeFolderReadAsync { get; set; }

    /// <summary>
    /// Raising the generation makes every in-flight load fail IsCurrentTreeFolder. Pending reads
    /// are cancelled and all node states are forgotten, so nodes registered before this call must
    /// be registered again.
    /// </summary>
    void BeginTreeFolderRebuild() {
        treeFolderGeneration++;
        foreach(var state in treeFolderStates.Values) state.Cancel?.Cancel();
        treeFolderStates.Clear();
        // Removing before adding keeps exactly one subscription, however many rebuilds happen.
        NavigationTree.PreviewMouseLeftButtonDown -= OnTreeFolderExpanderMouseDown;
        NavigationTree.PreviewMouseLeftButtonDown += OnTreeFolderExpanderMouseDown;
        NavigationTree.Unloaded -= OnNavigationTreeUnloaded;
        NavigationTree.Unloaded += OnNavigationTreeUnloaded;
    }

    /// <summary>
    /// Cancels loads but keeps the states. Loaded stays false, so expanding the node again starts a
    /// new read.
    /// </summary>
    void OnNavigationTreeUnloaded(object sender,System.Windows.RoutedEventArgs e){ foreach(var state in treeFolderStates.Values) state.Cancel?.Cancel(); }

    internal void EnableFolderExpansion(TreeViewItem node,string path) => EnableTreeFolder(node,new TreeFolderState { Path=path, Source=TreeFolderSource.Folder });
    /// <summary>
    /// Favorites and recent nodes use fixed keys as Path; ReadTreeFolders reads these from the
    /// store rather than from disk.
    /// </summary>
    internal void EnableSavedFolderExpansion(TreeViewItem node,bool favorites) => EnableTreeFolder(node,new TreeFolderState { Path=favorites?"favorites":"recent", Source=favorites?TreeFolderSource.Favorites:TreeFolderSource.Recent });
    /// <summary>
    /// A second registration of the same node is ignored. The placeholder child makes the expander
    /// arrow appear before any children are known, and its "dummy" tag gives it an empty context
    /// menu.
    /// </summary>
    void EnableTreeFolder(TreeViewItem node,TreeFolderState state) {
        if(treeFolderStates.ContainsKey(node))return;
        treeFolderStates[node]=state;node.ToolTip=state.Path;
        node.Items.Add(TreeFolderPlaceholder("불러오는 중…"));
        node.Expanded+=OnExpandFolder;
    }
    /// <summary>
    /// Disabled so it cannot be selected; detail, such as an error message, goes into the tooltip.
    /// </summary>
    static TreeViewItem TreeFolderPlaceholder(string text,string detail=null)=>new(){Header=text,Tag="dummy",IsEnabled=false,ToolTip=detail};

    async void OnExpandFolder(object sender,System.Windows.RoutedEventArgs e) {
        // Expanded bubbles up from nested items. Checking OriginalSource makes only the expanded
        // node load, and Handled stops its ancestors from reacting.
        if(sender is not TreeViewItem node||!ReferenceEquals(e.OriginalSource,node))return;
        e.Handled=true;
        await EnsureTreeFolderLoadedAsync(node);
    }

    /// <summary>
    /// Concurrent callers share one load. A loaded node returns at once and a loading node returns
    /// the same task. The task always completes with true, even after an error or cancellation, so
    /// awaiting it never throws. Continuations run asynchronously rather than inline inside the
    /// finally that completes the task.
    /// </summary>
    internal Task EnsureTreeFolderLoadedAsync(TreeViewItem node) {
        if(!treeFolderStates.TryGetValue(node,out var state)||state.Loaded)return Task.CompletedTask;
        if(state.Loading!=null)return state.Loading;
        var complete=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        state.Loading=complete.Task;state.Cancel=new System.Threading.CancellationTokenSource();
        // Ties this load to the current tree build.
        var generation=treeFolderGeneration;
        _=LoadTreeFolderAsync(node,state,generation,complete);
        return complete.Task;
    }

    /// <summary>
    /// A load may change the node only if the window is alive, no rebuild has happened since the
    /// load started, and the node still maps to this exact state object.
    /// </summary>
    bool IsCurrentTreeFolder(TreeViewItem node,TreeFolderState state,int generation)=>!disposed&&generation==treeFolderGeneration&&treeFolderStates.TryGetValue(node,out var current)&&ReferenceEquals(state,current);

    async Task LoadTreeFolderAsync(TreeViewItem node,TreeFolderState state,int generation,TaskCompletionSource<bool> complete) {
        // EnsureTreeFolderLoadedAsync sets Cancel just before starting this load, so it is not
        // null here.
        var token=state.Cancel!.Token;
        node.Items.Clear();node.Items.Add(TreeFolderPlaceholder("하위 폴더를 불러오는 중…"));
        try {
            if(BeforeTreeFolderReadAsync!=null) await BeforeTreeFolderReadAsync(state.Path,token);
            // Reading runs on a thread-pool thread; the code after the await resumes on the
            // dispatcher.
            var folders=await Task.Run(()=>ReadTreeFolders(state,token),token);
            token.ThrowIfCancellationRequested();
            // A stale load returns quietly, and the finally block still clears Loading and
            // completes the task.
            if(!IsCurrentTreeFolder(node,state,generation))return;
            state.Folders=folders;state.Shown=0;node.Items.Clear();
            await AppendTreeFolderPageAsync(node,state,generation,token);
            // Loaded is set only when the first page finished for the current tree; otherwise the
            // next expand retries.
            if(IsCurrentTreeFolder(node,state,generation)) state.Loaded=true;
        } catch(OperationCanceledException){ /* 이전 트리나 숨김 상태에서 나온 읽기는 조용히 폐기 */ }
        catch(Exception exception) {
            // The error placeholder shows the exception message as its tooltip. Loaded stays
            // false, so expanding again retries.
            if(IsCurrentTreeFolder(node,state,generation)){node.Items.Clear();node.Items.Add(TreeFolderPlaceholder("폴더를 불러오지 못했습니다. 다시 펼쳐 재시도하세요.",exception.Message));}
        } finally {
            // Runs after success, error and cancellation alike, so a later expand can start a
            // fresh load.
            state.Loading=null;state.Cancel?.Dispose();state.Cancel=null;complete.TrySetResult(true);
        }
    }

    /// <summary>
    /// A Folder source lists the immediate subdirectories on disk. Favorites and Recent take paths
    /// from the store, deduplicated ignoring case, and keep only rooted paths that still exist.
    /// Hidden or System folders are skipped unless ShowHidden is on.
    /// </summary>
    IReadOnlyList<TreeFolderEntry> ReadTreeFolders(TreeFolderState state,System.Threading.CancellationToken token) {
        var found=new List<TreeFolderEntry>();var hidden=services.Settings.ShowHidden;
        if(state.Source==TreeFolderSource.Folder) foreach(var d in new DirectoryInfo(state.Path).EnumerateDirectories()) AddFolder(d);
        else foreach(var path in (state.Source==TreeFolderSource.Favorites?services.Store.AllMeta().Where(m=>m.Favorite).Select(m=>m.Path).ToArray():services.Store.RecentPaths().ToArray()).Distinct(StringComparer.OrdinalIgnoreCase)){
            token.ThrowIfCancellationRequested();if(Path.IsPathRooted(path)&&Directory.Exists(path))AddFolder(new DirectoryInfo(path));
        }
        // For duplicate full paths (ignoring case) the first entry wins. Recent keeps store order;
        // other sources sort by name in the current culture, ignoring case.
        var ordered=found.GroupBy(f=>f.Path,StringComparer.OrdinalIgnoreCase).Select(g=>g.First());
        return state.Source==TreeFolderSource.Recent?ordered.ToArray():ordered.OrderBy(f=>f.Name,StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Reparse points are marked as Link, which later withholds expansion.
        void AddFolder(DirectoryInfo child){if((child.Attributes&(FileAttributes.Hidden|FileAttributes.System))!=0&&!hidden)return;found.Add(new(child.FullName,child.Name,(child.Attributes&FileAttributes.ReparsePoint)!=0));}
    }

    /// <summary>
    /// Adds up to TreeFolderPageSize folders after Shown. With a page size of 100 and 250 folders,
    /// the pages end at 100, 200 and 250, and the button reads 100/250 and then 200/250.
    /// </summary>
    async Task AppendTreeFolderPageAsync(TreeViewItem node,TreeFolderState state,int generation,System.Threading.CancellationToken token) {
        var end=Math.Min(state.Folders.Count,state.Shown+TreeFolderPageSize);var icon=Interop.ShellInterop.Icon("folder",true);
        while(state.Shown<end){
            token.ThrowIfCancellationRequested();if(!IsCurrentTreeFolder(node,state,generation))return;
            var folder=state.Folders[state.Shown++];
            var header=new StackPanel{Orientation=Orientation.Horizontal};
            header.Children.Add(new Image{Source=icon,Width=16,Height=16,Margin=new(0,0,8,0)});
            header.Children.Add(new TextBlock{Text=folder.Name,VerticalAlignment=VerticalAlignment.Center});
            var item=new TreeViewItem{Header=header,Tag=folder.Path,ToolTip=folder.Link?folder.Path+" (연결 폴더)":folder.Path};
            // Linked folders get no expander, so the tree never descends through a reparse point.
            if(!folder.Link)EnableFolderExpansion(item,folder.Path);
            node.Items.Add(item);
            // Every 32 items it yields at Background priority, so input and rendering keep running
            // while a large page builds.
            if(state.Shown%32==0)await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        }
        if(state.Shown<state.Folders.Count){
            var nextPage=new TreeViewItem{Tag="dummy"};
            var button=new Button{Content=$"다음 폴더 보기 ({state.Shown:N0}/{state.Folders.Count:N0})",Padding=new(5,3,5,3),MinHeight=26,ToolTip="아직 표시하지 않은 하위 폴더를 이어서 표시합니다."};
            nextPage.Header=button;
            // The button removes itself and appends the next page. The load's token source was
            // disposed after the first page, so only IsCurrentTreeFolder stops a stale page.
            button.Click+=async(_,e)=>{e.Handled=true;node.Items.Remove(nextPage);await AppendTreeFolderPageAsync(node,state,generation,System.Threading.CancellationToken.None);};
            node.Items.Add(nextPage);
        }
    }

    /// <summary>
    /// Walks up from the clicked element to its TreeViewItem and remembers any ToggleButton passed
    /// on the way. ContentElement parents are not Visuals and need ContentOperations; any exception
    /// ends the walk.
    /// </summary>
    void OnTreeFolderExpanderMouseDown(object sender,System.Windows.Input.MouseButtonEventArgs e) {
        var source=e.OriginalSource as System.Windows.DependencyObject;ToggleButton? toggle=null;TreeViewItem? node;
        while(source!=null&&source is not TreeViewItem) {
            if(source is ToggleButton button)toggle=button;
            try{source=source is System.Windows.ContentElement element?System.Windows.ContentOperations.GetParent(element):System.Windows.Media.VisualTreeHelper.GetParent(source);}catch{break;}
        }
        node=source as TreeViewItem;
        if(node==null)return;
        // A click off the expander on an already selected folder node navigates to its path when
        // the active pane is elsewhere.
        if(toggle==null) {
            if(node.IsSelected&&treeFolderStates.ContainsKey(node)&&node.Tag is string item&&!active.Location.Equals(item,StringComparison.OrdinalIgnoreCase))Safe(()=>OpenTreePathAsync(item));
            return;
        }
        // Only a toggle inside a TreeViewItem template counts as the expander.
        if(toggle.TemplatedParent is not TreeViewItem)return;
        // updatingTree is restored to its earlier value rather than false. Handled suppresses the
        // default toggle so IsExpanded flips once, and SetCurrentValue keeps any binding on it
        // intact.
        var previous=updatingTree;updatingTree=true;
        try{e.Handled=true;node.SetCurrentValue(TreeViewItem.IsExpandedProperty,!node.IsExpanded);}
        finally{updatingTree=previous;}
    }

    public int RunningJobs => runningJobs.Count;

    /// <summary>
    /// Safe to call from any thread. It copies the report and keeps only the latest snapshot per
    /// job id. A report without Total inherits Total and Done from an unflushed earlier snapshot,
    /// so 40/100 followed by a bytes-only update still shows 40/100.
    /// </summary>
    void QueueProgress(string? id,Core.JobProgress value) {
        if(id==null||disposed)return;
        var snapshot=new Core.JobProgress{Type=value.Type,Done=value.Done,Total=value.Total,Current=value.Current,Ready=value.Ready,Failed=value.Failed,BytesDone=value.BytesDone,BytesTotal=value.BytesTotal};
        lock(progressGate) {
            if(snapshot.Total<=0&&pendingProgress.TryGetValue(id,out var previous)&&previous.Total>0){snapshot.Total=previous.Total;snapshot.Done=previous.Done;}
            pendingProgress[id]=snapshot;
        }
    }

    /// <summary>
    /// The snapshot is taken out under the lock and applied outside it, so UI work never holds
    /// progressGate.
    /// </summary>
    void FlushProgress(RunningJob context) {
        Core.JobProgress? latest=null;
        lock(progressGate) if(pendingProgress.Remove(context.Id,out var value))latest=value;
        if(latest!=null)ProgressFor(context,latest);
    }

    void StartTaskClock() {
        // One timer serves all jobs; a second call while it runs does nothing.
        if(taskStatusClock!=null)return;
        taskStatusClock=new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background,Dispatcher){Interval=TimeSpan.FromMilliseconds(200)};
        taskStatusClock.Tick+=(_,_)=>{foreach(var job in runningJobs.ToArray())FlushProgress(job);UpdateTaskFooter();};
        taskStatusClock.Start();
    }

    void UpdateTaskFooter() {
        // Skips the footer while a search is running (searchCancel is set). It shows the newest
        // job and adds a count prefix when several jobs run.
        if(disposed||runningJobs.Count==0||searchCancel!=null)return;
        var latest=runningJobs[^1];StatusText.Text=(runningJobs.Count>1?$"{runningJobs.Count}개 작업 중 · ":"")+latest.Window.StatusSummary;
        StatusText.ToolTip=StatusText.Text+"\n클릭하면 진행 창을 다시 엽니다.";StatusText.Cursor=System.Windows.Input.Cursors.Hand;
        CancelJobButton.IsEnabled=latest.CanCancel;
        var snapshot=latest.Window.CurrentProgress;
        // Bytes drive the bar when BytesTotal > 0; otherwise item counts do, and the bar is
        // indeterminate when neither is known. For example, Total 5, Done 2 with no bytes gives
        // maximum 5 and value 2.
        JobBar.IsIndeterminate=snapshot.Total<=0&&!(snapshot.BytesTotal>0);
        if(!JobBar.IsIndeterminate){JobBar.Maximum=Math.Max(1,snapshot.BytesTotal>0?snapshot.BytesTotal:snapshot.Total);JobBar.Value=snapshot.BytesTotal>0?snapshot.BytesDone:snapshot.Done;}
    }

    /// <summary>
    /// Rethrows after recording the result, so callers still see a failure or cancellation.
    /// </summary>
    internal async Task JobAsync(string label,Func<System.Threading.CancellationToken,Task> work,bool canCancel=true){
        var context=new RunningJob{Label=label,CanCancel=canCancel};
        context.Window=new Views.TaskProgressWindow(this,label,context.Cancel,canCancel);
        // job always points at the newest job's token source.
        runningJobs.Add(context);job=context.Cancel;
        StartTaskClock();
        JobBar.Visibility=CancelJobButton.Visibility=Visibility.Visible;JobBar.IsIndeterminate=true;
        UpdateTaskFooter();
        // Not awaited, so the job runs at once while its window waits.
        _=ShowProgressLater(context);
        // UpdateProgress reads OperationScope.Current's Id. This scope is created with the job's
        // Id and a callback into QueueProgress.
        using var scope=new Services.OperationScope(context.Id,p=>QueueProgress(context.Id,p));
        var result="완료";
        try{await work(context.Cancel.Token);}
        catch(OperationCanceledException){result="중단";throw;}
        catch{result="실패";throw;}
        finally {
            // Flushes before Done is set, because ProgressFor ignores finished jobs.
            FlushProgress(context);
            context.Done=true;
            var finalSummary=context.Label+" "+result+" · "+context.Window.StatusSummary;
            context.Window.Finish();
            runningJobs.Remove(context);context.Cancel.Dispose();
            // Falls back to the next newest job's token, or null when none remain.
            job=runningJobs.LastOrDefault()?.Cancel;
            lock(progressGate)pendingProgress.Remove(context.Id);
            // When the last job ends the timer stops and the final summary stays in the footer.
            // The bar is hidden unless a search is running.
            if(job==null){taskStatusClock?.Stop();taskStatusClock=null;StatusText.Cursor=System.Windows.Input.Cursors.Arrow;if(searchCancel==null){JobBar.Visibility=CancelJobButton.Visibility=Visibility.Collapsed;StatusText.Text=finalSummary;StatusText.ToolTip=finalSummary;}}
            else UpdateTaskFooter();
        }
    }

    /// <summary>
    /// Jobs that finish within 450 ms never show a window.
    /// </summary>
    async Task ShowProgressLater(RunningJob context){await Task.Delay(450);if(!context.Done&&!disposed)context.Window.ShowForOwner(runningJobs.IndexOf(context));}

    void ProgressFor(RunningJob context,Core.JobProgress value){if(context.Done||disposed)return;context.Window.Update(value);UpdateTaskFooter();}

    void UpdateProgress(Core.JobProgress progress) {
        var owner=Services.OperationScope.Current?.Id;
        // Index progress goes to latestIndexProgress. Other reports are queued under the
        // current scope's Id, and QueueProgress drops reports that have no scope.
        if(progress.Type=="index"){latestIndexProgress.Offer(owner,progress);return;}
        QueueProgress(owner,progress);
    }
    /// <summary>
    /// Reopens windows only for unfinished jobs, plus the index window while indexing is still
    /// running.
    /// </summary>
    void ShowTaskWindows(){foreach(var job in runningJobs)if(!job.Done){job.Window.ShowForOwner(runningJobs.IndexOf(job));job.Window.Activate();}if(indexWindow!=null&&indexCancel!=null)indexWindow.Show();}
    /// <summary>
    /// Cancels only cancellable jobs and stops the clock; each job's finally block still does its
    /// own cleanup.
    /// </summary>
    void CancelAllJobs(){foreach(var job in runningJobs.ToArray())if(job.CanCancel)job.Cancel.Cancel();taskStatusClock?.Stop();}

}
