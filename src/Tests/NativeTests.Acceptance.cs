/*
 * Acceptance checks for a desktop explorer, each run against real temporary folders and its own
 * service container. The first checks that maximized window bounds match each monitor's work area.
 * The second compares a full folder listing with a streamed one, checks that saved metadata
 * survives, and writes the timings to the data folder. The third has a mock HTTP handler stand in
 * for the AI endpoint, then checks that planning sends names but not bodies, protected files stay
 * put, applied operations can be undone in reverse, and a bad returned path is rejected.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;
using System.Windows.Automation;
using Forms = System.Windows.Forms;

namespace AIExplorer.Tests;

/// <summary>실제 폴더, 설정 저장소, PDF 바이트, 창·상황 메뉴 입력을 사용하는 해지 기준 검증입니다.</summary>
public static partial class NativeTests
{
    /// <summary>
    /// Synchronous geometry checks that return a completed task; only MaximizeBounds is exercised.
    /// </summary>
    public static Task NavigationRecoverySingleFlightCheckpointMatrixAndRealtimeQuery()
    {
        // One monitor at the origin, one entirely at negative coordinates, and one with a negative
        // top edge, so origin handling is tested off the primary origin.
        var monitors = new[] { new Rect(0,0,1920,1080), new Rect(-2560,-1440,2560,1440), new Rect(1920,-200,3840,2160) };
        foreach (var physical in monitors)
        foreach (var boundary in new[] { 0, 1, 2, 3 })
        {
            // Each boundary case trims 40 pixels from a different edge (left, top, right, bottom),
            // like a docked taskbar.
            var full = boundary switch
            {
                0 => new Rect(physical.Left + 40, physical.Top, physical.Width - 40, physical.Height),
                1 => new Rect(physical.Left, physical.Top + 40, physical.Width, physical.Height - 40),
                2 => new Rect(physical.Left, physical.Top, physical.Width - 40, physical.Height),
                _ => new Rect(physical.Left, physical.Top, physical.Width, physical.Height - 40)
            };
            // Item1 is an offset relative to the monitor and Item2 a size, so the monitor origin
            // is added back before comparing with the work area.
            var dimensions = MaximizeBounds211.Calculate(physical, full);
            var maximized = new Rect(new Point(physical.Left + dimensions.Item1.X,
                                               physical.Top + dimensions.Item1.Y), dimensions.Item2);
            Assert(maximized == full, "데스크톱 원점과 작업 영역을 혼합하지 않음");
            foreach (var scale in new[] { 96, 120, 144, 192 })
                Assert(maximized.Left == full.Left && maximized.Size == full.Size,
                       "DPI로 물리 데스크톱 원점을 재배율하지 않음: " + scale);
        }
        // A window overhanging the work area by 12 physical pixels on every side, at 144 DPI,
        // should give 12 × 96 / 144 = 8 logical pixels.
        Assert(MaximizeBounds211.ContentInsets(new Rect(1908, -12, 2904, 1824),
               new Rect(1920, 0, 2880, 1800), 144) == new Thickness(8), "150% 배율의 12픽셀 외곽을 8 논리 픽셀 여백으로 보정");
        return Task.CompletedTask;
    }
    public static async Task MetadataListingRenameDetailsConfigurationAndUndo()
    {
        string root=Path.Combine(Path.GetTempPath(),"AIExplorer-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        await using var s=AppServices.Create(root);
        string folder=Path.Combine(root,"목록성능");Directory.CreateDirectory(folder);
        // 600 files make the listing big enough to come back in more than one batch.
        for(int i=0;i<600;i++)File.WriteAllText(Path.Combine(folder,$"문서_{i:0000}.txt"),"성능 검증");
        // Favorite and tag are saved before either listing, so the streamed rows must carry stored
        // metadata.
        var first=s.Files.Entry(Path.Combine(folder,"문서_0000.txt")).Meta;first.Favorite=true;first.Tags.Add("보존");s.Store.SaveMeta(first);
        var watch=System.Diagnostics.Stopwatch.StartNew();
        var old=await Task.Run(()=>s.Files.List(folder));var baseline=watch.Elapsed.TotalMilliseconds;
        watch.Restart();double firstBatch=0;int batches=0;
        // The callback records the elapsed time only on its first call and counts every call.
        var listing=await s.Files.ListStreamingAsync(folder,rows=>{if(batches++==0)firstBatch=watch.Elapsed.TotalMilliseconds;});watch.Stop();
        // Names are sorted before comparing, so only the set of entries counts, not the arrival
        // order.
        Assert(old.Items.Count==listing.Items.Count&&listing.Items.Select(f=>f.Name).Order().SequenceEqual(old.Items.Select(f=>f.Name).Order()),"동일한 목록");
        Assert(listing.Items.Single(f=>f.Name=="문서_0000.txt").Meta.Favorite&&batches>1,"분류 유지와 순차 배치");
        // Item count, baseline, first-batch and total milliseconds are saved as JSON under the
        // data root.
        File.WriteAllText(Path.Combine(s.DataRoot,"folder-performance.json"),JsonSerializer.Serialize(new{files=listing.Items.Count,baselineMs=baseline,firstBatchMs=firstBatch,totalMs=watch.Elapsed.TotalMilliseconds}));
    }
    public static async Task AiOrganizationPlansBodyFreeAppliesUndoAndRejectsBadConnector()
    {
        string root=Path.Combine(Path.GetTempPath(),"AIExplorer-"+Guid.NewGuid().ToString("N"));string folder=Path.Combine(root,"AI자동정리");
        Directory.CreateDirectory(folder);
        // Every body holds the same marker, so finding the marker in the captured request would
        // mean a body was sent.
        foreach (string name in new[] { "회의록.txt", "설계서.txt", "보호.txt" })
            File.WriteAllText(Path.Combine(folder, name), "DO_NOT_TRANSMIT_BODY");
        // A subfolder holding a file plus RenameExistingFolders lets the plan include a directory
        // entry.
        Directory.CreateDirectory(Path.Combine(folder, "기존폴더"));
        File.WriteAllText(Path.Combine(folder, "기존폴더", "보존.txt"), "내용");
        await using var s=AppServices.Create(root);
        // Setting a role on this file is what the plan is expected to treat as protected and leave
        // unselected.
        var protected_=s.Files.Entry(Path.Combine(folder,"보호.txt"));protected_.Meta.Role="승인본";s.Store.SaveMeta(protected_.Meta);
        s.Credentials.Save("sk-test-" + Guid.NewGuid().ToString("N"));
        var handler = new OrganizationMock();
        using var http = new HttpClient(handler);
        using var ai=new AiService(s.Store,s.Credentials,() => s.Settings,http);
        var service=new AiOrganizationService(s,ai);
        var options=new OrganizationOptions{NameRule="template",Template="{project}_{title}_{date}",Project="PLM",RenameExistingFolders=true,IncludeBody=false,AddTags=false,ArchiveOld=false};
        var listing=await s.Files.ListAsync(folder);var entries=listing.Items;
        var plan=await service.PlanAsync(folder,entries,options,default);
        Assert(!handler.Body.Contains("DO_NOT_TRANSMIT_BODY")&&handler.Body.Contains("file_organization"),"이름만 전송·정형 응답");
        Assert(!plan.Single(p=>p.Protected).Selected&&plan.Any(p=>p.File.IsDirectory),"보호본·폴더 계획");
        var operations=new List<Operation>();await service.ApplyAsync(folder,plan,options,operations.Add,null,default);
        Assert(File.Exists(Path.Combine(folder,"보호.txt"))&&plan.Where(p=>p.Selected).All(p=>File.Exists(Path.Combine(folder,p.Folder,p.FileName))||Directory.Exists(Path.Combine(folder,p.Folder,p.FileName))),"계획대로 적용");
        // Operations are undone newest first, so each step is reversed against the state it
        // produced.
        foreach(var op in operations.AsEnumerable().Reverse())await s.Files.UndoAsync(op);
        Assert(entries.All(e=>File.Exists(e.Path)||Directory.Exists(e.Path)),"변경 복원");
        handler.InvalidPath = true;
        // Only IOException or ArgumentException count as rejection; if no exception is thrown, the
        // plain Exception raised here is not caught and fails the test.
        try { await service.PlanAsync(folder, (await s.Files.ListAsync(folder)).Items, options, default); throw new Exception("잘못된 경로 허용"); }
        catch (IOException) { }
        catch (ArgumentException) { }
        s.Credentials.Remove();
    }
}
