/*
 * Builds the folder tab strip and toolbar chrome of the main window in code, and wires the toolbar
 * commands for cleanup, recycling, cross-pane transfer and workspaces. UpdateTabHeader rebuilds
 * the selected tab's template, header, context menu and drag handlers from its FolderSession, and
 * it names tabs through LocationTitle. Tab selection, size and extent changes all funnel into
 * QueueTabStripReveal, which uses the tabStripRevealQueued flag to merge bursts of events into one
 * deferred scroll. Theme changes re-run ConfigureFeatureIcons, which replaces every toolbar icon
 * and then mirrors the across-pane arrows to match the active pane. Workspaces snapshot both pane
 * locations plus the split flag and restore them through a new tab.
 */
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.IO;

namespace AIExplorer;
public partial class MainWindow
{
 /// <summary>
 /// Builds a TabItem template whose root Border is named TabChrome so the triggers can target it,
 /// with rounded top corners, a transparent default look, and Padding, Header and HeaderTemplate
 /// bound from the tab. The brushes are read from application resources when the template is built,
 /// so a theme change needs a fresh template.
 /// </summary>
 private System.Windows.Controls.ControlTemplate FolderTabTemplate()
 {
 var border=new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border)); border.Name="TabChrome"; border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty,new System.Windows.CornerRadius(8,8,0,0)); border.SetValue(System.Windows.Controls.Border.BackgroundProperty,System.Windows.Media.Brushes.Transparent); border.SetValue(System.Windows.Controls.Border.BorderBrushProperty,System.Windows.Media.Brushes.Transparent); border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty,new System.Windows.Thickness(1)); border.SetBinding(System.Windows.Controls.Border.PaddingProperty,new System.Windows.Data.Binding("Padding"){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent});
 var presenter=new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)); presenter.SetBinding(System.Windows.Controls.ContentPresenter.ContentProperty,new System.Windows.Data.Binding("Header"){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent}); presenter.SetBinding(System.Windows.Controls.ContentPresenter.ContentTemplateProperty,new System.Windows.Data.Binding("HeaderTemplate"){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent}); presenter.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty,System.Windows.HorizontalAlignment.Stretch); presenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty,System.Windows.VerticalAlignment.Center); border.AppendChild(presenter);
 var template=new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.TabItem)); template.VisualTree=border;
 var hover=new System.Windows.Trigger { Property=System.Windows.UIElement.IsMouseOverProperty, Value=true }; hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty,System.Windows.Application.Current.Resources["ExplorerHover"],"TabChrome")); template.Triggers.Add(hover);
 // The selected trigger is added after the hover trigger, so when both are true the later trigger
 // wins and a hovered selected tab keeps the surface background.
 var selected=new System.Windows.Trigger { Property=System.Windows.Controls.TabItem.IsSelectedProperty, Value=true }; selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty,System.Windows.Application.Current.Resources["ExplorerSurface"],"TabChrome")); selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty,System.Windows.Application.Current.Resources["ExplorerBorder"],"TabChrome")); template.Triggers.Add(selected);
 return template; }
 private void UpdateTabHeader()
 {
  // Only the selected tab is rebuilt, and the other tabs keep their last header. Tag must hold a
  // FolderSession or the cast throws. The template is recreated on every call, which picks up the
  // current theme brushes.
  if(FolderTabs.SelectedItem is not System.Windows.Controls.TabItem tab)return;var model=(FolderSession)tab.Tag; tab.Width=210; tab.Height=36; tab.Padding=new System.Windows.Thickness(10,0,8,0); tab.Template=FolderTabTemplate(); tab.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch; tab.VerticalContentAlignment=System.Windows.VerticalAlignment.Center;
  var grid=new System.Windows.Controls.Grid{Height=24,HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch,VerticalAlignment=System.Windows.VerticalAlignment.Center}; grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=new System.Windows.GridLength(24)});grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{Width=new System.Windows.GridLength(26)});
  // If the location is not an existing directory, such as a virtual location like home or a folder
  // that has gone, the icon is requested for "folder" instead.
  grid.Children.Add(new System.Windows.Controls.Image{Source=AIExplorer.Interop.ShellInterop.Icon(Directory.Exists(model.Path)?model.Path:"folder",true),Width=16,Height=16,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,VerticalAlignment=System.Windows.VerticalAlignment.Center});
  // Pinned tabs get a diamond prefix. The title sits in the star column, so long names are trimmed
  // with an ellipsis instead of pushing the close button out.
  var title=new System.Windows.Controls.TextBlock{Text=(model.Pinned?"◆ ":"")+LocationTitle(model.Path),TextTrimming=System.Windows.TextTrimming.CharacterEllipsis,VerticalAlignment=System.Windows.VerticalAlignment.Center};System.Windows.Controls.Grid.SetColumn(title,1);grid.Children.Add(title);
  // The close button is disabled for pinned tabs. Marking the click handled stops it from bubbling
  // on to the tab.
  var close=new System.Windows.Controls.Button{Style=(System.Windows.Style)System.Windows.Application.Current.Resources["CommandButton"],Content=new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse("M1,1 L9,9 M9,1 L1,9"),Stroke=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["ExplorerText"],StrokeThickness=1.2,Width=10,Height=10,Stretch=System.Windows.Media.Stretch.None},Width=24,Height=24,MinHeight=24,Padding=new System.Windows.Thickness(0),Margin=new System.Windows.Thickness(2,0,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=System.Windows.VerticalAlignment.Center,IsEnabled=!model.Pinned,ToolTip="탭 닫기 (Ctrl+W)"};AutomationProperties.SetName(close,"탭 닫기");close.Click+=(_,e)=>{e.Handled=true;CloseTab(tab);};System.Windows.Controls.Grid.SetColumn(close,2);grid.Children.Add(close);
  tab.Header=grid;tab.ToolTip=model.Path;Title=LocationTitle(model.Path)+" - AI탐색기";
  // The context menu is rebuilt on each call. Toggling the pin re-runs this method, so the prefix,
  // the menu label and the close button's enabled state all follow.
  var menu=AIExplorer.Views.PopupPresentation.CreateMenu(); var pin=new System.Windows.Controls.MenuItem{Header=model.Pinned?"탭 고정 해제":"탭 고정"}; pin.Click+=(_,_)=>{model.Pinned=!model.Pinned;UpdateTabHeader();}; menu.Items.Add(pin);var reopen=new System.Windows.Controls.MenuItem{Header="닫은 탭 다시 열기"}; reopen.Click+=(_,_)=>RestoreClosedTab(); menu.Items.Add(reopen); tab.ContextMenu=menu;
  // Handlers are removed before they are added, so repeated rebuilds leave exactly one
  // subscription of each.
  tab.AllowDrop=true; tab.PreviewMouseMove-=OnTabDrag; tab.Drop-=OnTabDrop; tab.PreviewMouseMove+=OnTabDrag; tab.Drop+=OnTabDrop;
 }
 private void OnTabStripLoaded(object sender,System.Windows.RoutedEventArgs e)=>QueueTabStripReveal();
 private void OnTabStripSizeChanged(object sender,System.Windows.SizeChangedEventArgs e)=>QueueTabStripReveal();
 /// <summary>
 /// Only reacts when the extent or viewport width changes by more than 0.1 px. Plain offset
 /// scrolls, including the ones this code makes itself, are ignored, so user scrolling is not
 /// snapped back.
 /// </summary>
 private void OnTabStripScrollChanged(object sender,System.Windows.Controls.ScrollChangedEventArgs e){if(Math.Abs(e.ExtentWidthChange)>.1||Math.Abs(e.ViewportWidthChange)>.1)QueueTabStripReveal();}
 /// <summary>
 /// SelectionChanged bubbles up from nested selectors inside tab content, so only a change raised
 /// by FolderTabs itself triggers a reveal.
 /// </summary>
 private void OnTabStripSelectionChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e){OnTabChanged(sender,e);if(ReferenceEquals(e.Source,FolderTabs))QueueTabStripReveal();}
 private void QueueTabStripReveal()
 {
  // A queued flag merges several events into one dispatcher callback. Nothing is queued after
  // disposal or before the named parts exist.
  if(tabStripRevealQueued||disposed||TabStripScroll==null||FolderTabs==null)return;
  tabStripRevealQueued=true;
  // Loaded priority runs after layout, so a newly selected or added tab already has its size.
  Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(()=>
  {
   // The flag is cleared first so that events raised during this callback can queue another pass.
   tabStripRevealQueued=false;
   if(disposed||FolderTabs.SelectedItem is not System.Windows.Controls.TabItem tab||!tab.IsLoaded)return;
   TabStripScroll.UpdateLayout();
   int index=FolderTabs.Items.IndexOf(tab),count=FolderTabs.Items.Count;
   // The last tab, typically one just added, is shown by jumping to the right end with no geometry
   // math.
   if(index==count-1){TabStripScroll.ScrollToRightEnd();return;}
   // The tab's bounds are measured in TabStripContent coordinates, the same space as
   // HorizontalOffset.
   var bounds=tab.TransformToAncestor(TabStripContent).TransformBounds(new System.Windows.Rect(tab.RenderSize));
   var target=TabStripScroll.HorizontalOffset;
   // Scrolls just enough to show the whole tab. For example, with a viewport of 600, an offset of
   // 0 and a tab spanning 630 to 840, the target is 840 − 600 = 240. With an offset of 300 and a
   // tab starting at 100, the target is 100.
   if(bounds.Left<target)target=bounds.Left;else if(bounds.Right>target+TabStripScroll.ViewportWidth)target=bounds.Right-TabStripScroll.ViewportWidth;
   // The clamp keeps the offset between 0 and ScrollableWidth.
   TabStripScroll.ScrollToHorizontalOffset(Math.Clamp(target,0,TabStripScroll.ScrollableWidth));
  }));
 }
 /// <summary>
 /// Each wheel event moves a fixed 120 px whatever the delta's size, and wheel-up (positive delta)
 /// moves left. When nothing overflows, the event is left unhandled so it keeps bubbling.
 /// </summary>
 private void OnTabStripMouseWheel(object sender,System.Windows.Input.MouseWheelEventArgs e){if(TabStripScroll.ScrollableWidth<=0)return;TabStripScroll.ScrollToHorizontalOffset(TabStripScroll.HorizontalOffset-Math.Sign(e.Delta)*120);e.Handled=true;}
 /// <summary>
 /// Re-posts itself to the UI thread when called from elsewhere. The theme resources are applied
 /// first, so the icons and panes rebuilt afterwards read the new brushes, and the window frame is
 /// themed last.
 /// </summary>
 private void ApplySettingsTheme(Settings settings){if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(()=>ApplySettingsTheme(settings));return;}AIExplorer.Views.ExplorerTheme.Apply(settings.Theme);ConfigureFeatureIcons();LeftPane.RefreshTheme();RightPane.RefreshTheme();ShellInterop.ApplyWindowTheme(this);}
 public string CurrentTabTitle => LocationTitle(session.Path);
 /// <summary>
 /// Reserved location keywords map to fixed display names, and any other location is treated as a
 /// path or tag.
 /// </summary>
 public static string LocationTitle(string location)=>location switch {"todo"=>"내 할 일","home"=>"홈","favorites"=>"즐겨찾기","recent"=>"최근 항목","computer"=>"내 PC",_=>FileTitle(location)};
 private static string FileTitle(string path)
 {
  // The "tag:" prefix is four characters, so the rest is the tag name.
  if(path.StartsWith("tag:",StringComparison.Ordinal)) return "태그 · "+path[4..];
  // A drive root such as C:\ becomes the letter plus the drive label, and a UNC share root loses
  // its trailing backslash. Otherwise the last segment is used, so C:\Users\x\ gives x. Invalid
  // paths that make GetFullPath throw fall back to the raw string.
  try{var full=Path.GetFullPath(path);var root=Path.GetPathRoot(full);if(root!=null&&string.Equals(full.TrimEnd('\\','/'),root.TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase))return root.StartsWith(@"\\")?root.TrimEnd('\\'):root[..2]+" 드라이브";var name=Path.GetFileName(full.TrimEnd('\\','/'));return string.IsNullOrWhiteSpace(name)?path:name;}catch{return path;}
 }
 private static System.Windows.Controls.Button FindParentButton(System.Windows.DependencyObject item)
 {
  // Returns the item itself or its nearest Button ancestor. VisualTreeHelper.GetParent throws for
  // elements that are not visuals, which ends the walk with null.
  while(item!=null){if(item is System.Windows.Controls.Button b)return b;try{item=System.Windows.Media.VisualTreeHelper.GetParent(item);}catch{return null;}}
  return null;
 }
 private void ConfigureFeatureIcons()
 {
  ApplyEnhancedToolbarIcons();
  // When the integration resolves to an app, its associated icon is rendered at 20×20 and frozen,
  // and the Icon is disposed after conversion. Any failure is swallowed, leaving the factory icon
  // set just before.
  try{var app=IntegrationService.ResolveMoa(services.Settings); if(app.Kind=="app"){using var icon=System.Drawing.Icon.ExtractAssociatedIcon(app.Target); if(icon!=null){var source=System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle,Int32Rect.Empty,BitmapSizeOptions.FromWidthAndHeight(20,20));source.Freeze();MoaButton.Content=new System.Windows.Controls.Image{Source=source,Width=20,Height=20};}}}catch{} }
 private void ApplyEnhancedToolbarIcons()
 {
  // Each toolbar control is paired with the icon key passed to ToolbarIconFactory.
  foreach(var pair in new[]{(ShareButton,"share"),(OpenWithButton,"openwith"),(PropertiesButton,"properties"),(SearchFilterButton,"filter"),(SearchExecuteButton,"search"),(BackButton,"back"),(ForwardButton,"forward"),(UpButton,"up"),(RefreshButton,"refresh"),(AddTabButton,"plus"),(NewWindowButton,"new-window"),(WorkspaceOpenButton,"workspace"),(CutButton,"cut"),(CopyButton,"copy"),(PasteButton,"paste"),(RenameButton,"rename"),(DeleteButton,"delete"),(CompressButton,"compress"),(ExtractButton,"extract"),(MoreButton,"more"),(FavoriteButton,"favorite"),(TagButton,"tag"),(CleanupButton,"cleanup"),(CompareButton,"split"),(SwapPanesButton,"swap"),(CopyAcrossButton,"copy-across"),(MoveAcrossButton,"move-across"),(IndexButton,"index"),(UndoButton,"undo"),(CaptureButton,"capture"),(MoaButton,"moa"),(PreviewToggle,"preview")})
  {
   pair.Item1.Content=AIExplorer.Views.ToolbarIconFactory.Create(pair.Item2);
   // An existing accessible name is kept. An empty one falls back to the tooltip text, then to the
   // icon key.
   if(string.IsNullOrWhiteSpace(AutomationProperties.GetName(pair.Item1)))AutomationProperties.SetName(pair.Item1,pair.Item1.ToolTip?.ToString()??pair.Item2);
  }
  var content=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,VerticalAlignment=System.Windows.VerticalAlignment.Center};content.Children.Add(AIExplorer.Views.ToolbarIconFactory.Create("new"));content.Children.Add(new System.Windows.Controls.TextBlock{Text="새로 만들기",Margin=new System.Windows.Thickness(6,0,0,0),VerticalAlignment=System.Windows.VerticalAlignment.Center});NewButton.Content=content;AutomationProperties.SetName(NewButton,"새로 만들기");
  // Must run after the icons are replaced, because mirroring is applied to the new content.
  RefreshAcrossToolbarDirection();
 }
 private void RefreshAcrossToolbarDirection()
 {
  foreach(var button in new[]{CopyAcrossButton,MoveAcrossButton})
  {
   // Mirroring only applies when the factory produced an Image; any other content is left as is.
   if(button.Content is System.Windows.Controls.Image image)
   {
    image.RenderTransformOrigin=new System.Windows.Point(.5,.5);
    // A horizontal flip about the centre makes the arrow point left while the right pane is
    // active, and the identity transform restores it otherwise.
    image.RenderTransform=ReferenceEquals(active,RightPane)?new System.Windows.Media.ScaleTransform(-1,1):System.Windows.Media.Transform.Identity;
   }
  }
 }
 private async void OnFavorite(object sender,RoutedEventArgs e)=>await Safe(ToggleFavoriteAsync);
 private async void OnFileCleanup(object sender,RoutedEventArgs e)=>await Safe(()=>ShowFileCleanupAsync());
 private void OnCompare(object sender,RoutedEventArgs e)=>SetSplit(!session.Split,true);
 /// <summary>
 /// Each entry discards the returned task; errors are handled inside Safe.
 /// </summary>
 private void OnIndex(object sender,RoutedEventArgs e)=>Menu(sender,new (string,Action,bool)[]{("현재 폴더 검색 준비",()=>_=Safe(IndexAsync),false),("등록한 활성 폴더 전체 준비",()=>_=Safe(IndexRegisteredFoldersAsync),false),("폴더별 인덱싱 설정",()=>_=Safe(ShowFolderIndexSettingsAsync),false)});
 private async void OnUndo(object sender,RoutedEventArgs e)=>await Safe(UndoLastAsync);
 private Task ShowFileCleanupAsync(string folder=null)
 {
  // Defaults to the active location when it is a real folder, otherwise to the parent of a single
  // selected item. With no single selection the empty path yields no folder and the next check
  // throws.
  folder??=Directory.Exists(active.Location)?active.Location:Path.GetDirectoryName(active.Selected.Count==1?active.Selected[0].Path:"");
  if(string.IsNullOrWhiteSpace(folder)||!Directory.Exists(folder))throw new IOException("정리할 폴더를 먼저 열어 주세요.");
  var window=new FileCleanupWindow(this,services,folder,true);
  // The window is modeless, so the task completes at once. The views refresh only if the window
  // reports that something changed.
  window.Closed+=async(_,_)=>{if(window.Changed)await Safe(RefreshAsync);};window.Show();return Task.CompletedTask;
 }
 internal Task MovePathsToRecycleAsync(IReadOnlyList<string> paths)
 {
  // The window handle is read on the UI thread before the work moves to an STA thread, where it
  // serves as the owner for the shell operation.
  var owner=new WindowInteropHelper(this).Handle;
  return JobAsync("휴지통으로 이동",ct=>ShellInterop.OpenOnStaAsync("recycle",_=>
  {
   // Cancellation is checked once before trashing starts. The token does not interrupt Trash once
   // it is running.
   ct.ThrowIfCancellationRequested();
   services.Files.Trash(paths,owner);
  }),true);
 }
 private async void OnOpenWorkspaceToolbar(object sender,RoutedEventArgs e)=>await Safe(RestoreWorkspaceAsync);
 private async void OnCopyAcrossToolbar(object sender,RoutedEventArgs e)=>await Safe(()=>TransferSelectionAsync(false));
 private async void OnMoveAcrossToolbar(object sender,RoutedEventArgs e)=>await Safe(()=>TransferSelectionAsync(true));
 private void UpdateAcrossToolbar()
 {
  if(active==null)return;
  RefreshAcrossToolbarDirection();
  var target=ReferenceEquals(active,LeftPane)?RightPane:LeftPane;
  // Transfer is enabled only in split view, with a selection, and when the opposite pane shows a
  // rooted filesystem path rather than a virtual location.
  bool enabled=session.Split&&active.Selected.Count>0&&Path.IsPathRooted(target.Location);
  var direction=ReferenceEquals(active,LeftPane)?"왼쪽 → 오른쪽":"오른쪽 → 왼쪽";
  if(FindName("CopyAcrossButton") is System.Windows.Controls.Button copy)
  {
   copy.IsEnabled=enabled;
   copy.ToolTip="선택 항목 반대편 복사 · "+direction;
  }
  if(FindName("MoveAcrossButton") is System.Windows.Controls.Button move)
  {
   move.IsEnabled=enabled;
   move.ToolTip="선택 항목 반대편 이동 · "+direction;
  }
 }
 /// <summary>
 /// Captures the left and right pane locations and the split flag; the left location is stored as
 /// Path.
 /// </summary>
 public WorkspacePreset SaveNamedWorkspace(string name)
  =>new WorkspaceService(services.Store).Save(name,new FolderSession{Path=LeftPane.Location,RightPath=RightPane.Location,Split=session.Split});
 /// <summary>
 /// The default name carries the current timestamp, and a null prompt result means the user
 /// cancelled.
 /// </summary>
 private void SaveWorkspace(){var name=AIExplorer.Views.Dialogs.Prompt(this,"작업환경 저장","작업환경 이름","작업환경 "+DateTime.Now.ToString("yyyy-MM-dd HH:mm"),false);if(name==null)return;var saved=SaveNamedWorkspace(name);Notify("‘"+saved.Name+"’ 작업환경을 저장했습니다.");}
 public async System.Threading.Tasks.Task OpenWorkspaceAsync(WorkspacePreset saved)
 {
  // Only a rooted left path is checked for existence, so virtual locations pass. The right path is
  // not checked here.
  if(Path.IsPathRooted(saved.Layout.Path)&&!Directory.Exists(saved.Layout.Path))throw new DirectoryNotFoundException("저장된 왼쪽 폴더를 찾을 수 없습니다.");
  // AddTab opens the left location, then the right path and split flag are written to session
  // before RestoreSessionAsync applies it.
  AddTab(saved.Layout.Path,false);session.RightPath=saved.Layout.RightPath;session.Split=saved.Layout.Split;
  await RestoreSessionAsync(session);
 }
 private async System.Threading.Tasks.Task RestoreWorkspaceAsync()
 {
  // The picker is modal and receives SaveNamedWorkspace so it can save presets itself. No
  // selection leaves the current layout unchanged.
  var window=new WorkspacePickerWindow(this,new WorkspaceService(services.Store),SaveNamedWorkspace);window.ShowDialog();
  if(window.SelectedWorkspace is {} saved)await OpenWorkspaceAsync(saved);
 }
}
