/*
 * Keeps one FileSystemWatcher per watched folder and reloads the panes still showing that folder
 * once a burst of changes has settled. It also opens shortcut files by following their targets.
 * Depending on the target, it navigates the pane to a folder, opens the shortcut with its
 * associated program, or opens the resolved entry. Every step after an await is abandoned if the
 * window has closed or the pane has unloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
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
public partial class MainWindow
{
void Watch(string p) {
 if(disposed||string.IsNullOrWhiteSpace(p)) return;
 // Any earlier watcher for the same path is disposed first, so one folder never has two watchers
 // queuing duplicate refreshes.
 if(watchers.Remove(p,out var old)) old.Dispose();
 if(!Directory.Exists(p)) return;
 FileSystemWatcher? w=null;Timer? debounce=null;
 // 연속된 변경 알림은 650ms 디바운스로 묶어 같은 폴더를 보고 있는 창만 다시 읽는다
 void Schedule(){debounce?.Dispose();debounce=new Timer(_=>Dispatcher.BeginInvoke(()=>{if(disposed)return;var panes=new[]{LeftPane,RightPane};foreach(var q in panes) if(!navigatingPanes.Contains(q)&&q.Location.Equals(p,StringComparison.OrdinalIgnoreCase)&&q.Mode!="search") _=Safe(()=>NavigateAsync(p,q,false,false));}),null,650,Timeout.Infinite);}
 w=new FileSystemWatcher(p){NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|NotifyFilters.LastWrite|NotifyFilters.Size,EnableRaisingEvents=true};
 w.Created+=(_,_)=>Schedule();w.Deleted+=(_,_)=>Schedule();w.Changed+=(_,_)=>Schedule();w.Renamed+=(_,_)=>Schedule();
 // On a watcher error, the watcher is torn down on the UI thread, and the folder goes unwatched
 // until Watch is called again.
 w.Error+=(_,_)=>Dispatcher.BeginInvoke(Dispose);
 watchers[p]=w;
 void Dispose(){ w.Dispose();watchers.Remove(p); }}

Task OpenShortcutAsync(FileEntry entry,AIExplorer.Views.FilePane pane){
 // Checked after every await, so a chain that outlives its window or pane stops quietly.
 bool Current()=>!disposed&&pane.IsLoaded;
 // 바로가기가 다른 바로가기를 가리키면 최대 16단계까지 따라간다
 async Task FollowAsync(){
  var path=entry.Path;
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  for(int depth=0;depth<16;depth++){
   // Paths are compared in full form, so a cycle such as A.lnk → B.lnk → A.lnk is caught when A is
   // about to be read a second time.
   if(!seen.Add(Path.GetFullPath(path)))throw new IOException("바로가기가 서로를 가리키고 있어 열 수 없습니다.");
   var target=await(ShortcutResolverOverride!=null?ShortcutResolverOverride(path):ShellShortcut.ReadAsync(path));
   if(!Current())return;
   // Relative or empty targets, and shortcuts with arguments, are handed to the associated program
   // as the .lnk itself.
   if(string.IsNullOrWhiteSpace(target.Path)||!Path.IsPathRooted(target.Path)||target.Arguments.Length>0){await OpenAssociatedFileAsync(entry);return;}
   // 2 means folder, 1 means file and 0 means missing. The disk probe runs off the UI thread.
   int kind=await Task.Run(()=>Directory.Exists(target.Path)?2:File.Exists(target.Path)?1:0);
   if(!Current())return;
   if(kind==0)throw new FileNotFoundException("바로가기의 대상을 찾지 못했습니다.\n대상: "+target.Path+"\n바로가기 속성에서 대상 경로를 확인해 주세요.",target.Path);
   // Recents records the shortcut's own path, not the folder it led to.
   if(kind==2){await NavigateAsync(target.Path,pane,true,true);await Task.Run(()=>{services.Store.Recent(entry.Path,"file");});return;}
   if(target.WorkingDirectory.Length>0){await OpenAssociatedFileAsync(entry);return;}
   // For example, A.lnk → B.lnk → report.txt reads A at depth 0, B at depth 1, then opens
   // report.txt.
   if(Path.GetExtension(target.Path).Equals(".lnk",StringComparison.OrdinalIgnoreCase)){path=target.Path;continue;}
   var resolved=await Task.Run(()=>services.Files.Entry(target.Path));
   if(!Current())return;
   await OpenEntryAsync(resolved);return;
  }
  // Reached only after 16 consecutive .lnk hops.
  throw new IOException("바로가기 연결이 너무 깊어 열 수 없습니다.");
 }
 return FollowAsync();
}
}
