/*
 * Drives the archive preview and archive command screens end to end against real files. The
 * preview routine writes a ZIP fixture, hooks a counter onto the pane's original-open event, and
 * runs ordered checks through one shared DocumentPane and ArchiveDocumentView: listing, folder
 * navigation, other formats, entry limits, encryption and corruption, cancellation, and handle
 * release. Each check depends on the view state the previous one left behind, and the finally
 * block always clears the listing override, empties the pane and unhooks the counter. The command
 * routine runs five checks that share one set of paths, then resets the test dialog hooks. Two
 * helpers walk the visual tree and compare clipboard image sizes.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using Microsoft.Win32;

namespace AIExplorer.Tests;

/// <summary>실제 ZIP·목록·빠른 미리보기 UI를 구동하는 결정적인 검증입니다.</summary>
public static partial class NativeTests
{
    /// <summary>빠른 미리보기의 실제 ZIP 목록 UI와 배타적 자원 수명</summary>
    public static async Task RunArchivePreviewUiAsync(MainWindow w, AppServices s)
    {
        // Starts from an empty results collection so the Report call at the end covers only the
        // checks in this run.
        results.Clear();
        await w.WhenReady;
        w.SetPreview(true);
        string root = Path.Combine(Work(s), "압축미리보기"); Directory.CreateDirectory(root);
        string zip = Path.Combine(root, "합성목록.zip");
        // Disposing the archive at the end of this block writes the central directory, so the file
        // is complete before any preview reads it.
        using (var writer = File.Create(zip))
        using (var archive = new System.IO.Compression.ZipArchive(writer, System.IO.Compression.ZipArchiveMode.Create))
        {
            // Disposing the writer and then the entry stream finishes each entry before the next
            // CreateEntry call, because a ZipArchive in Create mode allows only one open entry at
            // a time.
            void add(string name, string text)
            {
                var entry = archive.CreateEntry(name);
                using var stream = entry.Open(); using var output = new StreamWriter(stream); output.Write(text);
            }
            // A run of 2000 identical characters compresses well, which lets the first check
            // expect CompressedSize to be below Size.
            add("root.txt", new string('A', 2000));
            // No explicit folder record is written for "문서", so the view has to infer that folder
            // from the entry paths.
            add("문서/보고서.txt", "한글 문서");
            add("문서/하위/deep.md", "# fixture");
            // This entry and the next one are the two rows the first check expects to be flagged
            // UnsafePath.
            add("../escape.txt", "추출하지 않음");
            add("C:/outside.txt", "추출하지 않음");
        }

        DocumentPane preview = w.DocumentPreview;
        ArchiveDocumentView view = preview.ArchiveView;
        int external = 0;
        // Counts every request to open the original file, and every check requires the count to
        // stay at zero.
        Func<FileEntry, Task> tracker = _ => { external++; return Task.CompletedTask; };
        preview.OriginalOpenRequested += tracker;
        try
        {
            await Check("ZIP 내부 목록·한글 경로·암묵적 폴더·크기와 날짜", async () =>
            {
                await preview.ShowAsync(s.Files.Entry(zip));
                Assert(preview.PreviewReady && view.Listing?.Format == "ZIP" && !view.IsLoading, "ZIP 목록 준비");
                Assert(view.Rows.Any(e => e.IsDirectory && e.Name == "문서"), "명시적 폴더 레코드 없이 내부 폴더 생성");
                var rootEntry = view.Rows.Single(e => e.Name == "root.txt");
                Assert(rootEntry.Size == 2000 && rootEntry.CompressedSize > 0 && rootEntry.CompressedSize < rootEntry.Size && rootEntry.Modified.HasValue, "실제 헤더 크기·압축 크기·날짜");
                // escape.txt must not appear next to the archive, which shows the "../" entry was
                // only listed and never written to disk.
                Assert(view.Rows.Count(e => e.UnsafePath) == 2 && !File.Exists(Path.Combine(root, "escape.txt")), "루트 밖 경로는 실행·추출 없이 표에만 표시");
                Assert(external == 0, "원본 앱 자동 실행 없음");
            });

            await Check("내부 폴더 이동·상위 이동·읽기 전용 가상화", () =>
            {
                // The view must list only the direct children of "문서", so deep.md shows up only
                // after the next navigation step.
                Assert(view.NavigateFolder("문서") && view.Rows.Any(e => e.Name == "보고서.txt") && view.Rows.Any(e => e.IsDirectory && e.Name == "하위"), "직접 하위 항목만 탐색");
                Assert(view.NavigateFolder("문서/하위") && view.Rows.Count == 1 && view.Rows[0].Name == "deep.md", "중첩 폴더 탐색");
                // Two GoUp calls walk from "문서/하위" to "문서" and then to the root, where
                // CurrentFolder is the empty string.
                Assert(view.GoUp() && view.CurrentFolder == "문서" && view.GoUp() && view.CurrentFolder == "", "상위·루트 이동");
                // A path that matches no folder returns false and leaves the view at the root.
                Assert(!view.NavigateFolder("../") && view.CurrentFolder == "", "없는 경로는 이동 안 함");
                Assert(view.EntryGrid.IsReadOnly && view.EntryGrid.EnableRowVirtualization && view.EntryGrid.EnableColumnVirtualization && VirtualizingPanel.GetIsVirtualizing(view.EntryGrid), "읽기 전용 행·열 가상화");
                return Task.CompletedTask;
            });

            await Check("합성 7z·RAR·TAR·GZ·TAR.GZ 목록 지원", async () =>
            {
                string seven = Path.Combine(root, "fixture.7z");
                File.WriteAllBytes(seven, Convert.FromBase64String("N3q8ryccAAOpCVKfEQAAAAAAAABuAAAAAAAAAFUHKikAMxpLeBPqtRo2oF///kXgAAEEBgABCREABwsBAAEjAwEBBV0AAIAADAcACAoB7kDlBQAABQERGQBmAGkAeAB0AHUAcgBlAC4AdAB4AHQAAAAUCgEA8020LmJz3QESCgEA8020LmJz3QETCgEA8020LmJz3QEVBgEAIIC2gQAA"));
                string rar = Path.Combine(root, "fixture.rar");
                File.WriteAllBytes(rar, Convert.FromBase64String("UmFyIRoHAM+QcwAADQAAAAAAAAC+IHQAgCsABwAAAAcAAAAC7kDlBQAAbV0UMAsAIAAAAGZpeHR1cmUudHh0Zml4dHVyZQSwewAABwA="));
                string tar = Path.Combine(root, "fixture.tar");
                WriteArchivePreviewTar(tar, false);
                string tgz = Path.Combine(root, "fixture.tar.gz");
                WriteArchivePreviewTar(tgz, true);
                string gz = Path.Combine(root, "fixture.txt.gz");
                using (var output = File.Create(gz))
                using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.SmallestSize))
                    gzip.Write(System.Text.Encoding.UTF8.GetBytes("fixture"));
                // Each ShowAsync call replaces the listing of the previous file, so all assertions
                // look at the format just shown.
                foreach (string path in new[] { seven, rar, tar, gz, tgz })
                {
                    await preview.ShowAsync(s.Files.Entry(path));
                    Assert(preview.PreviewReady && view.Listing?.EntryCount > 0 && view.ErrorMessage == null, Path.GetExtension(path) + " 목록 읽기");
                    if (path == seven || path == rar) Assert(view.Rows.Any(e => e.Name == "fixture.txt"), "7z·RAR 헤더 이름");
                    if (path == tar || path == tgz)
                    {
                        // The TAR fixture holds only "folder/file.txt", so the file becomes
                        // visible only after navigating into the inferred folder.
                        Assert(view.NavigateFolder("folder") && view.Rows.Any(e => e.Name == "file.txt"), "TAR 포장 안의 실제 항목");
                    }
                }
            });

            await Check("큰 목록은 지정한 항목 수까지만 읽고 제한 표시", async () =>
            {
                // A limit of 2 entries on a five-entry ZIP must return exactly 2 entries with
                // Truncated set.
                var listing = await ArchiveListing.ReadAsync(zip, default, 2);
                Assert(listing.Truncated && listing.EntryCount == 2, "항목 수 경계에서 목록 제한");
                // Building folders only from the two entries read keeps the tree small, which is
                // why at most 3 folders are allowed here.
                Assert(listing.Folders.Count <= 3, "제한 후 불필요한 전체 트리 생성 안 함");
            });

            await Check("암호화 데이터의 헤더 표시·손상된 압축 오류 안내", async () =>
            {
                string encrypted = Path.Combine(root, "암호화헤더.zip");
                byte[] bytes = File.ReadAllBytes(zip);
                // The loop stops 10 bytes early so that the i + 8 index stays inside the array.
                for (int i = 0; i < bytes.Length - 10; i++)
                {
                    // In the ZIP format, bytes 6 and 8 are the general-purpose flag of a local
                    // header and of a central directory header, and setting bit 0 marks the entry
                    // as encrypted (for example 0 becomes 1) without changing the data.
                    if (bytes[i] == 'P' && bytes[i + 1] == 'K' && bytes[i + 2] == 3 && bytes[i + 3] == 4) bytes[i + 6] |= 1;
                    if (bytes[i] == 'P' && bytes[i + 1] == 'K' && bytes[i + 2] == 1 && bytes[i + 3] == 2) bytes[i + 8] |= 1;
                }
                File.WriteAllBytes(encrypted, bytes);
                await preview.ShowAsync(s.Files.Entry(encrypted));
                Assert(preview.PreviewReady && view.Listing?.Encrypted is true && view.Rows.Any(e => e.IsEncrypted), "본문 복호화 없이 암호화 표시");

                string broken = Path.Combine(root, "손상.zip"); File.WriteAllText(broken, "not an archive");
                await preview.ShowAsync(s.Files.Entry(broken));
                // Plain text is not a valid archive, so the view must end with an error message
                // and a status text that offers the original app instead.
                Assert(!preview.PreviewReady && !view.IsLoading && !string.IsNullOrWhiteSpace(view.ErrorMessage) && view.StatusText.Contains("원본 앱"), "손상 오류와 원본 앱 대안");
                Assert(external == 0, "오류에서 자동 실행 없음");
            });

            await Check("목록 읽는 동안 UI 응답·다른 선택으로 즉시 취소", async () =>
            {
                var entered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                bool cancelled = false;
                // The override first signals that loading has started and then blocks until the
                // test releases it or the token is cancelled, which holds the preview in its
                // loading state.
                view.ListingOverride = async (path, token) =>
                {
                    entered.TrySetResult(true);
                    try { await release.Task.WaitAsync(token); }
                    catch (OperationCanceledException) { cancelled = true; throw; }
                    // The real read runs only after release, with a 25,000-entry limit.
                    return await ArchiveListing.ReadAsync(path, token, 25_000);
                };
                var pending = preview.ShowAsync(s.Files.Entry(zip));
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(2));
                int heartbeat = 0;
                // This delegate can run only if the UI thread is free while the listing is blocked
                // on a background wait.
                await w.Dispatcher.InvokeAsync(() => heartbeat++, System.Windows.Threading.DispatcherPriority.Input);
                Assert(view.IsLoading && heartbeat == 1, "백그라운드 로딩 중 UI 입력 처리");
                string text = Path.Combine(root, "next.txt"); File.WriteAllText(text, "다음 문서");
                // Selecting a different file must cancel the pending listing, so pending has to
                // finish within two seconds even though release was never set.
                await preview.ShowAsync(s.Files.Entry(text));
                await pending.WaitAsync(TimeSpan.FromSeconds(2));
                // Release is set only after pending has finished, so a result that arrives late
                // must not replace the state of the text file now shown.
                release.TrySetResult(true);
                Assert(cancelled && preview.Current?.Path == text && view.CurrentPath == null && view.Listing == null, "이전 로딩 취소·늦은 결과로 덮어쓰기 방지");
                view.ListingOverride = null;
            });

            await Check("미리보기 정리 후 압축 파일 핸들 해제", async () =>
            {
                await preview.ShowAsync(s.Files.Entry(zip));
                preview.Empty();
                // Opening with FileShare.None throws if the preview still holds any handle on the
                // ZIP, so getting past this line proves Empty released it.
                using (var exclusive = new FileStream(zip, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    Assert(view.CurrentPath == null && view.Rows.Count == 0 && !preview.PreviewReady, "목록·선택·파일 핸들 정리");
                }
            });
        }
        finally
        {
            // Runs even when a check throws, so later tests get a preview without the gate,
            // without content and without the counter.
            view.ListingOverride = null;
            preview.Empty();
            preview.OriginalOpenRequested -= tracker;
            Report(s, "archive");
        }
    }

    /// <summary>
    /// Writes one PAX regular-file entry "folder/file.txt" containing "fixture", optionally inside
    /// a gzip stream. The using declarations dispose in reverse order, so the TarWriter writes its
    /// end blocks first, then the gzip stream flushes, then the file closes.
    /// </summary>
    static void WriteArchivePreviewTar(string path, bool gzip)
    {
        using var output = File.Create(path);
        using Stream writer = gzip
            ? new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true)
            : output;
        using var tar = new System.Formats.Tar.TarWriter(writer, leaveOpen: true);
        using var data = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("fixture"));
        var entry = new System.Formats.Tar.PaxTarEntry(System.Formats.Tar.TarEntryType.RegularFile, "folder/file.txt")
        { DataStream = data, ModificationTime = new DateTimeOffset(2026, 11, 13, 12, 0, 0, TimeSpan.Zero) };
        tar.WriteEntry(entry);
    }

 #region 026 archive commands UI
    /// <summary>
    /// Runs five checks that share the same source file, target ZIP, extraction folder and
    /// screenshot folder, and then requires that the window recorded no error.
    /// </summary>
    public static async Task RunArchiveCommandsUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        string root = Path.Combine(Work(s), "압축화면026"); Directory.CreateDirectory(root);
        string input = Path.Combine(root, "source026.txt"); File.WriteAllText(input, "화면 명령의 실제 압축·해제 검증");
        string zip = Path.Combine(root, "화면압축.zip"), output = Path.Combine(root, "화면풀기");
        string art = Path.Combine(s.DataRoot, "screenshots"); Directory.CreateDirectory(art);
        var c = new ArchiveCommandChecks { w = w, s = s, root = root, input = input, zip = zip, output = output, art = art };
        try
        {
            await Check("압축 아이콘·다중 선택 RMB·폴더 인덱싱 메뉴", () => ArchiveAsync(s, root, w, art, input));
            await Check("상단 압축 실행→미리보기 압축풀기 버튼→실제 결과와 원본 보존", c.ToolbarCompressPreviewExtractAsync);
            await Check("분할 압축 조각에서 메뉴·미리보기·중복 선택 확인", c.SplitArchivePartsAsync);
            await Check("압축 결과 생성으로 검색 결과가 사라지거나 폴더가 바뀌지 않음", c.CompressKeepsSearchResultsAsync);
            await Check("압축·풀기 옵션 창의 현재 창 소유·하단 버튼·암호 정리", c.ArchiveOptionDialogsAsync);
            Assert(w.LastError == null, "압축 화면 예외: " + w.LastError?.ToString());
        }
        finally { w.CompressDialogForTests = null; w.ExtractDialogForTests = null; Report(s, "archive-ui"); }
    }

 #endregion
 #region clipboard
    /// <summary>
    /// Returns false when the clipboard holds no image, and otherwise compares only the pixel width
    /// and height.
    /// </summary>
    static bool ClipboardImageIs(int width, int height)
    {
        BitmapSource? image = System.Windows.Clipboard.GetImage();
        return image != null && image.PixelWidth == width && image.PixelHeight == height;
    }
 #endregion
}
