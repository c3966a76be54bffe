/*
 * Reads the entry list of an archive for the preview without extracting anything. A split part
 * is resolved to its whole set through ArchiveSource, and TAR inside gzip goes through a forward
 * reader because it is one stream. Entry names are kept with '/' separators; a name that is
 * rooted, carries a drive or climbs with ".." is marked unsafe and stays at the top level, and
 * folders are inferred from the other names even without their own records. Reading stops at the
 * limit, and the result says it was cut.
 */
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using AIExplorer.Services;

namespace AIExplorer.Views;

public sealed record ArchiveItem(string Key,string Name,bool IsDirectory,long Size,long CompressedSize,DateTime? Modified,bool IsEncrypted,bool UnsafePath)
{
    /// <summary>Folder holding the entry, "" for the top level and for unsafe names.</summary>
    public string Folder=>UnsafePath||!Key.Contains('/')?"":Key[..Key.LastIndexOf('/')];
    public string Note=>UnsafePath?"위험 경로":IsDirectory?"폴더":IsEncrypted?"암호화":"";
}

public sealed record ArchiveContents(string Path,string Format,IReadOnlyList<ArchiveItem> Entries,IReadOnlySet<string> Folders,bool Truncated)
{
    public int EntryCount=>Entries.Count;
    public bool Encrypted=>Entries.Any(entry=>entry.IsEncrypted);
    /// <summary>
    /// Direct subfolders first, then the files of that folder by name; unsafe names show at the top.
    /// </summary>
    public List<ArchiveItem> Rows(string folder)=>Folders.Where(path=>(path.Contains('/')?path[..path.LastIndexOf('/')]:"")==folder)
        .Select(path=>new ArchiveItem(path,path[(path.LastIndexOf('/')+1)..],true,0,0,null,false,false)).OrderBy(item=>item.Name,StringComparer.CurrentCultureIgnoreCase)
        .Concat(Entries.Where(entry=>(!entry.IsDirectory||entry.UnsafePath)&&entry.Folder==folder).OrderBy(item=>item.Name,StringComparer.CurrentCultureIgnoreCase)).ToList();
}

public static class ArchiveListing
{
    static readonly string[] extensions=[".zip",".7z",".rar",".tar",".gz",".tgz",".gzip"];
    static readonly string[] tarStreams=[".tar.gz",".tgz",".tar.gzip"];
    public static bool IsSupportedExtension(string extension)=>extensions.Contains(extension,StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Numbered parts such as "a.zip.002" or "a.z01" count too, but a bare "a.002" does not.
    /// </summary>
    public static bool IsSupportedPath(string path)=>IsSupportedExtension(Path.GetExtension(path))||ArchiveSource.IsSplitPart(path);
    public static Task<ArchiveContents> ReadAsync(string path,CancellationToken token,int limit)=>Task.Run(()=>
    {
        using var source=new ArchiveSource(ArchiveSource.Resolve(path,token),stream=>stream);
        var entries=new List<ArchiveItem>();bool truncated=false;string format;
        // Reads until one entry past the limit shows that the list was cut.
        void Add(IEntry entry)
        {
            token.ThrowIfCancellationRequested();
            if(entries.Count>=limit){truncated=true;return;}
            var key=entry.Key is {Length:>0} name?name.Replace('\\','/'):Path.GetFileNameWithoutExtension(source.PrimaryPath);
            var unsafePath=key.StartsWith('/')||key.Contains(':')||key.Split('/').Contains("..");
            var isDirectory=entry.IsDirectory||key.EndsWith('/');key=unsafePath?key:key.Trim('/');
            entries.Add(new(key,unsafePath?key:key[(key.LastIndexOf('/')+1)..],isDirectory,entry.Size,entry.CompressedSize,entry.LastModifiedTime,entry.IsEncrypted,unsafePath));
        }
        if(tarStreams.Any(suffix=>source.PrimaryPath.EndsWith(suffix,StringComparison.OrdinalIgnoreCase)))
        {
            using var reader=ReaderFactory.OpenReader(source.Stream,ReaderOptions.ForExternalStream);
            while(!truncated&&reader.MoveToNextEntry())Add(reader.Entry);
            format="TAR.GZ";
        }
        else
        {
            using var archive=source.OpenArchive(ReaderOptions.ForExternalStream);
            foreach(var entry in archive.Entries){Add(entry);if(truncated)break;}
            format=archive.Type switch{ArchiveType.SevenZip=>"7Z",ArchiveType.GZip=>"GZ",var type=>type.ToString().ToUpperInvariant()};
        }
        if(source.PartCount>1)format+=$" · 분할 {source.PartCount}개";
        // Every parent of a safe name is a folder, and so is a directory record itself.
        var folders=new HashSet<string>(StringComparer.Ordinal);
        foreach(var entry in entries.Where(entry=>!entry.UnsafePath))
        {
            if(entry.IsDirectory)folders.Add(entry.Key);
            for(var folder=entry.Folder;folder.Length>0;folder=folder.Contains('/')?folder[..folder.LastIndexOf('/')]:"")folders.Add(folder);
        }
        return new ArchiveContents(source.PrimaryPath,format,entries,folders,truncated);
    },token);
}
