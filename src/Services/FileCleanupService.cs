/*
 * Finds groups of files in a folder tree that look like versions or copies of one document, and
 * prepares the older ones for archiving or deletion. ScanAsync walks the tree and keys each file
 * by a normalized name. It buckets files by extension and key, merges buckets whose keys are
 * close, sorts each group newest first, and makes the first file the keeper through
 * CleanupGroup.Keep. DeletePlan and ArchiveAsync act only on confirmed groups. Before acting they
 * recheck each file's fingerprint against the one taken during the scan.
 */
using System.IO;
using System.Text.RegularExpressions;
using AIExplorer.Core;
using AIExplorer.Interop;
namespace AIExplorer.Services;
public sealed class FileCleanupService(AppServices services)
{
 /// <summary>
 /// Names skipped at every depth, compared case-insensitively; listing _Archive keeps archived
 /// copies out of later scans.
 /// </summary>
 static readonly HashSet<string> Skip=new([".git","node_modules","bin","obj",".vs","_Archive"],StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Throws if the file is gone, is now a link, or its fingerprint differs from the one recorded at
 /// scan time; cancellation is checked first.
 /// </summary>
 void Check(CleanupFile file,ref CancellationToken token)
 {
  token.ThrowIfCancellationRequested();
  if(!File.Exists(file.Entry.Path)||new FileInfo(file.Entry.Path).LinkTarget!=null||DocumentService.Fingerprint(file.Entry.Path)!=file.Fingerprint)throw new IOException("검토 후 파일이 변경되었습니다. 다시 검색해 주세요.\n"+file.Entry.Name);
 }
 public Task<List<CleanupGroup>> ScanAsync(string root,bool recursive,Action<int>? progress,CancellationToken token)=>Task.Run(() =>
 {
  root=Path.GetFullPath(root);
  if(!Directory.Exists(root))throw new DirectoryNotFoundException("정리할 폴더를 선택하세요.");
  // When the store holds several rows for one path (case-insensitive), the last row wins.
  var metadata=services.Store.AllMeta().GroupBy(m=>m.Path,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.Last(),StringComparer.OrdinalIgnoreCase);
  var rows=new List<CleanupFile>();int checkedFiles=0;
  void Walk(string folder)
  {
   token.ThrowIfCancellationRequested();
   // A linked or excluded folder skips its whole subtree, not just the folder itself.
   if(new DirectoryInfo(folder).LinkTarget!=null||services.Settings.ExcludedPaths.Any(p=>!string.IsNullOrWhiteSpace(p)&&FileService.Inside(p,folder)))return;
   try{foreach(var item in new DirectoryInfo(folder).EnumerateFileSystemInfos()){
    token.ThrowIfCancellationRequested();if(item.LinkTarget!=null||Skip.Contains(item.Name)||item.Name.StartsWith(".aiexplorer-",StringComparison.OrdinalIgnoreCase)||(!services.Settings.ShowHidden&&item.Attributes.HasFlag(FileAttributes.Hidden)))continue;
    if(item is DirectoryInfo d){if(recursive)Walk(d.FullName);continue;}var f=(FileInfo)item;metadata.TryGetValue(f.FullName,out var saved);
    saved??=new Metadata{Path=f.FullName};var entry=new FileEntry{Path=f.FullName,Name=f.Name,Extension=f.Extension.ToLowerInvariant(),Size=f.Length,ModifiedUtc=f.LastWriteTimeUtc,Meta=saved,Icon=ShellInterop.Icon(f.FullName,false)};
    VersionClassifier.Classify([entry],services.Settings.VersionRule);
    // A non-blank stored version.group overrides the name-derived key; a file whose key is empty
    // is counted for progress but never grouped.
    var normalized=saved.Extra.TryGetValue("version.group",out var group)&&!string.IsNullOrWhiteSpace(group)?group.ToLowerInvariant():Normalize(f.Name);
    if(normalized.Length>0)rows.Add(new CleanupFile{Entry=entry,Fingerprint=DocumentService.Fingerprint(f.FullName),Normalized=normalized});
    checkedFiles++;if(checkedFiles%50==0)progress?.Invoke(checkedFiles);
   }}catch(UnauthorizedAccessException){}catch(IOException){}
  }
  Walk(root);progress?.Invoke(checkedFiles);
  // Largest buckets come first, so during merging the biggest bucket's key becomes the anchor that
  // smaller ones are compared against.
  var buckets=rows.GroupBy(f=>$"{f.Entry.Extension}|{f.Normalized}",StringComparer.OrdinalIgnoreCase).Select(g=>g.ToList()).OrderByDescending(g=>g.Count).ToList();
  var merged=new List<List<CleanupFile>>();
  // Only the first file's key of each merged group is compared. For example, "report" against
  // "reports" has distance 1 over length 7, giving 0.857, so the two merge.
  foreach(var current in buckets){token.ThrowIfCancellationRequested();var match=merged.FirstOrDefault(g=>g[0].Entry.Extension==current[0].Entry.Extension&&Similarity(g[0].Normalized,current[0].Normalized)>=0.84);if(match!=null)match.AddRange(current);else merged.Add(current);}
  var groups=new List<CleanupGroup>();
  foreach(var items in merged.Where(g=>g.Count>1)){
   // CompareVersion sorts newest first, so items[0] is always the keeper candidate.
   items.Sort((a,b)=>CompareVersion(a,b,services.Settings.VersionRule));
   var similar=items.Select(f=>f.Normalized).Distinct().Count()>1;
   var hasVersion=items.All(f=>f.Entry.Version.Numbers.Length>0);
   var hasDate=items.All(f=>f.Entry.Version.Date>0);
   // If the group is not reliable, Keep receives false, so nothing is preselected and the user
   // must confirm a keeper.
   var reliable=!similar&&(hasVersion||hasDate)&&items.Select(f=>f.Entry.Version.Label+"|"+f.Entry.Version.Date).Distinct().Count()==items.Count&&services.Settings.VersionRule!="mtime";
   var group=new CleanupGroup{Name=items[0].Entry.Version.Stem.Length>0?items[0].Entry.Version.Stem:items[0].Normalized,Items=items,Similar=similar};
   var basis=services.Settings.VersionRule=="mtime"?"수정한 날짜":(hasVersion||hasDate?(services.Settings.VersionRule=="date"&&hasDate?"파일명 날짜":hasVersion?"파일명 버전":"파일명 날짜"):"수정한 날짜");
   group.Reason=(similar?"유사한 이름":"동일한 기본 이름")+" · "+basis+" 기준 최신 "+(reliable?"판정":"후보")+"입니다."+(reliable?"":" 유지할 파일을 확인해 주세요.");
   // Characters invalid in file names become underscores and trailing dots are removed; the name
   // is capped at 64 characters and falls back to a fixed name when empty.
   var name=Regex.Replace(group.Name,"[<>:\"/\\\\|?*\\x00-\\x1F]","_").Trim().TrimEnd('.');if(name.Length>64)name=name[..64];if(name.Length==0)name="파일묶음";
   // Each file archives beside its own folder, so members of a merged group from different
   // subfolders go to different _Archive folders.
   foreach(var item in items)item.Target=Path.Combine(Path.GetDirectoryName(item.Entry.Path)!,"_Archive",name,item.Entry.Name);
   group.Keep(items[0],reliable);groups.Add(group);
  }
  return groups.OrderBy(g=>g.Name).ToList();
 },token);
 /// <summary>
 /// Returns a negative value when a is newer. Numbers compare part by part, with missing parts
 /// counting as 0: [1,2] against [1,10] returns 1, putting 1.10 first. [2] and [2,0] tie and fall
 /// through to date, then to modification time.
 /// </summary>
 static int CompareVersion(CleanupFile a,CleanupFile b,string rule)
 {
  VersionInfo av=a.Entry.Version,bv=b.Entry.Version;
  if(rule=="mtime")return b.Entry.ModifiedUtc.CompareTo(a.Entry.ModifiedUtc);
  // Under the date rule a differing date decides the order before any version number is
  // considered.
  if(rule=="date"&&av.Date!=bv.Date)return bv.Date.CompareTo(av.Date);
  for(var i=0;i<Math.Max(av.Numbers.Length,bv.Numbers.Length);i++){var x=i<av.Numbers.Length?av.Numbers[i]:0;var y=i<bv.Numbers.Length?bv.Numbers[i]:0;if(x!=y)return y.CompareTo(x);}var c=bv.Date.CompareTo(av.Date);
  return c==0?b.Entry.ModifiedUtc.CompareTo(a.Entry.ModifiedUtc):c;
 }
 /// <summary>
 /// A trailing copy marker such as " (2)" or "_copy" is removed before parsing, so "Report
 /// (2).docx" is parsed as "Report.docx". The parsed stem then loses spaces, underscores, dots,
 /// parentheses and hyphens and is lowercased.
 /// </summary>
 internal static string Normalize(string name)=>Regex.Replace(VersionClassifier.Parse(Regex.Replace(Path.GetFileNameWithoutExtension(name),@"(?:[-_ ]*(?:복사본|copy)(?:\s*\(\d+\))?|\s*\(\d+\))$","",RegexOptions.IgnoreCase)+Path.GetExtension(name)).Stem,@"[\s_.()-]+","").ToLowerInvariant();
 /// <summary>
 /// Returns 1 minus the edit distance over the longer length. It returns 0 outright when the
 /// shorter key has fewer than 5 characters or the lengths differ by more than 18% of the longer.
 /// </summary>
 internal static double Similarity(string a,string b){if(a==b)return 1;
  if(Math.Min(a.Length,b.Length)<5||Math.Abs(a.Length-b.Length)>Math.Max(a.Length,b.Length)*.18)return 0;
  var d=Enumerable.Range(0,b.Length+1).ToArray();for(var i=1;i<=a.Length;i++){var next=new int[b.Length+1];next[0]=i;for(var j=1;j<=b.Length;j++)next[j]=Math.Min(Math.Min(next[j-1]+1,d[j]+1),d[j-1]+(a[i-1]==b[j-1]?0:1));d=next;}return 1-(double)d[b.Length]/Math.Max(a.Length,b.Length);
 }
 /// <summary>
 /// Deletes nothing. It returns the distinct selected paths, and one failed check throws and voids
 /// the whole plan. Roles are read again from the store, not from scan-time metadata.
 /// </summary>
 public List<string> DeletePlan(IEnumerable<CleanupGroup> groups){
  var files=new List<string>();
  foreach(var g in groups.Where(g=>g.Items.Any(f=>f.Selected))){
   if(!g.Confirmed||!File.Exists(g.Keeper.Entry.Path)||DocumentService.Fingerprint(g.Keeper.Entry.Path)!=g.Keeper.Fingerprint)throw new IOException("유지할 최신 파일이 변경되었습니다. 다시 찾아 확인하세요.");
   foreach(var f in g.Items.Where(f=>f.Selected)){if(!f.CanArchive||f.Protected||f.IsKeeper)throw new IOException("최신·보호 파일은 삭제할 수 없습니다.");if(!File.Exists(f.Entry.Path)||new FileInfo(f.Entry.Path).LinkTarget!=null||DocumentService.Fingerprint(f.Entry.Path)!=f.Fingerprint)throw new IOException("선택 파일이 변경되었습니다. 다시 찾기를 실행하세요.");if(services.Store.Metadata(f.Entry.Path,ShellInterop.Identity(f.Entry.Path)).Role.Length>0)throw new IOException("보호 파일은 삭제할 수 없습니다.");files.Add(f.Entry.Path);}
  }
  return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
 }
 /// <summary>
 /// The first pass validates every group and file before anything moves, so one bad file stops the
 /// whole batch. The second pass checks again just before each move, because each move is awaited.
 /// </summary>
 public async Task ArchiveAsync(IEnumerable<CleanupGroup> groups,Action<Core.Operation>? archived,CancellationToken token)
 {
  var selected=groups.Where(g=>g.Items.Any(f=>f.Selected)).ToArray();
  foreach(var g in selected){
   if(!g.Confirmed)throw new IOException("최신 파일을 먼저 확인하세요.");
   Check(g.Keeper,ref token);
   // The target must resolve inside the file's own _Archive folder.
   foreach(var file in g.Items.Where(f=>f.Selected)){Check(file,ref token);if(!file.CanArchive||services.Store.Metadata(file.Entry.Path,ShellInterop.Identity(file.Entry.Path)).Role.Length>0)throw new IOException("유지·보호 파일은 아카이브할 수 없습니다.");if(!FileService.Inside(Path.Combine(Path.GetDirectoryName(file.Entry.Path)!,"_Archive"),file.Target))throw new IOException("보관 경로가 올바르지 않습니다.");}
  }
  foreach(var group in selected)foreach(var file in group.Items.Where(f=>f.Selected)){Check(group.Keeper,ref token);Check(file,ref token);var target=Path.GetDirectoryName(file.Target)!;Directory.CreateDirectory(target);
   var op=await services.Files.ExecuteAsync("archive",[file.Entry.Path],target,"keep",token);archived?.Invoke(op);
  }
 }
}
public sealed class CleanupFile:NotifyObject
{
 bool selected;
 public FileEntry Entry{get;init;}=new();
 public string Fingerprint{get;init;}="";
 public string Normalized{get;init;}="";
 public string Target{get;internal set;}="";
 public bool Protected=>!string.IsNullOrWhiteSpace(Entry.Meta.Role);
 public bool IsKeeper{get;internal set;}
 public bool Confirmed{get;internal set;}
 /// <summary>
 /// Assigning true has no effect unless the file can be archived.
 /// </summary>
 public bool Selected{get=>selected;set{selected=value&&CanArchive;Changed();}}
 public bool CanArchive=>Confirmed&&!IsKeeper&&!Protected;
 /// <summary>
 /// Clears the selection once Confirmed, IsKeeper or Protected no longer allow archiving.
 /// </summary>
 internal void Refresh()
 {
  if(!CanArchive)selected=false;
  Changed("");
 }
 public string Status=>IsKeeper?(Confirmed?"최신 · 유지":"최신 후보 · 확인 필요"):Protected?Entry.Meta.Role+" · 보호":Confirmed?"보관 후보":"확인 필요";
}
public sealed class CleanupGroup
{ public string Name{get;init;}=""; public string Label=>$"{Name}  ({Items.Count})";
 public bool Confirmed{get;private set;}
 /// <summary>
 /// Single throws unless Keep has marked exactly one file.
 /// </summary>
 public List<CleanupFile> Items{get;init;}=[]; public CleanupFile Keeper=>Items.Single(f=>f.IsKeeper); public string Reason{get;internal set;}=""; public bool Similar{get;init;}
 /// <summary>
 /// IsKeeper and Confirmed are set before Selected, so the setter's CanArchive check sees the new
 /// state. Protected files and the keeper are never preselected.
 /// </summary>
 public void Keep(CleanupFile keeper,bool confirmed=true){if(!Items.Contains(keeper))throw new ArgumentException("이 묶음의 파일을 선택하세요.");Confirmed=confirmed;foreach(var f in Items){f.IsKeeper=ReferenceEquals(f,keeper);f.Confirmed=confirmed;f.Selected=confirmed&&!f.IsKeeper&&!f.Protected;f.Refresh();}}
}
public sealed class CompressionOptions { public string Format { get; set; } = "zip"; public string Level { get; set; } = "normal"; public string Conflict { get; set; } = "keep"; }
public sealed class ExtractionOptions { public string Password { get; set; } = ""; public string Conflict { get; set; } = "keep"; }
