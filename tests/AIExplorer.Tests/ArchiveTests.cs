/*
 * Runs FileService's compress, extract and undo on real files in a temporary root that Dispose
 * deletes. Each call returns an Operation whose done item gives the output path. Tree flattens an
 * output folder for comparison, and NoStaging checks that no .aiexplorer- staging entry is left
 * under the root after an extraction is refused. The cases cover zip, tar.gz, plain gzip, 7z, a
 * password-protected zip, a damaged zip, and entry names that leave the target or clash.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using AIExplorer.Core;
using AIExplorer.Services;

namespace AIExplorer.Tests;

public sealed class ArchiveTests : IDisposable
{
    // The self-tests' own fixtures (NativeTests.CompressionLevels): a 7z holding fixture.txt ("fixture") and a
    // WinZip AES zip whose password is "fixture-only-026".
    const string SevenZip = "N3q8ryccAAOpCVKfEQAAAAAAAABuAAAAAAAAAFUHKikAMxpLeBPqtRo2oF///kXgAAEEBgABCREABwsBAAEjAwEBBV0AAIAADAcACAoB7kDlBQAABQERGQBmAGkAeAB0AHUAcgBlAC4AdAB4AHQAAAAUCgEA8020LmJz3QESCgEA8020LmJz3QETCgEA8020LmJz3QEVBgEAIIC2gQAA";
    const string AesZip = "UEsDBDMAAQhjAAAAcF0AAAAAPgAAACIAAAAPAAsAZml4dHVyZS1hZTIudHh0AZkHAAIAQUUDAAABAgMEBQYHCAkKCwwNDg8Qt6z1wsP3Ilt8w+VI8bilxc2OONBIFdsWzanRYXmrmwuvkZ35nqKdpQ211+XQRVBLAQIzADMAAQhjAAAAcF0AAAAAPgAAACIAAAAPAAsAAAAAAAAAIAAAAAAAAABmaXh0dXJlLWFlMi50eHQBmQcAAgBBRQMAAFBLBQYAAAAAAQABAEgAAAB2AAAAAAA=";

    /// <summary>
    /// Each test instance gets its own root, which holds both the profile and every input and
    /// output.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    readonly AppServices services;
    readonly FileService files;

    public ArchiveTests()
    {
        services = new AppServices(Path.Combine(root, "profile"));
        files = services.Files;
    }

    public void Dispose() { services.Dispose(); Directory.Delete(root, true); }

    /// <summary>
    /// Each entry becomes its path relative to folder with forward slashes; folders end in / and
    /// files are followed by = and their text, and everything is sorted ordinally so expected
    /// arrays can be written in a fixed order.
    /// </summary>
    static string[] Tree(string folder) => [.. Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories)
        .Select(p => Path.GetRelativePath(folder, p).Replace('\\', '/') + (Directory.Exists(p) ? "/" : "=" + File.ReadAllText(p))).Order(StringComparer.Ordinal)];
    /// <summary>
    /// Result takes the To of the single done item, so it throws when the operation is null or has
    /// other than exactly one done item.
    /// </summary>
    static string Result(Operation? operation) => operation!.Items.Single(i => i.State == "done").To;
    /// <summary>
    /// NoStaging looks under the whole root for any entry whose name starts with .aiexplorer-.
    /// </summary>
    bool NoStaging() => !Directory.EnumerateFileSystemEntries(root, ".aiexplorer-*", SearchOption.AllDirectories).Any();

    [Fact]
    public async Task ASelectionIsZippedAndExtractedBackAndUndoRemovesOnlyTheResult()
    {
        var input = Directory.CreateDirectory(Path.Combine(root, "입력", "설계 자료")).FullName;
        Directory.CreateDirectory(Path.Combine(input, "빈 폴더"));
        File.WriteAllText(Path.Combine(input, "리비전.md"), "본문");
        var report = Path.Combine(root, "입력", "한글 보고서.txt");
        File.WriteAllText(report, "보고");
        // The selection names a file inside the folder as well as the folder itself; the archive
        // must hold that file only once, and the empty folder survives as its own entry.
        var zip = await files.CompressFilesAsync([input, report, Path.Combine(input, "리비전.md")], Path.Combine(root, "묶음.zip"), new CompressionOptions { Level = "smallest" });
        using (var archive = ZipFile.OpenRead(Result(zip)))
            Assert.Equal(["설계 자료/", "설계 자료/리비전.md", "설계 자료/빈 폴더/", "한글 보고서.txt"], archive.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        var extracted = Result(await files.ExtractFilesAsync(Result(zip), Path.Combine(root, "풀기")));
        Assert.Equal(["설계 자료/", "설계 자료/리비전.md=본문", "설계 자료/빈 폴더/", "한글 보고서.txt=보고"], Tree(extracted));
        // Extracting again into a folder that now exists goes to the next free name, 풀기 (1).
        Assert.Equal(Path.Combine(root, "풀기 (1)"), Result(await files.ExtractFilesAsync(Result(zip), extracted)));
        // With Conflict set to skip, the same extraction does nothing and returns null.
        Assert.Null(await files.ExtractFilesAsync(Result(zip), extracted, new ExtractionOptions { Conflict = "skip" }));
        // Undoing the extraction removes only that output folder and leaves the zip in place.
        await files.UndoAsync(services.Store.Operations().First(o => o.Type == "extract" && Result(o) == extracted));
        Assert.True(!Directory.Exists(extracted) && File.Exists(Result(zip)));
        // Once the zip has changed since it was made, undoing the compression reports it as
        // changed and keeps it, and the source file is untouched.
        File.AppendAllText(Result(zip), "사용자 변경");
        Assert.StartsWith("변경됨", Assert.Single(await files.UndoAsync(zip!)));
        Assert.True(File.Exists(Result(zip)) && File.Exists(report));
    }

    [Fact]
    public async Task ATarGzKeepsBothExtensionsOnAConflictAndExtracts()
    {
        var text = Path.Combine(root, "note.txt");
        File.WriteAllText(text, "tar 본문");
        var target = Path.Combine(root, "묶음.tar.gz");
        var first = Result(await files.CompressFilesAsync([text], target, new CompressionOptions { Format = "tar.gz" }));
        var second = Result(await files.CompressFilesAsync([text], target, new CompressionOptions { Format = "tar.gz" }));
        // The counter goes before both extensions, giving 묶음 (1).tar.gz.
        Assert.Equal((target, Path.Combine(root, "묶음 (1).tar.gz")), (first, second));
        Assert.Equal(["note.txt=tar 본문"], Tree(Result(await files.ExtractFilesAsync(second, Path.Combine(root, "tar풀기")))));

        // A plain gzip is one file, not a tar.
        var plain = Path.Combine(root, "메모.txt.gz");
        // The .gz is written directly with GZipStream, so it holds one stream and no tar;
        // extraction names the file by dropping .gz.
        using (var gzip = new System.IO.Compression.GZipStream(File.Create(plain), System.IO.Compression.CompressionLevel.Fastest)) gzip.Write("단일 본문"u8);
        Assert.Equal(["메모.txt=단일 본문"], Tree(Result(await files.ExtractFilesAsync(plain, Path.Combine(root, "gz풀기")))));
    }

    [Fact]
    public async Task A7zIsExtracted()
    {
        var input = Path.Combine(root, "합성.7z");
        File.WriteAllBytes(input, Convert.FromBase64String(SevenZip));
        Assert.Equal(["fixture.txt=fixture"], Tree(Result(await files.ExtractFilesAsync(input, Path.Combine(root, "7z")))));
    }

    [Fact]
    public async Task AProtectedZipNeedsItsPassword()
    {
        var input = Path.Combine(root, "암호.zip");
        File.WriteAllBytes(input, Convert.FromBase64String(AesZip));
        // An empty password and a wrong one each fail with InvalidDataException and leave neither
        // an output folder nor staging behind.
        foreach (var password in new[] { "", "wrong-fixture-password" })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => files.ExtractFilesAsync(input, Path.Combine(root, "실패"), new ExtractionOptions { Password = password }));
            Assert.True(!Directory.Exists(Path.Combine(root, "실패")) && NoStaging());
        }
        var output = Result(await files.ExtractFilesAsync(input, Path.Combine(root, "성공"), new ExtractionOptions { Password = "fixture-only-026" }));
        Assert.Equal("synthetic AES ZIP AE-2 fixture 026", File.ReadAllText(Path.Combine(output, "fixture-ae2.txt")));
    }

    [Fact]
    public async Task ADamagedZipIsRefusedWithoutAnyOutput()
    {
        var valid = Path.Combine(root, "정상.zip");
        using (var zip = new ZipArchive(File.Create(valid), ZipArchiveMode.Create))
        using (var stream = zip.CreateEntry("payload.txt", CompressionLevel.NoCompression).Open())
            stream.Write(Encoding.ASCII.GetBytes("PAYLOAD_CRC_EXPECTED_CONTENT"));
        var bytes = File.ReadAllBytes(valid);
        // A zip local header is 30 bytes, followed by the name and extra field whose lengths sit
        // at offsets 26 and 28; adding 3 reaches a byte inside the stored data, and XOR with 90
        // alters it without changing any length, so only the CRC check catches it.
        bytes[30 + BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(26)) + BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(28)) + 3] ^= 90;
        var damaged = Path.Combine(root, "손상.zip");
        File.WriteAllBytes(damaged, bytes);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => files.ExtractFilesAsync(damaged, Path.Combine(root, "손상")));
        // The error message names the CRC, and nothing is left in the target or in staging.
        Assert.Contains("CRC", error.Message);
        Assert.True(!Directory.Exists(Path.Combine(root, "손상")) && NoStaging());
    }

    [Fact]
    public async Task EntriesLeavingTheFolderOrClashingAreRefused()
    {
        // Each case is one archive: a parent-directory name with either separator, an alternate
        // data stream, a reserved device name, two names equal apart from case, and one name used
        // both as a file and as a folder.
        string[][] cases = [["../outside.txt"], [@"..\outside.txt"], ["report.txt:secret"], ["NUL.txt"], ["Report.txt", "report.txt"], ["folder", "folder/child.txt"]];
        foreach (var names in cases)
        {
            var input = Path.Combine(root, "공격.zip");
            using (var zip = ZipFile.Open(input, ZipArchiveMode.Create))
                foreach (var name in names) using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("x");
            var error = await Record.ExceptionAsync(() => files.ExtractFilesAsync(input, Path.Combine(root, "공격결과")));
            // Either exception type passes; the names go into the message to show which case
            // failed.
            Assert.True(error is ArgumentException or InvalidDataException, string.Join(",", names));
            // Besides leaving no output, the ../ entries must not create outside.txt beside the
            // target.
            Assert.True(!Directory.Exists(Path.Combine(root, "공격결과")) && !File.Exists(Path.Combine(root, "outside.txt")) && NoStaging(), string.Join(",", names));
            File.Delete(input);
        }
    }
}
