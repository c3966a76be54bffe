/*
 * Drives a live MainWindow and the AppServices file layer through user-facing scenarios and checks
 * each outcome with Assert. Each scenario builds its own folders under root and acts through the
 * same controls, routed commands or services a user would reach. The window is shared across
 * scenarios, so the navigation scenarios finish by restoring a single-pane layout at root, giving
 * the next one a known starting view. The archive scenarios first check how compression and
 * extraction handle name conflicts. They then build hostile or corrupted archives and require
 * extraction to throw, leave no output, leave no .aiexplorer-* staging entries and leave sentinel
 * files unchanged.
 */
using System.Buffers.Binary;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using IOPath = System.IO.Path;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    #region Phase 026

    /// <summary>
    /// Puts the left pane on one folder and the right pane on a child of another folder. It then
    /// drives only the right pane's address bar through copy, paste, submit and the level menu, and
    /// the left pane must never move.
    /// </summary>
    public static async Task OperationDualPanelPlainCaseEntryAsync(
        MainWindow w,
        string root,
        string art)
    {
        var left = IOPath.Combine(root, "패널왼쪽");
        var right = IOPath.Combine(root, "패널오른쪽");
        var child = IOPath.Combine(right, "하위");
        Directory.CreateDirectory(left);
        Directory.CreateDirectory(child);
        w.SetSplit(true, false);
        await w.NavigateAsync(left, w.PrimaryPane);
        await w.NavigateAsync(child, w.SecondaryPane);

        var bar = w.SecondaryPane.AddressBar;
        bar.FocusAddress();
        // select the full existing path text
        bar.Input.SelectAll();
        // Copying through the routed command puts the selected text on the clipboard, and matching
        // child proves that the whole path was selected.
        System.Windows.Input.ApplicationCommands.Copy.Execute(null, bar.Input);
        Assert(Clipboard.GetText() == child, "패널 경로 선택 복사");
        // Pasting right over the full selection must leave exactly right in the box, so the paste
        // replaced the selection instead of inserting into it.
        Clipboard.SetText(right);
        System.Windows.Input.ApplicationCommands.Paste.Execute(null, bar.Input);
        Assert(bar.Input.Text == right, "패널 경로 붙여넣기");
        // Only the secondary bar is submitted; after Settle the primary pane must still be at
        // left.
        bar.Submit();
        await Settle();
        Assert(w.SecondaryPane.Location == right && w.PrimaryPane.Location == left, "오른쪽만 이동");

        // Each menu item's Tag holds a folder path, and Single requires exactly one item for root,
        // which is the parent of right; a missing or repeated entry throws.
        var level = bar.BuildLevels().Items.OfType<System.Windows.Controls.MenuItem>()
            .Single(i => Equals(i.Tag, root));
        // invoke the same selected-level handler as a real menu item click
        level.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
        await Settle();
        Assert(w.SecondaryPane.Location == root, "디렉터리 단계 선택");
        // Captures the window after the level jump so the right pane shows root.
        CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(w).Handle), art, "31-패널별주소선택입력", "png");

        // same toolbar control toggles the right pane both on and off;
        // it remains a bordered button in the pressed state
        var compare = (System.Windows.Controls.Button)w.FindName("CompareButton");
        // The first click on the same button must collapse the secondary pane, and the second must
        // show it again with a 1-pixel left border as the pressed look.
        compare.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Assert(w.SecondaryPane.Visibility == Visibility.Collapsed, "좌우 보기 토글 끄기");
        compare.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Assert(w.SecondaryPane.Visibility == Visibility.Visible
            && compare.BorderThickness.Left == 1, "좌우 보기 켜짐 표시");

        // Restores the single-pane layout and puts the primary view back at root for the scenarios
        // that follow.
        w.SetSplit(false, true);
        await w.NavigateAsync(root, null);
    }

    /// <summary>
    /// Checks that the preview's key-registration prompt follows the credential store live: saving
    /// a key removes it, switching tabs keeps it removed, and removing the key brings it back.
    /// </summary>
    public static async Task OperationPanelScopedAiAndRegistrationGuideAsync(
        MainWindow w,
        string root,
        AppServices s)
    {
        // AI belongs to the right-side preview, not the shared top bar
        Assert(w.FindName("SummaryButton") == null, "상단 AI 아이콘 제거");
        // The meeting-notes file is not written here, so it must already exist under root.
        await w.SelectPathAsync(IOPath.Combine(root, "회의록_20261113.txt"), null);
        w.DocumentPreview.Tabs.SelectedIndex = 0;
        // A GUID suffix gives each run a distinct key value; the prompt must disappear after
        // Settle without the preview being reopened.
        s.Credentials.Save("sk-test-" + Guid.NewGuid().ToString("N"));
        await Settle();
        Assert(w.DocumentPreview.KeyState == CredentialState.Registered
            && w.DocumentPreview.ApiRegistrationButton == null,
            "등록 후 안내 즉시 제거");
        // Moving to the second tab must not bring the prompt back while a key is stored.
        w.DocumentPreview.Tabs.SelectedIndex = 1;
        await Settle();
        Assert(w.DocumentPreview.ApiRegistrationButton == null, "탭 재열기 등록 상태");
        // After the key is removed and the window settles, the registration button must exist
        // again.
        s.Credentials.Remove();
        await Settle();
        Assert(w.DocumentPreview.ApiRegistrationButton != null, "삭제 후 안내 갱신");
        // Leaves the first preview tab selected for later scenarios.
        w.DocumentPreview.Tabs.SelectedIndex = 0;
    }

    /// <summary>
    /// The selected folder tab's header must be a Grid with exactly one Button, TextBlock and
    /// Image, and Single throws if any of them is missing or repeated.
    /// </summary>
    public static async Task OperationFolderTabCloseAlignmentAsync(
        MainWindow w,
        string root,
        string art)
    {
        var tabs = (System.Windows.Controls.TabControl)w.FindName("FolderTabs");
        var tab = (System.Windows.Controls.TabItem)tabs.SelectedItem;
        var grid = (System.Windows.Controls.Grid)tab.Header;
        var close = grid.Children.OfType<System.Windows.Controls.Button>().Single();
        var label = grid.Children.OfType<System.Windows.Controls.TextBlock>().Single();
        var icon = grid.Children.OfType<System.Windows.Controls.Image>().Single();
        // Lets layout finish so RenderSize and the transforms below are real before measuring.
        await Settle();

        // Maps an element's render rectangle into grid coordinates and returns its rounded
        // vertical midpoint; for example, top 4 and bottom 28 give 16.
        double Center(System.Windows.Media.Visual visual)
        {
            var b = visual.TransformToAncestor(grid)
                .TransformBounds(new Rect(((System.Windows.UIElement)visual).RenderSize));
            return Math.Round((b.Top + b.Bottom) / 2);
        }
        // The close button and the icon must each be centered within 1 pixel of the label's
        // center.
        Assert(Math.Abs(Center(close) - Center(label)) < 1
            && Math.Abs(Center(icon) - Center(label)) < 1, "세 요소 세로 중앙");
        // The close button must be exactly 24 units high, and its content must be a vector Path.
        Assert(close.ActualHeight == 24 && close.Content is System.Windows.Shapes.Path,
            "닫기 아이콘 크기");
        // The close button's right edge is measured in the tab's own coordinates; a tab 180 wide
        // with the edge at 172 leaves a gap of 8, which falls inside the allowed 6 to 12.
        var closeRight = close.TransformToAncestor(tab)
            .TransformBounds(new Rect(close.RenderSize)).Right;
        Assert(tab.ActualWidth - closeRight is >= 6 and <= 12, "탭 우측 끝 정렬");
        CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(w).Handle), art, "32-탭닫기정렬", "png");
    }

    /// <summary>
    /// Checks that the virtual home and favorites locations work in the right pane on their own,
    /// reported as "home" and "favorites" rather than as file-system folders.
    /// </summary>
    public static async Task OperationFolderCompareHomeTargetAsync(
        MainWindow w,
        string root)
    {
        // Starts from a single pane with both panes already sent to the home label before compare
        // mode is turned on.
        w.SetSplit(false, true);
        await w.NavigateAsync("홈", null);
        await w.NavigateAsync("홈", w.SecondaryPane, false, false);
        // compare mode resolves the virtual HOME independently for the right pane
        w.SetSplit(true, true);
        await Settle();
        Assert(w.SecondaryPane.Location == "home" && w.SecondaryPane.Visibility == Visibility.Visible,
            "홈에서 오른쪽 표시");
        // LastError must stay null and the primary pane must still report home after the split.
        Assert(w.LastError == null && w.PrimaryPane.Location == "home",
            "가상 위치를 프로그램 폴더 아래 home으로 해석하지 않음");
        // The old compare bar and hash-compare controls must not exist under these names at all.
        Assert(w.FindName("CompareBar") == null && w.FindName("HashCompare") == null,
            "폴더 비교 UI 제거");
        var bar = w.SecondaryPane.AddressBar;
        // Typing the label and submitting must resolve to "home" while the input keeps showing the
        // label text.
        bar.Input.Text = "홈";
        bar.Submit();
        await Settle();
        Assert(w.SecondaryPane.Location == "home" && bar.Input.Text == "홈", "우측 홈 입력");
        await w.NavigateAsync("즐겨찾기", w.SecondaryPane);
        Assert(w.SecondaryPane.Location == "favorites" && w.LastError == null, "즐겨찾기에서 독립 탐색");
        // Restores the single-pane view at root.
        w.SetSplit(false, true);
        await w.NavigateAsync(root, null);
    }

    /// <summary>
    /// Each file's text is its own name, so the contents differ. The plan must still treat the
    /// three versions as one group and keep only v3.
    /// </summary>
    public static async Task OperationCleanupRetentionAlreadyVerifiedAsync(
        MainWindow w,
        string root,
        AppServices s)
    {
        // service-level proof of newest-file retention
        var plan = IOPath.Combine(root, "삭제계획");
        Directory.CreateDirectory(plan);
        foreach (var n in new[] { "검토_v1.txt", "검토_v2.txt", "검토_v3.txt" })
            File.WriteAllText(IOPath.Combine(plan, n), n);
        var service = new FileCleanupService(s);
        // ScanAsync groups the folder and DeletePlan turns the groups into paths to delete; only
        // paths are produced, so nothing is removed yet.
        var groups = await service.ScanAsync(plan, false, null, default);
        var victims = service.DeletePlan(groups);
        Assert(victims.Count == 2 && !victims.Any(p => p.EndsWith("v3.txt")), "최신 제외 삭제 대상");
        // verifying the plan does not alter the two files slated for deletion
        Assert(victims.All(File.Exists), "계획 검증은 파일 변경 없음");
    }

    /// <summary>
    /// Covers conflict handling for compression and extraction, then rejection of unsafe ZIP
    /// layouts and of archives whose stored bytes no longer match their checksum.
    /// </summary>
    public static async Task OperationArchiveSafetyAndCorruptionAsync(AppServices s, string root, string outputs, string input, string sourceSignature, string text, string savedZip, string[] expected)
    {
        var occupiedZip = IOPath.Combine(outputs, "동명.zip");
        File.WriteAllText(occupiedZip, "기존 압축 대상 보존");
        // With "keep", an occupied target name must yield a different existing path while the old
        // file keeps its text.
        var kept = ArchiveResult(await s.Files.CompressFilesAsync([text], occupiedZip, new CompressionOptions { Conflict = "keep" }), "compress");
        Assert(!kept.Equals(occupiedZip, StringComparison.OrdinalIgnoreCase)
            && File.Exists(kept) && File.ReadAllText(occupiedZip) == "기존 압축 대상 보존",
            "같은 ZIP 이름은 별도 경로로 저장");
        // Snapshots the outputs tree so the "skip" call can be shown to change nothing and to
        // return null.
        var beforeSkip = ArchiveTree(outputs);
        Assert(await s.Files.CompressFilesAsync([text], occupiedZip, new CompressionOptions { Conflict = "skip" }) == null
            && ArchiveTree(outputs).SequenceEqual(beforeSkip), "압축 skip은 파일 변경 없음");

        var occupiedFolder = IOPath.Combine(outputs, "기존 추출");
        Directory.CreateDirectory(occupiedFolder);
        File.WriteAllText(IOPath.Combine(occupiedFolder, "기존.txt"), "기존 추출 폴더 보존");
        // "keep" on an occupied folder must extract to a new folder holding exactly the expected
        // tree, without merging into the old folder or overwriting its file.
        var extracted = ArchiveResult(
            await s.Files.ExtractFilesAsync(savedZip, occupiedFolder, new ExtractionOptions { Conflict = "keep" }),
            "extract");
        Assert(!extracted.Equals(occupiedFolder, StringComparison.OrdinalIgnoreCase)
            && ArchiveTree(extracted).SequenceEqual(expected)
            && File.ReadAllText(IOPath.Combine(occupiedFolder, "기존.txt")) == "기존 추출 폴더 보존",
            "추출 keep은 기존 폴더와 병합·덮어쓰기하지 않음");
        // The snapshot is retaken because the keep extraction just added a folder.
        beforeSkip = ArchiveTree(outputs);
        Assert(await s.Files.ExtractFilesAsync(savedZip, occupiedFolder, new ExtractionOptions { Conflict = "skip" }) == null
            && ArchiveTree(outputs).SequenceEqual(beforeSkip), "추출 skip은 결과와 원본 보존");
        // Every conflict path must leave the input matching the signature recorded by the caller.
        Assert(FileService.Signature(input) == sourceSignature, "충돌 처리 후 모든 원본 유지");

        var attacks = IOPath.Combine(root, "보안검증");
        Directory.CreateDirectory(attacks);
        // The sentinel sits beside the per-case result folders, so an entry that climbs one level
        // out of a target would land on it.
        var outside = IOPath.Combine(attacks, "outside.txt");
        File.WriteAllText(outside, "외부 sentinel 보존");
        // Forward slashes make the absolute path read as a ZIP entry name.
        var absoluteOutside = IOPath.Combine(attacks, "absolute-outside.txt").Replace('\\', '/');
        (string Name, (string Name, string Text, int? Mode)[] Entries)[] cases =
        [
            ("상위경로", [("../outside.txt", "변경 금지", null)]),
            ("역슬래시상위", [(@"..\outside.txt", "변경 금지", null)]),
            ("중첩탈출", [("nested/../../outside.txt", "변경 금지", null)]),
            ("절대경로", [(absoluteOutside, "변경 금지", null)]),
            ("ADS", [("report.txt:secret", "숨은 스트림 금지", null)]),
            ("예약이름", [("NUL.txt", "예약 이름 금지", null)]),
            ("끝공백", [("report.txt ", "끝 공백 금지", null)]),
            ("끝점폴더", [("folder./file.txt", "폴더 별칭 금지", null)]),
            ("대소문자중복", [("Report.txt", "첫 항목", null), ("report.txt", "둘째 항목", null)]),
            ("동일이름중복", [("same.txt", "첫 항목", null), ("same.txt", "둘째 항목", null)]),
            ("파일폴더충돌", [("folder", "일반 파일", null), ("folder/child.txt", "하위 항목", null)]),
            // Unix symbolic link mode: extraction must reject a link-typed entry
            ("Unix심볼릭링크", [("link", "../outside.txt", unchecked((int)0xA1FF0000))]),
        ];
        // Each case becomes its own ZIP and is extracted with default options. Only the listed
        // exception types count as a rejection, and any other exception escapes and ends the run.
        foreach (var attack in cases)
        {
            var path = IOPath.Combine(attacks, attack.Name + ".zip");
            ArchiveZip(path, attack.Entries);
            var target = IOPath.Combine(attacks, attack.Name + "-결과");
            var rejected = false;
            try { await s.Files.ExtractFilesAsync(path, target); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException
                or NotSupportedException or InvalidOperationException) { rejected = true; }
            Assert(rejected, "안전하지 않은 ZIP 거부: " + attack.Name);
            // A rejection must be all-or-nothing: no target folder or file, an unchanged sentinel
            // and no file at the absolute path.
            Assert(!Directory.Exists(target) && !File.Exists(target)
                && File.ReadAllText(outside) == "외부 sentinel 보존"
                && !File.Exists(IOPath.Combine(attacks, "absolute-outside.txt")),
                "경로 탈출·부분 추출 결과 없음: " + attack.Name);
            // Staging entries must be gone from the whole attack folder after every rejected case.
            Assert(!Directory.EnumerateFileSystemEntries(attacks, ".aiexplorer-*",
                    SearchOption.AllDirectories).Any(),
                "악성 ZIP 거부 후 임시 폴더 정리: " + attack.Name);
        }

        var damageRoot = IOPath.Combine(root, "CRC손상");
        Directory.CreateDirectory(damageRoot);
        var damageOutside = IOPath.Combine(damageRoot, "outside.txt");
        File.WriteAllText(damageOutside, "외부 파일 보존");
        var validZip = IOPath.Combine(damageRoot, "정상-stored.zip");
        // One entry with a known ASCII payload and no compression, so its bytes appear as-is in
        // the file.
        using (var zip = new ZipArchive(File.Create(validZip), ZipArchiveMode.Create))
        using (var stream = zip.CreateEntry("payload.txt", CompressionLevel.NoCompression).Open())
            stream.Write(Encoding.ASCII.GetBytes("PAYLOAD_CRC026_EXPECTED_CONTENT"));
        var zipBytes = File.ReadAllBytes(validZip);
        // Checks the ZIP local file header signature and a compression method of 0, which means
        // stored, before editing raw bytes.
        Assert(BinaryPrimitives.ReadUInt32LittleEndian(zipBytes[0..4]) == 0x04034B50
            && BinaryPrimitives.ReadUInt16LittleEndian(zipBytes[8..10]) == 0, "stored ZIP local header");
        // The data starts after the 30-byte fixed header plus the file-name and extra-field
        // lengths; "payload.txt" is 11 bytes, so with no extra field the payload begins at 41.
        var payloadOffset = 30 + BinaryPrimitives.ReadUInt16LittleEndian(zipBytes[26..28])
            + BinaryPrimitives.ReadUInt16LittleEndian(zipBytes[28..30]);
        Assert(zipBytes[payloadOffset] == (byte)'P', "ZIP 본문 위치");
        // corrupt a byte in the middle of the stored data while preserving the
        // local header and the CRC recorded at write time
        zipBytes[payloadOffset + 3] ^= 90;
        var corruptZip = IOPath.Combine(damageRoot, "본문변조.zip");
        File.WriteAllBytes(corruptZip, zipBytes);

        // compact RAR4 stored fixture; only one byte of its stored payload is
        // changed, leaving the block layout and filename parseable
        var validRar = Convert.FromBase64String("UmFyIRoHAM+QcwAADQAAAAAAAAC+IHQAgCsABwAAAAcAAAAC7kDlBQAAbV0UMAsAIAAAAGZpeHR1cmUudHh0Zml4dHVyZQSwewAABwA=");
        var fixtureBytes = Encoding.ASCII.GetBytes("fixture");
        // The last run of the ASCII bytes is taken as the stored payload, and the assert requires
        // it to lie within the final 32 bytes.
        var rarPayloadEnd = validRar.AsSpan().LastIndexOf(fixtureBytes);
        Assert(rarPayloadEnd > 0 && validRar.Length - rarPayloadEnd < 32, "RAR stored 본문 위치");
        validRar[rarPayloadEnd + 2] ^= 90;
        var corruptRar = IOPath.Combine(damageRoot, "본문변조.rar");
        File.WriteAllBytes(corruptRar, validRar);
        // Both damaged archives go through the same rejection and cleanup checks.
        foreach (var archivePath in new[] { corruptZip, corruptRar })
        {
            var before = FileService.Signature(archivePath);
            // The result name comes from the extension without its dot, so the ZIP case uses a
            // "zip" prefix.
            var result = IOPath.Combine(damageRoot, IOPath.GetExtension(archivePath)[1..] + "-거부결과");
            Exception? rejection = null;
            // Any exception except cancellation counts as a rejection, but the assert below does
            // not accept a NullReferenceException.
            try { await s.Files.ExtractFilesAsync(archivePath, result); }
            catch (Exception ex) when (ex is not OperationCanceledException) { rejection = ex; }
            Assert(rejection is not null and not NullReferenceException, "본문 변조·CRC 불일치 감지");
            Assert(!Directory.Exists(result) && !File.Exists(result)
                && File.ReadAllText(damageOutside) == "외부 파일 보존",
                "최종 미공개·외부 파일 보존");
            // A failed extraction must not touch the archive itself and must remove its staging
            // folders.
            Assert(FileService.Signature(archivePath) == before
                && !Directory.EnumerateFileSystemEntries(damageRoot, ".aiexplorer-*",
                    SearchOption.AllDirectories).Any(),
                "손상 원본 보존·staging 정리");
        }
    }

    /// <summary>
    /// Checks that a tar.gz name conflict keeps the double extension, that same-named files from
    /// different folders both survive zipping, and that a tar using "./" roots extracts correctly.
    /// </summary>
    public static async Task OperationTarSafetyAndCompleteSuccessCasesAsync(AppServices s, string root, string outputs, string text)
    {
        var tarTarget = IOPath.Combine(outputs, "복합충돌.tar.gz");
        var firstTar = ArchiveResult(await s.Files.CompressFilesAsync([text], tarTarget, new CompressionOptions { Format = "targz" }), "compress");
        // Compressing to the same target twice must give a second, distinct path that still ends
        // in .tar.gz.
        var secondTar = ArchiveResult(await s.Files.CompressFilesAsync([text], tarTarget, new CompressionOptions { Format = "targz" }), "compress");
        Assert(firstTar != secondTar && secondTar.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase), "충돌 시 .tar.gz 유지");
        // Re-extracts the renamed archive and compares the file it holds with the source text.
        Assert(File.ReadAllText(IOPath.Combine(ArchiveResult(await s.Files.ExtractFilesAsync(secondTar, IOPath.Combine(outputs, "복합충돌풀기")), "extract"), IOPath.GetFileName(text))) == File.ReadAllText(text), "충돌한 TAR.GZ 재추출");

        // true same-name regression: two directories both contain report.txt
        // with different contents; the archive must keep both files
        var left = IOPath.Combine(root, "동명A");
        var right = IOPath.Combine(root, "동명B");
        Directory.CreateDirectory(left);
        Directory.CreateDirectory(right);
        var leftFile = IOPath.Combine(left, "report.txt");
        var rightFile = IOPath.Combine(right, "report.txt");
        File.WriteAllText(leftFile, "내용 A");
        File.WriteAllText(rightFile, "내용 B");
        var duplicateZip = IOPath.Combine(outputs, "동명선택.zip");
        // Entries whose names end in '/' are directory entries and are skipped; the two file
        // entries must have names that differ even ignoring case.
        using (var archive = ZipFile.OpenRead(ArchiveResult(await s.Files.CompressFilesAsync([leftFile, rightFile], duplicateZip), "compress")))
        {
            var names = archive.Entries.Where(e => !e.FullName.EndsWith('/')).ToArray();
            // Sorting the contents makes the check independent of entry order.
            var values = names.Select(e => { using var reader = new StreamReader(e.Open()); return reader.ReadToEnd(); })
                .OrderBy(x => x).ToArray();
            Assert(names.Length == 2 && names.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 2
                && values.SequenceEqual(["내용 A", "내용 B"]), "동명 파일 두 본문 모두 보존");
        }
        // Zipping must not move or rewrite either source file.
        Assert(File.ReadAllText(leftFile) == "내용 A" && File.ReadAllText(rightFile) == "내용 B", "원본 경로·내용 유지");

        var relativeTar = IOPath.Combine(outputs, "표준상대.tar.gz");
        using (var fs = File.Create(relativeTar))
        using (var gzip = new GZipStream(fs, CompressionLevel.Optimal))
        using (var tar = new TarWriter(gzip))
        {
            // The archive is built by hand with a "./" root, an empty directory and a nested file.
            tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "./"));
            tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "./empty/"));
            using var data = new MemoryStream(Encoding.UTF8.GetBytes("relative tar"));
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "./folder/note.txt") { DataStream = data });
        }
        // Extraction must create the empty directory and the nested file under the returned
        // folder.
        var relativeResult = ArchiveResult(await s.Files.ExtractFilesAsync(
            relativeTar, IOPath.Combine(outputs, "상대풀기")), "extract");
        Assert(Directory.Exists(IOPath.Combine(relativeResult, "empty"))
            && File.ReadAllText(IOPath.Combine(relativeResult, "folder", "note.txt")) == "relative tar",
            "표준 ./ 루트·상대 TAR 해제");
    }
    #endregion
}
