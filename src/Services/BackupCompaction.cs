/*
 * Compacts every saved profile backup under the profile's backups folder while holding a lock on
 * it. For each folder it checks the file list and backup-info.json, copies the user data from
 * explorer.db into a temporary database and swaps it in with File.Replace, keeping the old file.
 * It then rewrites the metadata and verifies the result, restoring the old database and metadata
 * if any step after the swap fails. It returns one result per folder that passed the metadata
 * checks.
 */
using System.Data.Common;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace AIExplorer.Services;

public sealed class BackupCompactionResult { public string Folder { get; set; } = ""; public long Before { get; set; } public long After { get; set; } public string State { get; set; } = ""; public string Error { get; set; } = ""; }
public static class BackupCompaction
{
    /// <summary>
    /// True only when the path's parent folder is exactly root (a direct child), compared
    /// case-insensitively with any trailing separator trimmed.
    /// </summary>
    static bool Inside(string path, string root) => Path.GetDirectoryName(Path.GetFullPath(path))?
        .Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)==true;
    public static List<BackupCompactionResult> Run(string root)
    {
        string b=ProfilePersistence.Backups(root); var r=new List<BackupCompactionResult>();
        if(!Directory.Exists(b) || !ProfileBackupRetention.SafeAncestors(root) || !ProfileBackupRetention.SafeAncestors(b)) return r;
        // The lock stays held until Run returns, so the whole loop runs under it.
        using var _ = ProfileBackupRetention.Lock(root,b);
        foreach(var folder in Directory.EnumerateDirectories(b))
        {
            if(!Inside(folder,b) || !ProfileBackupRetention.SafeAncestors(folder)) continue;
            string db=Path.Combine(folder,"explorer.db"),info=Path.Combine(folder,"backup-info.json");
            if(!File.Exists(db)||!File.Exists(info)) continue;
            string[] allowedMetadata={"explorer.db","api-key.bin","backup-info.json"};
            // The folder is skipped if it holds a subfolder, a reparse point or any name outside
            // the three allowed files.
            if(Directory.EnumerateFileSystemEntries(folder).ToArray().Any(p=>
                (File.GetAttributes(p)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0
                || !allowedMetadata.Contains(Path.GetFileName(p),StringComparer.Ordinal))) continue;
            var res=new BackupCompactionResult{Folder=folder,Before=new FileInfo(db).Length};
            // These variables carry state into the catch and finally blocks: the copy not yet
            // swapped in, the saved old database, and the original metadata text.
            string? temp=null,oldTemp=null,oldMeta=null; bool replaced=false;
            try
            {
                oldMeta=File.ReadAllText(info);
                JsonObject? loaded=JsonNode.Parse(oldMeta)?.AsObject(); if(loaded is null) throw new InvalidDataException();
                JsonObject meta=loaded;
                string source=meta["source"]?.GetValue<string>()??"",reason=meta["reason"]?.GetValue<string>()??"",version=meta["version"]?.GetValue<string>()??"";
                string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // A packaged profile is one under LocalApplicationData\Packages\ whose path ends
                // in \LocalCache\Local\AIExplorer.
                bool packaged=source.StartsWith(Path.Combine(local,"Packages")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)
                    && source.EndsWith("\\LocalCache\\Local\\AIExplorer",StringComparison.OrdinalIgnoreCase);
                // Folders failing these checks are skipped without a result. A field of the wrong
                // JSON type throws instead, and that folder is reported as failed.
                if(!Path.IsPathFullyQualified(source)
                    || (!(ProfileBackupRetention.Canonical(source).Equals(ProfileBackupRetention.Canonical(root),StringComparison.OrdinalIgnoreCase)
                        || ProfileBackupRetention.Canonical(source).Equals(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AIExplorer"),StringComparison.OrdinalIgnoreCase)) && !packaged)
                    || !Version.TryParse(version,out var _) || meta["credential"]?.GetValue<string>()!="Windows 사용자 암호화 형식 그대로 보관"
                    || (!reason.StartsWith("before-",StringComparison.Ordinal)&&!reason.StartsWith("installer-",StringComparison.Ordinal)&&reason!="legacy-source")) continue;
                // The stored hash is compared only when the databaseSha256 field exists.
                if(meta["databaseSha256"] is{} databaseSha256 && databaseSha256.GetValue<string>()!=ProfileBackupRetention.Hash(db))
                    throw new InvalidDataException("기존 백업 파일 확인값이 일치하지 않습니다.");
                if(!ProfileBackupRetention.DatabaseOk(db)) throw new InvalidDataException("기존 백업 무결성을 확인하지 못했습니다.");
                var ro=new SqliteConnectionStringBuilder{DataSource=db,Mode=SqliteOpenMode.ReadOnly,Pooling=false};
                // A database without a docs table is reported as already-compact. The continue
                // skips the later r.Add, so that folder gets only one result.
                using(var c=new SqliteConnection(ro.ToString())){c.Open();if(!ProfileDatabase.HasTable(c,"docs")){res.State="already-compact";res.After=res.Before;r.Add(res);continue;}}
                string before=ProfileDatabase.FileFingerprint(db), originalDatabaseHash=ProfileBackupRetention.Hash(db);
                // Both names sit in the same folder because File.Replace needs its files on one
                // volume.
                temp=Path.Combine(folder,".user-new211-"+Guid.NewGuid().ToString("N")+".db");
                oldTemp=Path.Combine(folder,".search-before211-"+Guid.NewGuid().ToString("N")+".db");
                ProfileDatabase.CopyUserDatabase(db,temp);
                // The copy must carry the same fingerprint, and the original must not have changed
                // during the copy.
                if(ProfileDatabase.FileFingerprint(temp)!=before || originalDatabaseHash!=ProfileBackupRetention.Hash(db)) throw new InvalidDataException("백업 사용자 정보 대조에 실패했습니다.");
                // Reasons starting with before- or installer- give automatic-full, and
                // legacy-source gives preserved-full.
                meta["format"]=2;meta["kind"]=reason.StartsWith("before-")||reason.StartsWith("installer-")?"automatic-full":"preserved-full";
                meta["completed"]=true;meta["databaseBytes"]=new FileInfo(temp).Length;meta["databaseSha256"]=ProfileBackupRetention.Hash(temp);
                string credential=Path.Combine(folder,"api-key.bin");
                meta["credentialPresent"]=File.Exists(credential);meta["credentialBytes"]=File.Exists(credential)?new FileInfo(credential).Length:0L;meta["credentialSha256"]=File.Exists(credential)?ProfileBackupRetention.Hash(credential):null;
                // After this line, db holds the new copy and oldTemp holds the previous database.
                // replaced = true is what enables the restore in catch.
                File.Replace(temp,db,oldTemp); replaced=true; temp=null;
                // The metadata is written to a side file and moved over info, so info never holds
                // a partial write.
                string marker=info+".new211"; File.WriteAllText(marker,meta.ToJsonString(),new System.Text.UTF8Encoding(false));
                File.Move(marker,info,true);
                if(ProfileDatabase.FileFingerprint(db)!=before || !ProfileBackupRetention.DatabaseOk(db)) throw new InvalidDataException("정리 후 백업 사용자 정보 대조에 실패했습니다.");
                // The old database copy is deleted only after the post-swap checks pass.
                res.After=new FileInfo(db).Length;res.State="compacted"; File.Delete(oldTemp); oldTemp=null; replaced=false;
            }
            catch(Exception ex)
            {
                res.State="failed"; res.Error=ex.Message;
                // A restore happens only if the swap took place and the old copy still exists. The
                // original metadata text is written back along with the database.
                if(replaced && oldTemp!=null && File.Exists(oldTemp))
                {
                    try
                    {
                        File.Replace(oldTemp,db,null);oldTemp=null;
                        if(oldMeta!=null) File.WriteAllText(info,oldMeta,new System.Text.UTF8Encoding(false));
                    }
                    catch(Exception restore) { res.Error += " · 복원 확인 필요: " + restore.Message; }
                }
            }
            finally { if(temp!=null&&File.Exists(temp)) File.Delete(temp); string m=info+".new211"; if(File.Exists(m)) File.Delete(m); }
            r.Add(res);
        }
        return r;
    }
}
