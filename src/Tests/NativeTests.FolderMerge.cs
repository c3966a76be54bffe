/*
 * Runs automated checks against the live app's window and file services. The window check places a
 * normal-state window on each monitor, then maximizes and restores it twice. It asserts that the
 * painted frame and content stay inside that monitor's work area and that the restored size
 * matches, then writes all measurements to a JSON file. The dialog check drives ConflictChoice
 * by setting list indices and raising Click events. The file scenarios build source and target
 * trees, call services.Files.ExecuteAsync with a "file|folder" choice string, assert contents and
 * metadata, then call UndoAsync and assert the prior state. Some hook services.Files.Progress to
 * cancel or alter files mid-run, always unhooking in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// For each monitor in the list, places the window, runs two maximize/restore rounds and checks
    /// frame, content and restore geometry. It collects one record per round for the JSON log.
    /// </summary>
    static async Task RunMaximizeAcrossMonitorsAsync(MainWindow window, AppServices services, List<MonitorBounds> monitors)
    {
        // The native handle is what the MaximizeBounds211 helpers and SetWindowPos measure and
        // move.
        var handle = new WindowInteropHelper(window).Handle;
        var records = new List<object>();
        foreach (var item in monitors)
        {
            // Each monitor starts from a normal window, so the placement below is the size that
            // restore must return to.
            window.WindowState = WindowState.Normal;
            await Settle();
            var work = item.Work;
            // About 70% of the work area, at least 1100x700, but never closer than 40 px to the
            // work-area size. For a 1920x1040 area, 1344 and 728 give 1344x728. For 1280 wide, 896
            // is raised to 1100, which is under the 1240 cap.
            int width = (int)Math.Min(work.Width - 40, Math.Max(1100, work.Width * .7)), height = (int)Math.Min(work.Height - 40, Math.Max(700, work.Height * .7));
            // Offsetting by 20 px from the work area's top-left, with size capped at work minus
            // 40, keeps the whole window inside the target monitor.
            MaximizeBounds211.SetWindowPos(handle, IntPtr.Zero, (int)work.Left + 20, (int)work.Top + 20, width, height, 20u);
            await Settle();
            // original is the reference for the restore check. expected is the work area of the
            // monitor the window actually landed on, and the next assert ties it to the intended
            // monitor.
            Rect original = MaximizeBounds211.WindowPixels(window), expected = MaximizeBounds211.ForWindow(handle).Work;
            Assert(MaximizeBounds211.ForWindow(handle).Handle == item.Handle, "대상 모니터에 테스트 창 배치");
            // Two rounds confirm that repeated maximize/restore cycles neither drift nor jump to
            // another monitor.
            for (int round = 0; round < 2; round++)
            {
                // The extra 150 ms after Settle gives the maximized frame time to paint before it
                // is measured.
                SystemCommands.MaximizeWindow(window); await Settle(); await Task.Delay(150);
                Rect visible = MaximizeBounds211.WindowPixels(window), painted = MaximizeBounds211.PaintedFramePixels(handle);
                Assert(!painted.IsEmpty, "실제 창 그리기 영역 확인");
                // Inflate(1,1) allows one pixel of slack on every side, so the width and height
                // each grow by 2.
                var allowed = expected; allowed.Inflate(1, 1);
                Assert(allowed.Contains(painted), $"가시 프레임이 현재 모니터 작업 영역 안에 유지: {painted} / {expected}");
                Assert(MaximizeBounds211.ForWindow(handle).Handle == item.Handle, "현재 모니터에서 최대화");
                if (window.Content is FrameworkElement c)
                {
                    // PointToScreen yields device pixels while ActualWidth/ActualHeight are
                    // device-independent units, so the size is scaled by TransformToDevice. At
                    // 150% scaling, M11 is 1.5, and 1000 units become 1500 pixels.
                    var zero = c.PointToScreen(default); var d = PresentationSource.FromVisual(c).CompositionTarget.TransformToDevice;
                    var contentPixels = new Rect(zero, new Size(c.ActualWidth * d.M11, c.ActualHeight * d.M22));
                    var outerBounds = expected; outerBounds.Inflate(1,1); Assert(outerBounds.Contains(contentPixels), $"가시 콘텐츠가 인접 모니터로 넘어가지 않음: {contentPixels}");
                }
                // Each round stores the work area, window, painted and DWM frames, client rect,
                // content margin and DPI, so a failing layout can be inspected from the log.
                records.Add(new { monitor = item.Monitor, work = expected, actual = visible, visibleFrame = painted, dwmFrame = MaximizeBounds211.VisibleFramePixels(handle), client = MaximizeBounds211.ClientPixels(handle), contentMargin = (window.Content as FrameworkElement)?.Margin, dpi = MaximizeBounds211.GetDpiForWindow(handle) });
                SystemCommands.RestoreWindow(window); await Settle(); var restored = MaximizeBounds211.WindowPixels(window);
                // Each edge and size may differ by at most 2 px: a restored Left of 21 against 20
                // passes, 23 fails.
                bool near(double a,double b)=>Math.Abs(a-b)<=2; Assert(near(restored.Left,original.Left)&&near(restored.Top,original.Top)&&near(restored.Width,original.Width)&&near(restored.Height,original.Height),$"최대화 전 위치·크기 복원: {restored} / {original}");
            }
        }
        // Written to DataRoot after every monitor has run, replacing any earlier file of the same
        // name.
        File.WriteAllText(Path.Combine(services.DataRoot,"maximize211-monitors.json"), JsonSerializer.Serialize(records,new JsonSerializerOptions{WriteIndented=true}));
    }


    /// <summary>
    /// Returns the absolute path and creates the directory if needed; an existing directory is left
    /// as it is.
    /// </summary>
    static string Folder(string root, string name) { var path = Path.GetFullPath(Path.Combine(root, name)); Directory.CreateDirectory(path); return path; }
    /// <summary>
    /// Returns source at &lt;name&gt;-source/project, the target parent at &lt;name&gt;-target, and
    /// target at &lt;name&gt;-target/project. Because both leaves are named project, copying source
    /// into the parent always collides with target, which produces the folder conflict the merge
    /// tests need.
    /// </summary>
    static (string Source, string Root, string Target) Scenario(string root, string name)
    {
        var source = Folder(root, name + "-source/project"); var parent=Folder(root,name+"-target"); var target=Path.Combine(parent,"project"); Directory.CreateDirectory(target); return (source, parent, target);
    }
    /// <summary>
    /// Opens the conflict dialog, checks its defaults, saves a screenshot, and checks the combined
    /// choice strings for apply, file-only and close.
    /// </summary>
    static async Task DialogGeometryAsync(MainWindow window, AppServices services)
    {
        // The true argument gives a dialog with a folder list. With false, Folders is null, as
        // asserted below.
        var view = ConflictChoice.Create213(window, true); view.Window.Show(); await Settle();
        Assert(view.Files.Items.Cast<string>().Contains("덮어쓰기") && view.Folders.Items.Cast<string>().Contains("같은 폴더에 내용 합치기"), "두 선택 제공");
        // Index 0 in both lists is the default, which the assertion treats as keeping everything.
        Assert(view.Files.SelectedIndex == 0 && view.Folders.SelectedIndex == 0, "명시적으로 선택하기 전 모두 보관");
        // Index 1 selects replace for files and merge for folders, as the Choice check below
        // confirms.
        view.Files.SelectedIndex = 1; view.Folders.SelectedIndex = 1;
        // Renders at 96 DPI using the window's actual size rounded up, so the PNG shows the dialog
        // with the replace/merge selection.
        var image = new RenderTargetBitmap((int)Math.Ceiling(view.Window.ActualWidth), (int)Math.Ceiling(view.Window.ActualHeight), 96, 96, PixelFormats.Pbgra32); image.Render(view.Window);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image)); using (var file = File.Create(Path.Combine(services.DataRoot, "merge213-dialog.png"))) encoder.Save(file);
        // Raising ClickEvent directly runs the Apply handler without any mouse input.
        view.Apply.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Assert(view.Choice == "replace|merge", "파일·폴더 선택을 함께 전달");
        // Even without a folder list, Choice still carries a folder part, "keep".
        var fileOnly = ConflictChoice.Create213(window, false); fileOnly.Window.Show(); fileOnly.Files.SelectedIndex = 1; fileOnly.Apply.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Assert(fileOnly.Folders is null && fileOnly.Choice == "replace|keep", "파일 충돌만 있어도 덮어쓰기 제공");
        // Closing without pressing Apply must yield "cancel".
        var cancel = ConflictChoice.Create213(window, true); cancel.Window.Show(); cancel.Window.Close(); Assert(cancel.Choice == "cancel", "닫기는 취소");
    }

    /// <summary>
    /// Replaces a tagged target file with a copy, then undoes it. Undo must restore both the old
    /// content and the old file's tags, note and favorite flag, without the new file's tag.
    /// </summary>
    static async Task ReplaceFileAsync(string root, AppServices services)
    {
        var source = Folder(root, "replace-source"); var target = Folder(root, "replace-target"); var file=WriteNested(source,"같은.txt","새 내용"); var old=WriteNested(target,"같은.txt","이전 내용");
        var newMeta = services.Files.Entry(file).Meta; newMeta.Tags.Add("새 분류"); services.Store.SaveMeta(newMeta);
        var oldMeta = services.Files.Entry(old).Meta; oldMeta.Tags.Add("이전 분류"); oldMeta.Note="이전 메모"; oldMeta.Favorite=true; services.Store.SaveMeta(oldMeta);
        var op = await services.Files.ExecuteAsync("copy",new[]{file},target,"replace|keep");
        // The item's Backup path must exist after the replace; it holds the old file that undo
        // restores.
        Assert(File.ReadAllText(old)=="새 내용" && File.ReadAllText(file)=="새 내용" && File.Exists(op.Items.Single().Backup),"복사 원본과 이전 파일 보존");
        await services.Files.UndoAsync(op); Assert(File.ReadAllText(old)=="이전 내용" && File.ReadAllText(file)=="새 내용" && op.Undone,"덮어쓰기 되돌리기");
        var restored=services.Files.Entry(old).Meta; Assert(restored.Tags.Contains("이전 분류") && !restored.Tags.Contains("새 분류") && restored.Note=="이전 메모" && restored.Favorite,"이전 파일의 분류·메모·즐겨찾기도 복원");
    }
    /// <summary>
    /// With keep|merge, a conflicting file is kept and the incoming one stored beside it as "same
    /// (1).txt". The empty folder is merged in, metadata is preserved or carried over, and undo
    /// removes only what was added.
    /// </summary>
    static async Task MergeKeepAsync(string root, AppServices services)
    {
        var (source,_,target)=Scenario(root,"merge-keep");
        WriteNested(source,"nested/same.txt","새 파일"); var copiedNew=WriteNested(source,"nested/new.txt","추가 파일"); Directory.CreateDirectory(Path.Combine(source,"empty"));
        WriteNested(target,"nested/same.txt","기존 파일"); WriteNested(target,"only.txt","대상 전용");
        var sourceMeta=services.Files.Entry(copiedNew).Meta; sourceMeta.Tags.Add("병합/분류"); sourceMeta.Note="합성 메모"; services.Store.SaveMeta(sourceMeta);
        var targetMeta=services.Files.Entry(target).Meta; targetMeta.Tags.Add("대상 폴더"); targetMeta.Favorite=true; services.Store.SaveMeta(targetMeta);
        // The identity taken before the copy proves the target folder was merged in place, not
        // replaced or recreated.
        var before=ShellInterop.Identity(target);
        var op=await services.Files.ExecuteAsync("copy",new[]{source},Path.GetDirectoryName(target)!,"keep|merge");
        Assert(File.ReadAllText(Path.Combine(target,"nested/same.txt"))=="기존 파일" && File.ReadAllText(Path.Combine(target,"nested/same (1).txt"))=="새 파일" && File.Exists(Path.Combine(target,"only.txt")),"기존 항목 유지·이름 충돌 파일 모두 보관");
        Assert(Directory.Exists(Path.Combine(target,"empty")) && ShellInterop.Identity(target)==before && !Directory.Exists(Path.Combine(Path.GetDirectoryName(target)!,"project (1)")),"같은 대상 폴더 유지·빈 폴더 합치기");
        Assert(services.Files.Entry(target).Meta.Tags.Contains("대상 폴더") && services.Files.Entry(target).Meta.Favorite && services.Files.Entry(Path.Combine(target,"nested/new.txt")).Meta.Tags.Contains("병합/분류"),"대상 폴더 분류 유지·새 파일 분류 전달");
        await services.Files.UndoAsync(op); Assert(Directory.Exists(target) && File.ReadAllText(Path.Combine(target,"nested/same.txt"))=="기존 파일" && File.Exists(Path.Combine(target,"only.txt")) && !File.Exists(Path.Combine(target,"nested/new.txt")) && !Directory.Exists(Path.Combine(target,"empty")),"합치기 되돌리기는 추가된 항목만 제거");
    }
    /// <summary>
    /// With replace|merge, only the nested same-named file is replaced; target-only files survive,
    /// and undo restores the original text and removes new.txt.
    /// </summary>
    static async Task MergeReplaceAsync(string root, AppServices services)
    {
        var (source,_,target)=Scenario(root,"merge-replace");
        WriteNested(source,"nested/same.txt","incoming"); WriteNested(source,"new.txt","new"); WriteNested(target,"nested/same.txt","original"); WriteNested(target,"only.txt","keep");
        var op=await services.Files.ExecuteAsync("copy",new[]{source},Path.GetDirectoryName(target)!,"replace|merge");
        Assert(File.ReadAllText(Path.Combine(target,"nested/same.txt"))=="incoming" && File.Exists(Path.Combine(target,"only.txt")),"하위 같은 파일만 교체");
        await services.Files.UndoAsync(op); Assert(File.ReadAllText(Path.Combine(target,"nested/same.txt"))=="original" && File.Exists(Path.Combine(target,"only.txt")) && !File.Exists(Path.Combine(target,"new.txt")),"원래 파일 복원·대상 고유 파일 유지");
    }
    /// <summary>
    /// skip for files and merge for folders apply independently: same.txt is left alone and logged
    /// as "skipped" while new.txt arrives.
    /// </summary>
    static async Task MergeSkipAsync(string root, AppServices services)
    {
        var (source,_,target)=Scenario(root,"merge-skip"); WriteNested(source,"same.txt","incoming"); WriteNested(source,"new.txt","new"); WriteNested(target,"same.txt","original");
        var op=await services.Files.ExecuteAsync("copy",new[]{source},Path.GetDirectoryName(target)!,"skip|merge");
        Assert(File.ReadAllText(Path.Combine(target,"same.txt"))=="original" && File.Exists(Path.Combine(target,"new.txt")) && op.Items.Any(i=>i.State=="skipped"),"파일 건너뛰기와 폴더 합치기 독립 적용");
        await services.Files.UndoAsync(op); Assert(Directory.Exists(target) && File.ReadAllText(Path.Combine(target,"same.txt"))=="original","건너뛴 항목 보존");
    }
    /// <summary>
    /// A move with replace|merge must empty and remove the source. Undo must rebuild the source
    /// tree exactly, restore the target's replaced file and drop the moved-in file.
    /// </summary>
    static async Task MoveMergeAsync(string root, AppServices services)
    {
        var (source,_,target)=Scenario(root,"move-merge"); WriteNested(source,"nested/same.txt","incoming"); WriteNested(source,"nested/new.txt","new"); Directory.CreateDirectory(Path.Combine(source,"empty")); WriteNested(target,"nested/same.txt","original"); WriteNested(target,"only.txt","keep");
        // The signature taken before the move is compared after undo to show the source tree came
        // back unchanged. The tag checks that folder metadata is restored too.
        var original=FileService.Signature(source); var originalMeta=services.Files.Entry(source).Meta; originalMeta.Tags.Add("원본 폴더"); services.Store.SaveMeta(originalMeta);
        var op=await services.Files.ExecuteAsync("move",new[]{source},Path.GetDirectoryName(target)!,"replace|merge");
        Assert(!Directory.Exists(source) && File.ReadAllText(Path.Combine(target,"nested/same.txt"))=="incoming" && File.Exists(Path.Combine(target,"only.txt")),"기존 대상에 합친 뒤 빈 원본만 제거");
        await services.Files.UndoAsync(op);
        Assert(Directory.Exists(source) && FileService.Signature(source)==original && File.ReadAllText(Path.Combine(target,"nested/same.txt"))=="original" && File.Exists(Path.Combine(target,"only.txt")) && !File.Exists(Path.Combine(target,"nested/new.txt")),"원본 트리 재생성·대상 이전 상태 복원");
        Assert(services.Files.Entry(source).Meta.Tags.Contains("원본 폴더") && op.Undone,"원본 폴더 분류와 이력 복원");
    }
    /// <summary>
    /// Moves a folder with skip|merge while it is on the file clipboard. The skipped file keeps the
    /// source alive, so the clipboard must still list it.
    /// </summary>
    static async Task MoveSkipAsync(string root, AppServices services)
    {
        var (source,_,target)=Scenario(root,"move-skip"); WriteNested(source,"same.txt","incoming"); WriteNested(source,"new.txt","new"); WriteNested(target,"same.txt","original");
        await FileClipboard.WriteAsync(new[]{source}, true, null);
        // The ticket is read before the move and passed to CompleteMoveAsync afterwards, tying the
        // completion to this clipboard state.
        ClipboardState.Refresh(); var ticket=ClipboardState.Ticket;
        var op=await services.Files.ExecuteAsync("move",new[]{source},Path.GetDirectoryName(target)!,"skip|merge");
        await ClipboardState.CompleteMoveAsync(new[]{source},ticket);
        Assert(File.Exists(Path.Combine(source,"same.txt")) && !File.Exists(Path.Combine(source,"new.txt")) && File.Exists(Path.Combine(target,"new.txt")) && ClipboardState.Paths.Contains(source),"건너뛴 원본과 이동 대기 유지");
        await services.Files.UndoAsync(op); Assert(File.Exists(Path.Combine(source,"new.txt")) && File.ReadAllText(Path.Combine(target,"same.txt"))=="original","완료한 이동만 복원");
        // Clears the clipboard so later tests start without this source listed.
        System.Windows.Clipboard.Clear(); ClipboardState.Refresh();
    }

    /// <summary>
    /// Runs twice: one pass cancels at the first "verify" progress report, the other overwrites
    /// that report's Current file. Either way the old target must stay untouched, with no leftover
    /// entries or backup files.
    /// </summary>
    static async Task PreTransferFailureAsync(string root, AppServices services)
    {
        foreach(var tamper in new[]{false,true})
        {
            // The source holds 1,048,576 'x' characters, and the same length is checked after the
            // failure.
            var source=Folder(root,"failure-source-"+tamper); var parent=Folder(root,"failure-target-"+tamper);var file=WriteNested(source,"same.txt",new string('x',1048576)); var target=WriteNested(parent,"same.txt","original");
            using var cancel=new CancellationTokenSource();
            int once=0;
            // Interlocked.Exchange lets the action fire only on the first "verify" report, even if
            // several arrive.
            Action<JobProgress> observe=p=>{ if(p.Type=="verify" && Interlocked.Exchange(ref once,1)==0){ if(tamper)File.WriteAllText(p.Current,"tampered"); else cancel.Cancel(); } };
            services.Files.Progress+=observe;
            // The filter counts only IO and cancellation failures as rejection, and finally
            // unhooks the observer so later runs are not affected.
            bool rejected=false; try{await services.Files.ExecuteAsync("copy",new[]{file},parent,"replace|keep",cancel.Token);}catch(Exception ex) when(ex is IOException or OperationCanceledException){rejected=true;}finally{services.Files.Progress-=observe;}
            Assert(rejected && File.ReadAllText(target)=="original" && new FileInfo(file).Length==1048576 && SingleEntry(parent) && !Directory.GetFiles(parent,".aiexplorer-backup-*").Any(),"공개 전 실패는 이전 파일을 건드리지 않음");
        }
    }
    /// <summary>
    /// Cancels a merge after a.txt has been replaced and before b.txt is touched. The partial
    /// operation must be recorded, and undo must restore only the completed item.
    /// </summary>
    static async Task PartialCancellationAsync(string root, AppServices services)
    {
        var (source,_,target)=Scenario(root,"partial-cancel"); WriteNested(source,"a.txt","new-a"); WriteNested(source,"b.txt","new-b"); WriteNested(target,"a.txt","old-a"); WriteNested(target,"b.txt","old-b");
        // The "metadata" report for the target's a.txt is the trigger point, so a.txt is already
        // replaced and b.txt is not.
        using var cancel=new CancellationTokenSource(); Action<JobProgress> observe=p=>{if(p.Type=="metadata" && p.Current==Path.Combine(target,"a.txt"))cancel.Cancel();};
        services.Files.Progress+=observe;
        bool stopped=false; try{await services.Files.ExecuteAsync("copy",new[]{source},Path.GetDirectoryName(target)!,"replace|merge",cancel.Token);}catch(OperationCanceledException){stopped=true;}finally{services.Files.Progress-=observe;}
        // ExecuteAsync threw and returned nothing, so the operation is found in the store's
        // history by its source path.
        var op=services.Store.Operations().First(o=>o.Items.Any(i=>i.From==source));
        Assert(stopped && File.ReadAllText(Path.Combine(target,"a.txt"))=="new-a" && File.ReadAllText(Path.Combine(target,"b.txt"))=="old-b","완료 항목과 미실행 항목 구분");
        await services.Files.UndoAsync(op);
        Assert(File.ReadAllText(Path.Combine(target,"a.txt"))=="old-a" && File.ReadAllText(Path.Combine(target,"b.txt"))=="old-b" && Directory.Exists(target),"중단된 병합에서 완료 항목만 복원");
    }
    /// <summary>
    /// Copy and move onto a target held open must both fail with IOException, leaving source,
    /// target and the parent's entries exactly as before.
    /// </summary>
    static async Task LockedConflictAsync(string root, AppServices services)
    {
        foreach(var move in new[]{false,true})
        {
            var source=Folder(root,"locked-source-"+move); var parent=Folder(root,"locked-target-"+move);var file=WriteNested(source,"same.txt","incoming"); var target=WriteNested(parent,"same.txt","original");
            // The read stream with FileShare.Read is held only for the ExecuteAsync call, so the
            // file check below can read the target again.
            bool failed=false; using(new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read)) try{await services.Files.ExecuteAsync(move?"move":"copy",new[]{file},parent,"replace|keep");}catch(IOException){failed=true;}
            Assert(failed && File.ReadAllText(file)=="incoming" && File.ReadAllText(target)=="original" && SingleEntry(parent),"실패 시 원본·이전 대상 복원");
        }
    }
}
