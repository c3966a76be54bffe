/*
 * Drives the archive features end to end against a live main window and its services, checking
 * pass or fail only through Assert. First, toolbar buttons and context-menu items must be enabled
 * according to whether a plain file or a folder is selected. Then one selection is compressed as
 * ZIP and TAR.GZ at three levels and extracted back, and each extracted tree is compared with the
 * expected listing. Later undo checks reuse the normal-level ZIP operations recorded in the first
 * loop, so that loop must run before them. Every result path is read from the returned operation
 * through ArchiveResult, and FileService.Signature comparisons confirm the sources never
 * change.
 */
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace AIExplorer.Tests;
public static partial class NativeTests
{
    static async Task ArchiveAsync(AppServices s, string root, MainWindow w, string art, string input)
    {
        // The window width and hidden preview are set before navigating, so the toolbar layout
        // shown in the later capture follows from them.
        w.Width=1050; w.SetPreview(false); await w.NavigateAsync(root,w.PrimaryPane,true,true);
        // 선정한 파일 하나만으로 상황별 버튼 활성 상태를 검증
        await w.SelectPathAsync(input,w.PrimaryPane); await Settle();
        var compress=(System.Windows.Controls.Button)w.FindName("CompressButton");
        var extract=(System.Windows.Controls.Button)w.FindName("ExtractButton");
        // With one ordinary file selected, compress must be enabled and extract disabled. Both
        // buttons must also hold a 20 by 20 Image as content, so text or other content fails the
        // pattern match.
        Assert(compress.IsEnabled&&!extract.IsEnabled&&compress.Content is System.Windows.Controls.Image ci&&ci.Width==20&&ci.Height==20
            &&extract.Content is System.Windows.Controls.Image ei&&ei.Width==20&&ei.Height==20,
            "20px 압축/해제 아이콘과 선택별 활성 상태");
        var menu=w.PrimaryPane.BuildContextMenu();
        // Single throws when zero or several items carry the header, so a missing or duplicated
        // menu item ends the test with an exception rather than a false assertion.
        Assert(menu.Items.OfType<System.Windows.Controls.MenuItem>().Single(i=>i.Header?.ToString()=="압축하기").IsEnabled&&!menu.Items.OfType<System.Windows.Controls.MenuItem>().Single(i=>i.Header?.ToString()=="압축 풀기").IsEnabled,
            "일반 파일 RMB 압축 가능·풀기 비활성");
        string folder=Path.Combine(root,"등록할폴더"); Directory.CreateDirectory(folder);
        // The folder is created after the earlier listing, so root is navigated again before the
        // folder can be selected.
        await w.NavigateAsync(root,w.PrimaryPane,true,true);
        await w.SelectPathAsync(folder,w.PrimaryPane); menu=w.PrimaryPane.BuildContextMenu();
        Assert(menu.Items.OfType<System.Windows.Controls.MenuItem>()
            .Single(i=>i.Header?.ToString()=="인덱싱 추가/설정").IsEnabled,
            "폴더 RMB 인덱싱 진입점");
        // Saves the window image as a PNG named archive-toolbar-context under art.
        CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(w).Handle),
            art,"archive-toolbar-context","png",false);
    }
    static async Task CompressionLevelsAsync(AppServices s,string root,string outputs,string input,List<string> selected,string[] expected,string sourceSignature,string text)
    {
        Operation? zipOperation=null,extractedOperation=null; string? savedZip=null;
        // Six rounds in all. For example, zip with smallest writes "zip-smallest.zip" in outputs
        // and extracts it into "zip-smallest-풀기".
        foreach(string format in new[]{"zip","tar.gz"}) foreach(string level in new[]{"fast","normal","smallest"})
        {
            string file=Path.Combine(outputs,$"{format}-{level}"+(format=="zip"?".zip":".tar.gz"));
            var operation=await s.Files.CompressFilesAsync(selected,file,new(){Format=format,Level=level});
            // Checks below use the path the operation reports, not the requested file name.
            string packed=ArchiveResult(operation,"compress");
            Assert(File.Exists(packed),$"실제 압축 결과 반환: {level}");
            if(format=="zip")
            {
                using var archive=ZipFile.OpenRead(packed);
                var names=archive.Entries.Select(e=>e.FullName.Replace('\\','/')).ToArray();
                // Names are normalised to forward slashes and compared ignoring case, so "A\b.txt"
                // and "a/B.txt" count as one duplicated entry.
                Assert(names.Distinct(StringComparer.OrdinalIgnoreCase).Count()==names.Length,
                    "중복·부모+자식 선택의 중복 엔트리 제거");
                // TrimEnd('/') accepts the empty-folder record whether or not its name ends with a
                // slash.
                Assert(names.Contains("한글 보고서.txt")&&names.Contains("설계 자료/하위/리비전.md")
                    &&names.Any(e=>e.TrimEnd('/')=="설계 자료/빈 폴더/더빈폴더"),
                    "선택 항목 이름과 빈 하위 폴더 레코드 유지");
            }
            var extracted=await s.Files.ExtractFilesAsync(packed,Path.Combine(outputs,$"{format}-{level}-풀기"));
            string extractedPath=ArchiveResult(extracted,"extract");
            Assert(Directory.Exists(extractedPath)&&ArchiveTree(extractedPath).SequenceEqual(expected),
                $"상대 경로·빈 폴더·파일 길이·SHA256 일치: {level}");
            Assert(FileService.Signature(input)==sourceSignature,"압축과 해제 후 원본 유지");
            // Opening with FileShare.None throws if any handle to the archive is still open. The
            // check therefore fails with an exception when compress or extract leaves the file
            // open.
            using(var exclusive=new FileStream(packed,FileMode.Open,FileAccess.Read,FileShare.None))Assert(exclusive.Length>0,"완료 후 압축 핸들 해제");
            // Only the normal-level ZIP round is kept, for the undo checks further down.
            if(format=="zip"&&level=="normal"){zipOperation=operation;extractedOperation=extracted;savedZip=packed;}
        }
        string locked=Path.Combine(outputs,"암호AE2.zip");
        File.WriteAllBytes(locked,Convert.FromBase64String("UEsDBDMAAQhjAAAAcF0AAAAAPgAAACIAAAAPAAsAZml4dHVyZS1hZTIudHh0AZkHAAIAQUUDAAABAgMEBQYHCAkKCwwNDg8Qt6z1wsP3Ilt8w+VI8bilxc2OONBIFdsWzanRYXmrmwuvkZ35nqKdpQ211+XQRVBLAQIzADMAAQhjAAAAcF0AAAAAPgAAACIAAAAPAAsAAAAAAAAAIAAAAAAAAABmaXh0dXJlLWFlMi50eHQBmQcAAgBBRQMAAFBLBQYAAAAAAQABAEgAAAB2AAAAAAA="));
        string signature=FileService.Signature(locked);
        // With the expected password, extraction must yield fixture-ae2.txt holding the known
        // text.
        var correct=await s.Files.ExtractFilesAsync(locked,Path.Combine(outputs,"암호성공"),new(){Password="fixture-only-026"});
        Assert(File.ReadAllText(Path.Combine(ArchiveResult(correct,"extract"),"fixture-ae2.txt"))=="synthetic AES ZIP AE-2 fixture 026","정상 AE-2 CRC0 암호 ZIP 해제");
        // An empty password and a wrong one must both throw. Cancellation is excluded from the
        // catch, so it propagates instead of counting as the expected failure.
        foreach(string bad in new[]{"","wrong-fixture-password"})
        {
            string target=Path.Combine(outputs,bad.Length==0?"암호누락":"암호오류"); bool failed=false;
            try{await s.Files.ExtractFilesAsync(locked,target,new(){Password=bad});}
            catch(Exception e)when(e is not OperationCanceledException){failed=true;}
            Assert(failed&&!Directory.Exists(target)&&FileService.Signature(locked)==signature,"암호 누락/오류에서 원본과 기존 결과 보존");
        }
        // Staging entries begin with ".aiexplorer-". Any such entry left anywhere under outputs
        // after the failed attempts fails this check.
        Assert(!Directory.EnumerateFileSystemEntries(outputs,".aiexplorer-*",SearchOption.AllDirectories).Any(),"암호 실패 staging 정리");

        // 악성 TAR 연결은 어디에도 따라가지 않고 거부
        string attacks=Path.Combine(root,"TAR연결검증"); Directory.CreateDirectory(attacks);
        string outside=Path.Combine(attacks,"outside.txt"); File.WriteAllText(outside,"외부 보존");
        foreach(var kind in new[]{TarEntryType.SymbolicLink,TarEntryType.HardLink})
        {
            string tar=Path.Combine(attacks,kind+".tar");
            // Each tar holds one entry named "link" of the given link type, pointing at
            // "../outside.txt". Resolved from the target folder inside attacks, that path reaches
            // outside.txt.
            using(var stream=File.Create(tar)){using var writer=new TarWriter(stream);writer.WriteEntry(new PaxTarEntry(kind,"link"){LinkName="../outside.txt"});}
            string target=Path.Combine(attacks,kind+"-결과"); bool rejected=false;
            try{await s.Files.ExtractFilesAsync(tar,target);}
            catch(Exception e)when(e is IOException or InvalidDataException or ArgumentException or NotSupportedException or InvalidOperationException){rejected=true;}
            Assert(rejected&&!Directory.Exists(target)&&File.ReadAllText(outside)=="외부 보존","TAR 연결 항목을 따라가지 않음: "+kind);
        }
        // 7z·RAR은 헤더만이 아니라 실제로 단일 파일을 추출해 본문을 검증
        string sevenZip=Path.Combine(outputs,"합성.7z");
        File.WriteAllBytes(sevenZip,Convert.FromBase64String("N3q8ryccAAOpCVKfEQAAAAAAAABuAAAAAAAAAFUHKikAMxpLeBPqtRo2oF///kXgAAEEBgABCREABwsBAAEjAwEBBV0AAIAADAcACAoB7kDlBQAABQERGQBmAGkAeAB0AHUAcgBlAC4AdAB4AHQAAAAUCgEA8020LmJz3QESCgEA8020LmJz3QETCgEA8020LmJz3QEVBgEAIIC2gQAA"));
        string rar=Path.Combine(outputs,"합성.rar");
        File.WriteAllBytes(rar,Convert.FromBase64String("UmFyIRoHAM+QcwAADQAAAAAAAAC+IHQAgCsABwAAAAcAAAAC7kDlBQAAbV0UMAsAIAAAAGZpeHR1cmUudHh0Zml4dHVyZQSwewAABwA="));
        foreach(string archive in new[]{sevenZip,rar})
        {
            // Path.GetExtension gives ".7z" or ".rar", and [1..] drops the dot, so the output
            // folders are "7z-실제추출" and "rar-실제추출".
            var extracted=await s.Files.ExtractFilesAsync(archive,Path.Combine(outputs,Path.GetExtension(archive)[1..]+"-실제추출"));
            Assert(File.ReadAllText(Path.Combine(ArchiveResult(extracted,"extract"),"fixture.txt"))=="fixture",Path.GetExtension(archive)+" 헤더뿐 아니라 실제 본문 추출");
        }
        // 생성·수정·추출·compensating undo 이력 저장
        Assert(zipOperation!=null&&extractedOperation!=null&&s.Store.Operations().Any(o=>o.Id==zipOperation.Id)&&s.Store.Operations().Any(o=>o.Id==extractedOperation.Id),"압축·추출 성공 작업 이력 저장");
        var newZip=await s.Files.CompressFilesAsync(new[]{text},Path.Combine(outputs,"되돌리기.zip"));
        string unmodified=ArchiveResult(newZip,"compress");
        var unpack=await s.Files.ExtractFilesAsync(unmodified,Path.Combine(outputs,"되돌리기풀기"));
        string newFolder=ArchiveResult(unpack,"extract");
        // The archive is extracted first and undone first, so the ZIP still exists when the
        // extract undo runs and the check can prove it was left in place.
        await s.Files.UndoAsync(unpack);
        Assert(!Directory.Exists(newFolder)&&File.Exists(unmodified)&&File.Exists(text),"추출 되돌리기는 생성 루트만 제거");
        await s.Files.UndoAsync(newZip);
        Assert(!File.Exists(unmodified)&&File.Exists(text),"압축 되돌리기는 생성 ZIP만 제거");
        string modifiedZip=ArchiveResult(zipOperation!,"compress");
        // Appending text changes the ZIP after it was created. Undo must then keep the file and
        // return a line starting with "변경됨".
        File.AppendAllText(modifiedZip,"사용자 변경");
        var archiveUndo=await s.Files.UndoAsync(zipOperation!);
        Assert(File.Exists(modifiedZip)&&archiveUndo.Any(line=>line.StartsWith("변경됨",StringComparison.Ordinal)),"사용자가 변경한 ZIP 보존");
        string extractedFolder=ArchiveResult(extractedOperation!,"extract");
        string modified=Path.Combine(extractedFolder,"한글 보고서.txt"); File.AppendAllText(modified,"사용자 편집");
        // The edited extracted file must survive undo with the appended text still at its end, and
        // undo must report it as changed.
        var undo=await s.Files.UndoAsync(extractedOperation!);
        Assert(File.Exists(modified)&&File.ReadAllText(modified).EndsWith("사용자 편집",StringComparison.Ordinal)&&undo.Any(line=>line.StartsWith("변경됨",StringComparison.Ordinal)),"사용자가 변경한 추출 결과 보존");
        Assert(FileService.Signature(input)==sourceSignature,"되돌리기 후 원본 전체 보존");

        // 압축과 추출 각각 사전 취소와 진행 중 취소를 검증
        string cancelRoot=Path.Combine(root,"취소"),cancellationInput=Path.Combine(cancelRoot,"입력"),cancellationOutputs=Path.Combine(cancelRoot,"출력");
        Directory.CreateDirectory(cancellationInput);Directory.CreateDirectory(cancellationOutputs);
        // Seed 2602 makes the 8 MiB of random bytes identical on every run. The three files
        // written from it total 24 MiB of data that is hard to compress.
        var random=new byte[8*1024*1024];new Random(2602).NextBytes(random);
        foreach(string file in new[]{"first.bin","second.bin","third.bin"})File.WriteAllBytes(Path.Combine(cancellationInput,file),random);
        string[] cancellationSources=Directory.GetFiles(cancellationInput);
        string cancellationSignature=FileService.Signature(cancellationInput);
        // The archive built here sits in cancelRoot, outside cancellationOutputs, and serves as
        // the input for the extraction cancellation checks.
        string cancellationArchive=ArchiveResult(await s.Files.CompressFilesAsync(cancellationSources,Path.Combine(cancelRoot,"취소원본.zip")),"compress");
        using(var preCancelled=new CancellationTokenSource())
        {
            // The token is cancelled before either call, so both calls must throw
            // OperationCanceledException and leave no output at their target paths.
            preCancelled.Cancel(); bool cancelledBeforeStart=false;
            try{await s.Files.CompressFilesAsync(cancellationSources,Path.Combine(cancellationOutputs,"사전취소.zip"),null,preCancelled.Token);}
            catch(OperationCanceledException){cancelledBeforeStart=true;}
            Assert(cancelledBeforeStart&&!File.Exists(Path.Combine(cancellationOutputs,"사전취소.zip")),"시작 전 압축 취소");
            cancelledBeforeStart=false;try{await s.Files.ExtractFilesAsync(cancellationArchive,Path.Combine(cancellationOutputs,"사전취소풀기"),null,preCancelled.Token);}
            catch(OperationCanceledException){cancelledBeforeStart=true;}
            Assert(cancelledBeforeStart&&!Directory.Exists(Path.Combine(cancellationOutputs,"사전취소풀기")),"시작 전 추출 취소");
        }
        // false runs compression and true runs extraction, each with a fresh token source.
        foreach(bool extract in new[]{false,true})
        {
            using var mid=new CancellationTokenSource();bool entered=false;
            string final=Path.Combine(cancellationOutputs,extract?"진행취소풀기":"진행취소.zip");
            // The callback cancels mid on the first progress value with BytesDone or Done above
            // zero. The entered flag makes that happen only once.
            using var scope=new OperationScope("archive026-cancel-"+Guid.NewGuid().ToString("N"),value=>{
                if(!entered&&(value.BytesDone>0||value.Done>0)){entered=true;mid.Cancel();}});
            bool cancelled=false;
            try
            {
                if(extract)await s.Files.ExtractFilesAsync(cancellationArchive,final,null,mid.Token);
                else await s.Files.CompressFilesAsync(cancellationSources,final,null,mid.Token);
            }catch(OperationCanceledException){cancelled=true;}
            // entered shows that cancellation came after work had started, not before.
            Assert(entered&&cancelled,$"{(extract?"추출":"압축")} 진행 콜백에서 결정적으로 취소");
            // The final path must exist neither as a file nor as a folder.
            Assert(!File.Exists(final)&&!Directory.Exists(final),"미완료 최종 결과 미공개");
            Assert(!Directory.EnumerateFileSystemEntries(cancelRoot,".aiexplorer-*",SearchOption.AllDirectories).Any(),"취소 후 staging·임시 파일 정리");
            // The inputs and the earlier archive must still be intact after cancellation.
            Assert(FileService.Signature(cancellationInput)==cancellationSignature&&File.Exists(cancellationArchive),"취소 후 원본 보존");
        }
    }
}
