/*
 * Exercises FileService on real temporary folders. It covers listing, saved views, creating items,
 * and the ExecuteAsync operations rename, move, copy and archive under the different conflict
 * answers, most of them followed by UndoAsync. All tests in an instance share one AppServices
 * profile, whose Store holds metadata and the operation ledger that undo reads back. Conflict
 * answers are strings such as keep, skip and replace, or a "files|folders" pair such as
 * replace|merge.
 */
using AIExplorer.Core;
using AIExplorer.Services;

namespace AIExplorer.Tests;

public sealed class FileServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own temporary root,
    /// with the profile inside it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    readonly AppServices services;
    readonly Store store;
    readonly FileService files;

    public FileServiceTests()
    {
        services = new AppServices(Path.Combine(root, "profile"));
        store = services.Store;
        files = services.Files;
    }

    /// <summary>
    /// The services are disposed before the recursive delete.
    /// RenameIsUndoneFromTheLedgerAfterARestart has already disposed them, so for that test this is
    /// a second call.
    /// </summary>
    public void Dispose() { services.Dispose(); Directory.Delete(root, true); }

    /// <summary>
    /// Directory.CreateDirectory does not fail on an existing folder, so asking for the same name
    /// twice returns the same path.
    /// </summary>
    string Folder(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;
    static string Write(string folder, string name, string text) { var path = Path.Combine(folder, name); File.WriteAllText(path, text); return path; }

    [Fact]
    public async Task ListsAFolderShowingHiddenItemsOnlyWhenTheSettingSaysSo()
    {
        var folder = Folder("목록");
        // Dot-prefixed names, including the .aiexplorer-backup-1 entry, are expected to be left
        // out of the default listing.
        Write(folder, "보고서_v2.txt", "2"); Write(folder, "보고서_v1.txt", "1"); Write(folder, ".숨김", "h"); Write(folder, ".aiexplorer-backup-1", "b");
        Directory.CreateDirectory(Path.Combine(folder, "하위"));
        var listing = await files.ListAsync(folder);
        // Order() makes the check independent of the listing's own sort. The _v2 file is flagged
        // IsLatest because the two report names form one version group.
        Assert.Equal(["보고서_v1.txt", "보고서_v2.txt", "하위"], listing.Items.Select(e => e.Name).Order());
        Assert.True(listing.Items.Single(e => e.Name == "보고서_v2.txt").IsLatest && listing.Items.Single(e => e.Name == "하위").IsDirectory);
        // Changing the live Settings object takes effect on the next ListAsync, without saving the
        // settings.
        services.Settings.ShowHidden = true;
        Assert.Contains((await files.ListAsync(folder)).Items, e => e.Name == ".숨김");
    }

    [Fact]
    public void RecentFavouriteAndTagViewsShowExistingSavedItems()
    {
        var folder = Folder("보기");
        var recent = Write(folder, "최근.txt", "r");
        var favourite = files.Entry(Write(folder, "즐겨찾기.txt", "f"));
        favourite.Meta.Favorite = true; favourite.Meta.Tags.Add("업무/계획"); store.SaveMeta(favourite.Meta);
        // This favourite is deleted from disk right after its metadata is saved, so Favorites has
        // to drop saved entries whose file is gone.
        var gone = files.Entry(Write(folder, "지움.txt", "g"));
        gone.Meta.Favorite = true; store.SaveMeta(gone.Meta); File.Delete(gone.Path);
        store.Recent(recent, "file");
        Assert.Equal([recent], files.SavedEntries("recent").Select(e => e.Path));
        Assert.Equal([favourite.Path], files.Favorites().Select(e => e.Path));
        // The tag view for 업무 finds the file tagged 업무/계획. Tagged("업") on the next line finds
        // nothing, because 업 is only a partial segment.
        Assert.Equal([favourite.Path], files.SavedEntries("tag", "업무").Select(e => e.Path));
        Assert.Empty(files.Tagged("업"));
    }

    [Fact]
    public async Task NewFolderTakesAFreeNameAndAnInvalidNameIsRefused()
    {
        var parent = Folder("새항목");
        var first = files.Create(parent, "새 폴더", true);
        // Creating the same name again gets the suffix " (1)" instead of failing.
        var second = files.Create(parent, "새 폴더", true);
        Assert.Equal(Path.Combine(parent, "새 폴더 (1)"), second);
        Assert.True(Directory.Exists(first) && Directory.Exists(second));
        // Every one of these names is refused: a colon, a reserved device name even with an
        // extension, a trailing dot, an empty name and a pipe.
        foreach (var name in new[] { "a:b", "NUL.txt", "끝점.", "", "a|b" })
            Assert.Throws<ArgumentException>(() => files.Create(parent, name, false));
        // Undo locates the create entry in the ledger by its type and target, deletes the folder,
        // and returns one message per item.
        Assert.Equal(["삭제: " + second], await files.UndoAsync(store.Operations().First(o => o.Type == "create" && o.Items[0].To == second)));
        Assert.False(Directory.Exists(second));
    }

    [Fact]
    public async Task RenameIsUndoneFromTheLedgerAfterARestart()
    {
        var folder = Folder("이름");
        var file = Write(folder, "before.txt", "내용");
        // The tag is saved before the rename and is expected to follow the file to after.txt.
        var meta = files.Entry(file).Meta; meta.Tags.Add("유지"); store.SaveMeta(meta);
        var operation = await files.ExecuteAsync("rename", [file], "after.txt", "keep");
        var renamed = Path.Combine(folder, "after.txt");
        Assert.True(File.Exists(renamed) && !File.Exists(file) && files.Entry(renamed).Meta.Tags.Contains("유지"));
        // Disposing and then reopening the same profile shows that the ledger entry and the
        // metadata are read back from disk.
        services.Dispose();
        using var reopened = new AppServices(Path.Combine(root, "profile"));
        var saved = reopened.Store.Operations().Single(o => o.Id == operation.Id);
        // Undo runs on the reloaded record and marks it Undone in the store. The tag moves back
        // with the file.
        Assert.Equal(["복원: " + file], await reopened.Files.UndoAsync(saved));
        Assert.True(File.Exists(file) && !File.Exists(renamed) && reopened.Store.Operations().Single(o => o.Id == operation.Id).Undone);
        Assert.Contains("유지", reopened.Files.Entry(file).Meta.Tags);
    }

    [Fact]
    public async Task ARenameOfOnlyTheCaseGoesAheadAndIsUndone()
    {
        var folder = Folder("CaseFolder");
        File.WriteAllText(Path.Combine(folder, "note.txt"), "대소문자");
        // The folder itself is renamed, and only the letter case changes.
        var operation = await files.ExecuteAsync("rename", [folder], "casefolder", "keep");
        // The pattern "?ase*" matches both spellings, so reading back the name shows the real
        // on-disk case whether or not the file system ignores case.
        Assert.Equal(["casefolder"], Directory.GetDirectories(root, "?ase*").Select(Path.GetFileName));
        Assert.StartsWith("복원:", Assert.Single(await files.UndoAsync(operation)));
        Assert.Equal(["CaseFolder"], Directory.GetDirectories(root, "?ase*").Select(Path.GetFileName));
    }

    [Fact]
    public async Task MoveIsUndoneAndAMoveIntoTheSameFolderIsSkipped()
    {
        var source = Folder("이동원본");
        var target = Folder("이동대상");
        var file = Write(source, "자료.txt", "이동");
        // Moving a file into the folder it already sits in gives the state skipped and leaves the
        // file in place.
        Assert.Equal("skipped", (await files.ExecuteAsync("move", [file], source, "keep")).Items.Single().State);
        var operation = await files.ExecuteAsync("move", [file], target, "keep");
        Assert.True(File.Exists(Path.Combine(target, "자료.txt")) && !File.Exists(file));
        // Each moved item records a signature that starts with stat-v1:.
        Assert.StartsWith("stat-v1:", operation.Items.Single().Signature);
        // Undo updates this same operation object, so operation.Undone can be checked without
        // reloading it from the store.
        await files.UndoAsync(operation);
        Assert.True(File.Exists(file) && !File.Exists(Path.Combine(target, "자료.txt")) && operation.Undone);
    }

    [Fact]
    public async Task CopyConflictsKeepBothReplaceOrSkip()
    {
        var source = Folder("충돌원본");
        var target = Folder("충돌대상");
        var file = Write(source, "자료.txt", "새 내용");
        var existing = Write(target, "자료.txt", "기존 내용");
        // With skip, the existing target file keeps its old content.
        Assert.Equal("skipped", (await files.ExecuteAsync("copy", [file], target, "skip")).Items.Single().State);
        Assert.Equal("기존 내용", File.ReadAllText(existing));
        // With keep, the counter goes before the extension: 자료.txt becomes 자료 (1).txt.
        var kept = await files.ExecuteAsync("copy", [file], target, "keep");
        Assert.Equal(Path.Combine(target, "자료 (1).txt"), kept.Items.Single().To);
        // With replace, the target is overwritten, and the item's Backup path points at a file
        // that still exists.
        var replaced = await files.ExecuteAsync("copy", [file], target, "replace");
        Assert.True(File.ReadAllText(existing) == "새 내용" && File.Exists(replaced.Items.Single().Backup));
        // Undoing the replace puts the old content back from that backup.
        await files.UndoAsync(replaced);
        Assert.Equal("기존 내용", File.ReadAllText(existing));
        // Only the two data files are listed afterwards, so the backup is not among the target's
        // entries.
        Assert.Equal(["자료 (1).txt", "자료.txt"], (await files.ListAsync(target)).Items.Select(e => e.Name).Order());
        // Into its own folder, even "replace" gives a new name instead of overwriting the source.
        Assert.Equal(Path.Combine(source, "자료 (1).txt"), (await files.ExecuteAsync("copy", [file], source, "replace")).Items.Single().To);
    }

    [Fact]
    public async Task AFileAndAFolderOfTheSameNameAreKeptUnderNewNames()
    {
        var source = Folder("종류원본");
        var target = Folder("종류대상");
        var file = Write(source, "자료", "파일");
        var folder = Directory.CreateDirectory(Path.Combine(source, "묶음")).FullName;
        Directory.CreateDirectory(Path.Combine(target, "자료")); Write(target, "묶음", "대상 파일");
        // A file meeting a folder of the same name, or a folder meeting a file, is a kind clash.
        // Even under replace|merge both are kept under " (1)" names, item order follows the input
        // order, and the existing entries are left as they were.
        var operation = await files.ExecuteAsync("copy", [file, folder], target, "replace|merge");
        Assert.Equal([Path.Combine(target, "자료 (1)"), Path.Combine(target, "묶음 (1)")], operation.Items.Select(i => i.To));
        Assert.True(Directory.Exists(Path.Combine(target, "자료")) && File.ReadAllText(Path.Combine(target, "묶음")) == "대상 파일");
    }

    [Fact]
    public async Task FolderMergeAddsOnlyNewItemsAndUndoRemovesThem()
    {
        var source = Directory.CreateDirectory(Path.Combine(Folder("병합원본"), "project")).FullName;
        var target = Directory.CreateDirectory(Path.Combine(Folder("병합대상"), "project")).FullName;
        Directory.CreateDirectory(Path.Combine(source, "nested")); Directory.CreateDirectory(Path.Combine(target, "nested"));
        Write(source, Path.Combine("nested", "same.txt"), "새 파일"); Write(source, "new.txt", "추가"); Directory.CreateDirectory(Path.Combine(source, "empty"));
        Write(target, Path.Combine("nested", "same.txt"), "기존 파일"); Write(target, "only.txt", "대상 전용");
        // Copying project onto its namesake under keep|merge merges the two folders. The clashing
        // nested file is kept as same (1).txt beside the original, and new files and empty folders
        // are added.
        var operation = await files.ExecuteAsync("copy", [source], Path.GetDirectoryName(target)!, "keep|merge");
        Assert.Equal("merged", operation.Items[0].State);
        Assert.Equal("기존 파일", File.ReadAllText(Path.Combine(target, "nested", "same.txt")));
        Assert.Equal("새 파일", File.ReadAllText(Path.Combine(target, "nested", "same (1).txt")));
        Assert.True(File.Exists(Path.Combine(target, "new.txt")) && Directory.Exists(Path.Combine(target, "empty")));
        // Undo removes only what the merge added, leaving only.txt and the original nested
        // same.txt.
        await files.UndoAsync(operation);
        Assert.Equal(["nested", "only.txt"], Directory.EnumerateFileSystemEntries(target).Select(Path.GetFileName).Order());
        Assert.Equal(["same.txt"], Directory.EnumerateFileSystemEntries(Path.Combine(target, "nested")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task AMoveMergeEmptiesTheSourceAndUndoRebuildsIt()
    {
        var source = Directory.CreateDirectory(Path.Combine(Folder("이동병합원본"), "project")).FullName;
        var target = Directory.CreateDirectory(Path.Combine(Folder("이동병합대상"), "project")).FullName;
        Write(source, "same.txt", "incoming"); Write(source, "new.txt", "new"); Write(target, "same.txt", "original");
        // The source folder's signature is taken before the move, so it can be compared after undo
        // rebuilds the folder.
        var signature = FileService.Signature(source);
        // With replace|merge, same.txt is overwritten and every item moves, so the emptied source
        // folder no longer exists.
        var operation = await files.ExecuteAsync("move", [source], Path.GetDirectoryName(target)!, "replace|merge");
        Assert.True(!Directory.Exists(source) && File.ReadAllText(Path.Combine(target, "same.txt")) == "incoming");
        // After undo, the target again holds only same.txt with its original content, and new.txt
        // is gone.
        await files.UndoAsync(operation);
        Assert.Equal(signature, FileService.Signature(source));
        Assert.Equal(["same.txt"], Directory.EnumerateFileSystemEntries(target).Select(Path.GetFileName));
        Assert.Equal("original", File.ReadAllText(Path.Combine(target, "same.txt")));
    }

    [Fact]
    public async Task ACopyChangedBeforeVerificationIsNeverPublished()
    {
        var source = Folder("검증원본");
        var target = Folder("검증대상");
        var file = Write(source, "data.txt", new string('x', 4096));
        // The Progress event reports a verify step with a path in Current. The handler overwrites
        // that path, so verification fails with IOException and nothing may appear in the target.
        Action<JobProgress> tamper = p => { if (p.Type == "verify") File.WriteAllText(p.Current, "변조"); };
        // Each handler is removed in a finally block, so it cannot affect the next run.
        files.Progress += tamper;
        try { await Assert.ThrowsAsync<IOException>(() => files.ExecuteAsync("copy", [file], target, "keep")); }
        finally { files.Progress -= tamper; }
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));
        using var cancel = new CancellationTokenSource();
        // The second run cancels at the same verify step. ThrowsAnyAsync also accepts subclasses
        // such as TaskCanceledException, and the target must again stay empty.
        Action<JobProgress> stop = p => { if (p.Type == "verify") cancel.Cancel(); };
        files.Progress += stop;
        try { await Assert.ThrowsAnyAsync<OperationCanceledException>(() => files.ExecuteAsync("copy", [file], target, "keep", cancel.Token)); }
        finally { files.Progress -= stop; }
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));
    }

    [Fact]
    public async Task UndoLeavesAnArchivedFileChangedSinceAlone()
    {
        var folder = Folder("보관");
        var archive = Folder(Path.Combine("보관", "_Archive"));
        var file = Write(folder, "대용량_v1.bin", "원본");
        // Archive moves the file into _Archive.
        var operation = await files.ExecuteAsync("archive", [file], archive, "keep");
        // Appending to the archived copy changes it after the move.
        File.AppendAllText(operation.Items[0].To, "수정");
        // Undo reports that item as changed and leaves it in _Archive instead of moving it back.
        Assert.StartsWith("변경됨", Assert.Single(await files.UndoAsync(operation)));
        Assert.True(File.Exists(operation.Items[0].To) && !File.Exists(file));
    }

    [Fact]
    public async Task ABatchRenameFailsOnATakenNameAndRecordsARename()
    {
        var folder = Folder("일괄");
        var file = Write(folder, "a.txt", "a");
        Write(folder, "b.txt", "b");
        // BatchOperation is driven directly here. Moving a.txt onto the existing b.txt throws
        // under ConflictPolicy.Fail.
        using (var taken = new BatchOperation(files, "move", folder, [new MoveRecord(file, Path.Combine(folder, "b.txt"))]))
            Assert.Throws<IOException>(() => taken.Perform(folder, true, FileService.ConflictPolicy.Fail));
        using var batch = new BatchOperation(files, "move", folder, [new MoveRecord(file, Path.Combine(folder, "c.txt"))]);
        // A move that stays in the same folder is recorded with the type rename.
        batch.Perform(folder, true, FileService.ConflictPolicy.Fail);
        Assert.Equal("rename", batch.Operation.Type);
        // AssertOpen returns the new path for this operation, and the operation is stored in the
        // ledger.
        Assert.Equal(Path.Combine(folder, "c.txt"), FileService.AssertOpen(Path.Combine(folder, "c.txt"), batch.Operation));
        Assert.Contains(store.Operations(), o => o.Id == batch.Operation.Id);

        // A paste takes the conflict dialog's "files|folders" answer as it is: skip leaves both.
        var target = Folder("붙여넣기");
        Write(target, "c.txt", "대상");
        using var paste = new BatchOperation(files, "copy", target, [new MoveRecord(Path.Combine(folder, "c.txt"))]);
        // Perform also takes the conflict answer as a string, here skip for files and merge for
        // folders.
        paste.Perform(target, false, "skip|merge");
        Assert.Equal("skipped", Assert.Single(paste.Operation.Items).State);
        Assert.Equal(["c.txt"], Directory.GetFiles(target).Select(Path.GetFileName));
    }
}
