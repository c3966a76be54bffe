/*
 * Drives the main window through end-to-end scenarios and checks what they visibly produce. These
 * cover HTML and Markdown previews in the embedded web view, virtualized large-icon thumbnails,
 * crop and marks in the capture editor, and closing either side of a split view. They also cover
 * compressing and extracting archives from the toolbar, the preview and search results, the
 * archive option dialogs, and what the clipboard holds when a capture is finished. Each scenario
 * writes its fixtures under root and saves screenshots to the artifact folder. Hooks such as
 * CompressDialogForTests and ExtractDialogForTests stand in for the prompts so that no user input
 * is needed. Most scenarios end by returning to root or restoring options.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using Microsoft.Web.WebView2.Core;
namespace AIExplorer.Tests;
public static partial class NativeTests
{
    /// <summary>
    /// Scenario holder whose public fields must all be assigned before any method runs: fixtures go
    /// under root, screenshots under art, and thumbnail layout data under the data root of s.
    /// </summary>
    sealed class PreviewAndEditorChecks
    {
        public string root;
        public MainWindow w;
        public string art;
        public AppServices s;
        public async Task HtmlAndMarkdownPreviewAsync()
        {
                // The HTML fixture includes an inline script that would set window.shouldNotRun,
                // so the preview can be checked for script blocking, and a 90px coloured block so
                // the screenshot shows real layout.
                var html = Path.Combine(root,"실제보기.html");
                File.WriteAllText(html,"<!doctype html><meta charset='utf-8'><h1>HTML 실제 문서</h1><div style='height:90px;background:#d04343;color:white'>레이아웃</div><script>window.shouldNotRun=1;</script>");
                var md = Path.Combine(root,"실제보기.md");
                // The Markdown fixture has a pipe table, a list and a fenced code block, with each
                // fence built from three repeated backtick characters.
                File.WriteAllText(md,"# Markdown 제목\n\n| 항목 | 값 |\n|---|---|\n| 문서 | 실제 보기 |\n\n- 목록 항목\n\n"+new string('`',3)+"csharp\nvar test = 1;\n"+new string('`',3));
                // Navigates to root first, because the fixtures were just written there and are
                // selected next.
                await w.NavigateAsync(root);
                await w.SelectPathAsync(html);
                // The preview must be ready and expose a non-null core before any script can be
                // run against the page.
                Assert(w.DocumentPreview.PreviewReady&&w.DocumentPreview.HtmlView.Core!=null,"HTML 화면");
                var core=w.DocumentPreview.HtmlView.Core;
                // ExecuteScriptAsync returns its result as JSON, so the heading text comes back
                // quoted and Contains is used instead of equality.
                Assert((await core.ExecuteScriptAsync("document.querySelector('h1').textContent")).Contains("HTML"),"HTML 제목");
                // A JSON result of true means the inline script never ran in the previewed page.
                Assert(await core.ExecuteScriptAsync("window.shouldNotRun === undefined")=="true","스크립트 차단");
                using(var output=File.Create(Path.Combine(art,"33-HTML문서실제보기.png"))) await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,output);
                await w.SelectPathAsync(md);
                // The core is read again after selecting the Markdown file, so the checks run
                // against whatever core the preview holds now.
                core=w.DocumentPreview.HtmlView.Core;
                // The count comes back as JSON text, so exactly one rendered table is the string
                // 1.
                Assert(await core.ExecuteScriptAsync("document.querySelectorAll('table').length")=="1","Markdown 표");
                using(var output=File.Create(Path.Combine(art,"34-Markdown실제보기.png"))) await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,output);
        }
        public async Task VirtualizedThumbnailsAsync()
        {
                // layout keeps the tile panel reference that the per-child record step uses
                // further down.
                var layout=new ThumbnailLayout();
                var folder=Path.Combine(root,"이미지썸네일");
                Directory.CreateDirectory(folder);
                BitmapSource image=ColorImage(320,180,Colors.SkyBlue);
                // Writes 150 identical 320x180 PNGs, far more than one screen of tiles, so that
                // virtualization can be observed.
                for(int sample=0;sample<150;sample++) _=CaptureService.Save(image,folder,$"이미지_{sample:000}","png",false);
                await w.NavigateAsync(folder);
                w.PrimaryPane.Options.LargeIcons=true;
                w.PrimaryPane.ApplyView();
                // Waits a fixed 1100 ms and then settles, giving thumbnails time to load before
                // anything is checked.
                await Task.Delay(1100); await Settle();
                layout.panel=VisualChild<VirtualizingTilePanel>(w.PrimaryPane.IconView);
                // Between 1 and 79 realized children for 150 entries shows that the panel creates
                // only some of the tiles, not all of them.
                Assert(layout.panel!=null&&VisualTreeHelper.GetChildrenCount(layout.panel)>0&&VisualTreeHelper.GetChildrenCount(layout.panel)<80,"가상화");
                // At least one entry must hold a LargeImage that is a different object from its
                // Icon.
                Assert(w.PrimaryPane.Entries.Any(entry=>!ReferenceEquals(entry.Icon,entry.LargeImage)),"썸네일");
                // Scrolling to the last entry makes the panel realize tiles at the far end before
                // the layout records are taken.
                w.PrimaryPane.IconView.ScrollIntoView(w.PrimaryPane.Entries.Last());
                await Settle();
                // Select is lazy, so records are built only when the serializer enumerates them on
                // the next line; layout.panel must still be the live panel at that point.
                var records=Enumerable.Range(0,VisualTreeHelper.GetChildrenCount(layout.panel)).Select(layout.TileRecord);
                File.WriteAllText(Path.Combine(s.DataRoot,"thumbnail-layout.json"),System.Text.Json.JsonSerializer.Serialize(records));
                // One screenshot is rendered from the WPF visual tree at the window's actual size,
                // and the next is taken from the native window handle.
                _=CaptureService.Save(CaptureService.Snapshot(w,(int)w.ActualWidth,(int)w.ActualHeight),art,"35a-썸네일WPF렌더","png",false);
                _=CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(w).Handle),art,"35-큰아이콘썸네일","png",false);
                // Restores small icons and returns to root, so later scenarios start from the
                // default view.
                w.PrimaryPane.Options.LargeIcons=false;
                w.PrimaryPane.ApplyView();
                await w.NavigateAsync(root);
        }
        public async Task FullSelectionCropAndEllipseMoveAsync()
        {
                // Opens the editor on a 1200x850 image inside a 700x650 window, so the image is
                // larger than its view.
                var close=new CapturePreviewWindow(w,ColorImage(1200,850,Colors.WhiteSmoke),root,"확장편집","png");
                close.Width=700;close.Height=650;close.Show();
                // The finally block closes the editor window even when an Assert throws.
                try
                {
                    close.SelectTool("crop");await Settle();
                    // Choosing crop must start with a selection covering the whole image,
                    // Rect(0,0,1200,850).
                    Assert(close.Editor.CropSelection==new Rect(0,0,1200,850),"전체 선택");
                    CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(close).Handle),art,"36-전체선택크롭핸들","png",false);
                    close.Editor.SetCrop(new Rect(80,60,900,650));
                    // Applying the 900x650 crop at (80,60) must leave a document 900 wide.
                    close.Editor.ApplyCrop();
                    Assert(close.Document.Width==900,"크롭 적용");
                    close.SelectTool("ellipse");
                    close.Document.Add(new CaptureMark("ellipse",new[]{new Point(80,80),new Point(400,260)},Colors.RoyalBlue,5));
                    close.Document.MoveMark(0,new Vector(40,20));
                    // Switches back to the select tool before the screenshot, so the moved ellipse
                    // is captured under that tool.
                    close.SelectTool("select");await Settle();
                    CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(close).Handle),art,"37-원타원주석이동도구","png",false);
                }
                finally { close.Close(); }
        }
        public async Task CloseEitherSplitPaneAsync()
        {
                var left=Path.Combine(root,"닫기왼쪽");
                var right=Path.Combine(root,"닫기오른쪽");
                Directory.CreateDirectory(left);
                Directory.CreateDirectory(right);
                // Each pane is sent to its own folder, so the assertion can tell which location
                // survived the close.
                w.SetSplit(true);
                await w.NavigateAsync(left,w.PrimaryPane);
                await w.NavigateAsync(right,w.SecondaryPane);
                // Closing the primary (left) pane must leave the primary pane on the right folder
                // and the secondary pane collapsed.
                await w.CloseSplitPaneAsync(w.PrimaryPane);
                Assert(w.PrimaryPane.Location==right && w.SecondaryPane.Visibility==Visibility.Collapsed,"왼쪽 닫기");
                // Splits again so the secondary (right) pane exists; closing it must keep the
                // primary pane on the right folder.
                w.SetSplit(true);
                await w.CloseSplitPaneAsync(w.SecondaryPane);
                Assert(w.PrimaryPane.Location==right,"오른쪽 닫기");
                await w.NavigateAsync(root);
        }
    }
    sealed partial class ArchiveCommandChecks
    {
        public async Task ToolbarCompressPreviewExtractAsync()
        {
                await w.SelectPathAsync(input,w.PrimaryPane);
                // The hook answers the compress prompt with a fixed request for zip and default
                // options, so the button click below completes without input.
                w.CompressDialogForTests=(paths,folder)=>new CompressRequest(zip,new CompressionOptions());
                ((Button)w.FindName("CompressButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Passes WaitForCommand the completion condition: the zip exists and no jobs are running.
                await WaitForCommand(() => File.Exists(zip) && w.RunningJobs==0);
                Assert(File.Exists(input)&&w.LastError==null,"압축 결과와 원본 유지");
                await w.NavigateAsync(root,w.PrimaryPane,true,true);
                await w.SelectPathAsync(zip,w.PrimaryPane);
                w.SetPreview(true);
                await w.DocumentPreview.ShowAsync(s.Files.Entry(zip));
                bool requested=false;
                // The extract hook records whether it was given the selected zip and the expected
                // suggested folder under root, then returns a request to extract into output.
                w.ExtractDialogForTests=(path,initial)=>{requested=path==zip&&initial==Path.Combine(root,"화면압축");return new ExtractRequest(output,new ExtractionOptions(),false);};
                // Both the toolbar button and the button in the archive preview must be enabled
                // while the zip is selected.
                Assert(w.DocumentPreview.ArchiveView.ExtractButton.IsEnabled && ((Button)w.FindName("ExtractButton")).IsEnabled,"압축 선택 시 상단·미리보기 풀기 활성");
                w.DocumentPreview.ArchiveView.ExtractButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await WaitForCommand(() => Directory.Exists(output) && w.RunningJobs==0);
                // Extracted text must match the input, and both the zip and the input must still
                // exist.
                Assert(requested && File.ReadAllText(Path.Combine(output,Path.GetFileName(input))) == File.ReadAllText(input) && File.Exists(zip) && File.Exists(input),"선택한 압축 파일 경로 전달·해제 본문·원본 보존");
                // The operation store must record one compress and one extract entry type.
                Assert(s.Store.Operations().Any(o=>o.Type=="compress") && s.Store.Operations().Any(o=>o.Type=="extract"),"압축/해제 작업 이력");
                CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(w).Handle),art,"archive-preview-extract","png",false);
        }
        public async Task SplitArchivePartsAsync()
        {
                var bytes = File.ReadAllBytes(zip);
                var first = Path.Combine(root,"분할.zip.001");
                var second = Path.Combine(root,"분할.zip.002");
                // Splits at the midpoint: for a 101-byte zip, half is 50, so part .001 gets bytes
                // 0–49 and part .002 gets the remaining 51.
                var half = bytes.Length/2;
                File.WriteAllBytes(first,bytes[..half]);
                File.WriteAllBytes(second,bytes[half..]);
                await w.NavigateAsync(root,w.PrimaryPane,true,true);
                // Selects the second part, not the first, so the listing is checked from a later
                // piece of the set.
                await w.SelectPathAsync(second,w.PrimaryPane);
                await w.DocumentPreview.ShowAsync(s.Files.Entry(second));
                Assert(w.DocumentPreview.ArchiveView.ExtractButton.IsEnabled && w.DocumentPreview.ArchiveView.Rows.Any(row=>row.Name=="source026.txt"),"뒤쪽 조각의 목록 미리보기");
                Assert(((Button)w.FindName("ExtractButton")).IsEnabled && w.PrimaryPane.BuildContextMenu().Items.OfType<MenuItem>().Single(item=>item.Header?.ToString()=="압축 풀기").IsEnabled,"상단 및 RMB 풀기 제공");
                // The expected suggested folder is root joined with the set's base name, the part
                // name before .zip.001.
                var expected=Path.Combine(root,"분할");
                bool defaultFolderCorrect=false;
                w.ExtractDialogForTests=(_,initial)=>{defaultFolderCorrect=initial==expected;return new ExtractRequest(expected,new ExtractionOptions(),false);};
                // The extract count is taken first, so the check afterwards can require exactly
                // one new entry.
                var before=s.Store.Operations().Count(operation=>operation.Type=="extract");
                // Passes both parts, later part first; because they form one set, they must
                // produce a single extraction.
                await w.ExtractSelectionAsync(new[]{second,first},w.PrimaryPane);
                Assert(defaultFolderCorrect && s.Store.Operations().Count(operation=>operation.Type=="extract")==before+1,"한 묶음은 한 번만 추출");
                Assert(File.ReadAllText(Path.Combine(expected,"source026.txt"))==File.ReadAllText(input),"중복 선택 결과 내용");
        }
        public async Task CompressKeepsSearchResultsAsync()
        {
                w.SetPreview(false);
                await w.NavigateAsync(root,w.PrimaryPane,true,true);
                w.SetSearchFiltersForTests(new SearchOptions{EntryKind="files",Extension="txt"});
                w.SetSearchQuery("source026");
                await w.SearchAsync();
                await w.SelectPathAsync(input,w.PrimaryPane);
                // The rows and location are captured before compressing, so the check below can
                // compare them by reference.
                var rows=w.PrimaryPane.Entries.ToArray();
                var location=w.PrimaryPane.Location;
                var result=Path.Combine(root,"검색결과압축.zip");
                w.CompressDialogForTests=(paths,folder)=>new CompressRequest(result,new CompressionOptions());
                await w.CompressSelectionAsync();
                // Zip pairs the rows by position and ReferenceEquals requires the very same
                // objects; the count check is also needed because Zip stops at the shorter
                // sequence.
                Assert(File.Exists(result)&&w.PrimaryPane.Mode=="search"&&w.PrimaryPane.Location==location&&w.PrimaryPane.Entries.Zip(rows).All(p=>ReferenceEquals(p.First,p.Second))&&w.PrimaryPane.Entries.Count==rows.Length,"왼쪽 검색 객체·위치·행 유지");
                // Clears the query and the filters so later scenarios list folders normally.
                w.SetSearchQuery("");
                await w.ResetSearchFiltersAsync();
        }
        public Task ArchiveOptionDialogsAsync()
        {
                foreach(bool extracting in new[]{false,true})
                {
                    var watcher=new ArchiveDialogWatcher{check=new ArchiveDialogCase{owner=this,extracting=extracting}};
                    // The timer ticks every 100 ms so the watcher can find, inspect and close the
                    // dialog while the dialog call below is in progress.
                    watcher.timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
                    watcher.timer.Tick+=watcher.OnTick;
                    watcher.timer.Start();
                    try
                    {
                        if(extracting)ArchiveDialogs.Extract(w,zip,Path.Combine(root,"옵션풀기"));
                        else ArchiveDialogs.Compress(w,new[]{input},root);
                    }
                    finally { watcher.timer.Stop(); }
                    // Failures caught inside the tick handler are stored and rethrown here, on the
                    // test's own call path.
                    if(watcher.failure!=null)throw watcher.failure;
                    // observed shows the dialog was found; the password box, filled by the
                    // watcher, must be empty once the dialog is closed.
                    Assert(watcher.observed&&(watcher.password==null||watcher.password.Password.Length==0),"옵션 창 확인·닫은 뒤 암호 정리");
                }
                return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Tells the watcher which dialog to expect and whose window and artifact folder to use.
    /// </summary>
    sealed class ArchiveDialogCase
    {
            public bool extracting;public ArchiveCommandChecks owner;
    }
    sealed class ArchiveDialogWatcher
    {
        public DispatcherTimer timer;public PasswordBox password;public bool observed;public Exception failure;public ArchiveDialogCase check;
        public void OnTick(object sender,EventArgs e)
        {
                // Matches only a window owned by the main window whose title fits the expected
                // mode, extract or compress.
                var dialog=Application.Current.Windows.OfType<Window>().FirstOrDefault(x=>ReferenceEquals(x.Owner,check.owner.w)&&x.Title==(check.extracting?"압축 풀기":"압축하기"));
                // The timer stops as soon as the dialog is found, so it is handled exactly once.
                if(dialog==null)return;timer.Stop();
                try{
                    dialog.UpdateLayout();
                    // The dialog's height must be over 250 and no taller than the screen work
                    // area.
                    Assert(dialog.IsVisible&&dialog.ActualHeight<=SystemParameters.WorkArea.Height&&dialog.ActualHeight>250,"현재 창에 맞는 옵션 창 크기");
                    // Only buttons with string content are kept, so that cancel and start can be
                    // matched by their text.
                    var buttons=ArchiveVisuals(dialog).OfType<Button>().Where(k=>k.Content is string).ToArray();
                    Assert(buttons.Any(k=>k.Content?.ToString()=="취소")&&buttons.Any(k=>k.Content?.ToString()==(check.extracting?"압축 풀기":"압축 시작")),"명확한 시작·취소 버튼");
                    password=ArchiveVisuals(dialog).OfType<PasswordBox>().FirstOrDefault();
                    // Fills the password so the later check can tell whether the dialog cleared
                    // it.
                    if(password!=null)password.Password="fixture-only";
                    CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(dialog).Handle),check.owner.art,check.extracting?"archive-extract-options":"archive-create-options","png",false);observed=true;
                }catch(Exception failedCheck){failure=failedCheck;}finally{dialog.Close();}
        }
    }
    sealed class CaptureClipboardChecks
    {
        public string root;public MainWindow w;
        public async Task ClipboardKeptAfterPreviewCancelAsync()
        {
                var source=ColorImage(160,100,Colors.SkyBlue);
                var folder=Path.Combine(root,"clipboard-preview-cancel");
                bool previewCalled=false;
                // The callback takes the place of the preview step; returning null is the cancel
                // path, and the checks inside it run before anything is saved.
                var saved=await CaptureService.FinishCaptureAsync(w,source,folder,"capture","png",true,current=>{
                    previewCalled=true;
                    Assert(ClipboardImageIs(160,100),"미리보기 시작 전에 원본 이미지가 클립보드에 없음");
                    Assert(!Directory.Exists(folder),"미리보기 전 파일 저장이 발생함");
                    return null;
                });
                // After cancel, no path is returned, the clipboard still holds the 160x100 image,
                // and the folder was never created.
                Assert(previewCalled&&saved==null&&ClipboardImageIs(160,100)&&!Directory.Exists(folder),"미리보기 취소 후 클립보드 원본 유지·저장 불필요");
        }
        public async Task ClipboardWithoutPreviewAsync()
        {
                var source=ColorImage(320,180,Colors.LightGreen);
                var folder=Path.Combine(root,"clipboard-no-preview");
                // With preview off and no callbacks, the capture is saved directly and the
                // clipboard holds the 320x180 source.
                var saved=await CaptureService.FinishCaptureAsync(w,source,folder,"capture","png",false,null,null);
                Assert(saved!=null&&File.Exists(saved)&&ClipboardImageIs(320,180),"바로 저장 흐름의 클립보드 이미지");
        }
        public async Task ClipboardTakesEditedImageAsync()
        {
                var source=ColorImage(240,150,Colors.White);
                var folder=Path.Combine(root,"clipboard-edited");
                var saved=await CaptureService.FinishCaptureAsync(w,source,folder,"capture","png",true,current=>{
                    Assert(ClipboardImageIs(240,150),"편집 전 원본 즉시 복사");
                    var edit=new CaptureEditDocument(current);
                    // Crops a 130x90 region at (20,10) out of the 240x150 source.
                    edit.Crop(new Rect(20,10,130,90));
                    return CaptureService.Save(edit.Export(),folder,"edited","png",true);
                });
                // The clipboard must end at the edited 130x90 size, not the original 240x150.
                Assert(saved!=null&&File.Exists(saved)&&ClipboardImageIs(130,90),"최종 편집본으로 클립보드 교체");
        }
    }
    sealed partial class ThumbnailLayout
    {
        /// <summary>
        /// Set by the thumbnail scenario after the view is applied, and read while its per-child
        /// layout records are built.
        /// </summary>
        public VirtualizingTilePanel panel;
    }
}
