/*
 * Wires both file panes, the preview pane and the shared services to the window's async handlers,
 * each run through Safe. The start folder is loaded only when the window has loaded. Closing
 * reverses the wiring: it marks the window disposed, cancels jobs, indexing, searches and
 * navigations, and disposes the watchers and the preview. Every subscription to a service made
 * here is removed again in Closed.
 */
using System;
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;
using Microsoft.Win32;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
namespace AIExplorer;

partial class MainWindow {
 public MainWindow(AppServices services,string initialLocation) {
 this.services=services;
 InitializeComponent();
 // Each handler receives the pane that raised it, so one set of lambdas serves both panes.
 foreach(var pane in new[]{LeftPane,RightPane}){
  pane.CloseRequested+=p=>Safe(()=>CloseSplitPaneAsync(p));
  pane.NavigateRequested+=(p,path)=>Safe(()=>NavigateAsync(path,p,true,true));
  pane.RecommendedRequested+=(p,path,id)=>Safe(()=>OpenRecommended(p,path,id));
  // Only the active pane may drive the preview, so selecting in the other pane leaves it
  // untouched.
  pane.SelectionUpdated+=p=>{if(p==active)Safe(()=>ShowSelectionAsync(p));};
  pane.OpenRequested+=(p,e)=>Safe(()=>OpenAsync(e));
  // The folder dialog opens at the pane's location only if that folder still exists. Cancelling
  // returns null and leaves the pane where it was.
  pane.BrowseRequested+=p=>Safe(async()=>{var folder=Dialogs.Folder(this,Directory.Exists(p.Location)?p.Location:null);if(folder==null)return;await NavigateAsync(folder,p,true,true);});
  pane.ActionRequested+=(p,action)=>Safe(()=>ContextAsync(p,action));
  pane.PasteRequested+=(p,paths,target,move)=>Safe(()=>PasteAsync(paths,target,move));
  pane.ViewChanged+=p=>SaveView(p);
 }
 // Extracted files go to the active pane.
 PreviewPane.ExtractRequested+=path=>Safe(()=>ExtractSelectionAsync(new string[]{path},active));
 PreviewPane.CloseRequested+=()=>SetPreview(false);
 PreviewPane.SourceRequested+=r=>Safe(()=>OpenSourceAsync(r));
 PreviewPane.EditMetadataRequested+=e=>Safe(()=>EditMetadataAsync(e));
 PreviewPane.MetadataSaved+=_=>Safe(RefreshAsync);
 PreviewPane.FileOpened+=p=>services.Store.Recent(p,"file");
 // These services outlive the window, so each subscription here needs a matching removal in
 // Closed, or the closed window keeps receiving events.
 services.SettingsChanged+=ApplySettingsTheme;
 services.Credentials.Changed+=OnCredentialChanged;
 services.Files.Progress+=UpdateProgress;
 services.Documents.Progress+=UpdateProgress;
 Activated+=(_,_)=>{ExplorerWindows.Activate(this);services.Credentials.Refresh();services.ReloadSettings();UpdateAiStatus();PreviewPane.ReloadAiConversation(false);};
 // ready is set before the first tab and navigation. initialized is signalled once that first load
 // attempt finishes.
 Loaded+=async(_,_)=>{ready=true;AddTab(initialLocation,false);await Safe(async()=>{BuildTree();await NavigateAsync(initialLocation,LeftPane,false,true);SetPreview(services.Settings.PreviewVisible);UpdateAiStatus();});initialized.TrySetResult(true);};
 JobsBadge.MouseLeftButtonUp+=(_,_)=>ShowTaskWindows();
 StatusText.MouseLeftButtonUp+=(_,_)=>{if(RunningJobs>0||IsIndexing)ShowTaskWindows();};
 Closed+=(_,_)=>{
  // Set first, so debounce callbacks and shortcut follow-ups that land after closing see it and do
  // nothing.
  disposed=true;
  CancelAllJobs();
  ExplorerWindows.Detach(this);
  services.SettingsChanged-=ApplySettingsTheme;
  services.Credentials.Changed-=OnCredentialChanged;
  services.Files.Progress-=UpdateProgress;
  services.Documents.Progress-=UpdateProgress;
  indexCancel?.Cancel();
  StopIndexProgress(indexScopeId);
  CancelSearch();
  selectionPreview?.Cancel();
  job?.Cancel();
  foreach(var cts in navigation.Values)cts.Cancel();
  // The dictionary is not cleared, but Watch returns early once disposed is set.
  foreach(var w in watchers.Values)w.Dispose();
  PreviewPane.Dispose();
  source?.RemoveHook(WindowProc);
 };
 }
}
