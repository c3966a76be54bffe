/*
 * Runs UI and file-handling checks against a live main window and its services, and each check
 * builds its own data under the services' DataRoot before asserting outcomes with Korean messages.
 * The sign-in checks write a plan file encrypted for the current Windows user before they open the
 * setup dialog. The workspace checks save entries through WorkspaceService into the shared store.
 * The capture checks drive an editor surface and its document directly, and the file checks call
 * the file service and shortcut helpers. The narrow-picker check searches for the name the card
 * check renames to, on the same store, and every hook a check replaces on the window is reset in a
 * finally block.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    private static async Task VerifyChatGptPendingRegistrationDialogAsync(MainWindow w, AppServices s)
    {
        string folder=Path.Combine(s.DataRoot,"ChatGptPlan"); Directory.CreateDirectory(folder);
        string path=Path.Combine(folder,"chatgpt-plan.bin");
        // Active is null, there are no profiles and PendingClient is set, so the stored state is a
        // registration that was started but never finished. Host gets a fresh urn:uuid on every
        // run.
        byte[] payload=JsonSerializer.SerializeToUtf8Bytes(new { Host="urn:uuid:"+Guid.NewGuid(), Active=(string?)null, Profiles=Array.Empty<object>(), PendingClient="fixture-pending-registration" });
        // The bytes are encrypted with DataProtectionScope.CurrentUser, so only the same Windows
        // user can decrypt them. The encrypted array is kept so the check below can compare the
        // file byte for byte.
        byte[] encrypted=System.Security.Cryptography.ProtectedData.Protect(payload,null,System.Security.Cryptography.DataProtectionScope.CurrentUser); File.WriteAllBytes(path,encrypted);
        // ShowActivated=false shows the dialog without giving it focus.
        var d=new ApiSetupDialog(w,s){ShowActivated=false};
        try
        {
            d.Show(); await Settle();
            // Single on each automation ID throws if that ID is missing or appears twice, so
            // either case fails the check.
            var buttons=ArchiveVisuals(d).OfType<Button>().ToArray();
            var workspace=buttons.Single(b=>AutomationProperties.GetAutomationId(b)=="ChatGptNewWorkspace");
            var retry=buttons.Single(b=>AutomationProperties.GetAutomationId(b)=="ChatGptSignIn");
            Assert(workspace.IsVisible&&workspace.IsEnabled&&retry.IsVisible&&retry.IsEnabled,"같은 로그인 재시도와 다른 워크스페이스 연결이 각각 표시됩니다.");
            // The file must still hold exactly the bytes written above, which proves that opening
            // the dialog alone wrote nothing back.
            Assert(File.ReadAllBytes(path).SequenceEqual(encrypted),"설정 화면만 열면 등록 상태가 바뀌지 않습니다.");
            string dir=Path.Combine(s.DataRoot,"screenshots");
            CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(d).Handle),dir,"chatgpt-new-workspace","png",false);
        }
        finally{d.Close();}
    }
    private static async Task VerifyChatGptConnectedCardAsync(MainWindow w, AppServices s)
    {
        string folder=Path.Combine(s.DataRoot,"ChatGptPlan"); Directory.CreateDirectory(folder);
        // Active equals the only profile's Client, and Expiry is one hour after now, so the stored
        // state describes a current connection.
        byte[] payload=JsonSerializer.SerializeToUtf8Bytes(new { Host="urn:uuid:"+Guid.NewGuid(), Active="fixture-connected-account", Profiles=new[] { new { Client="fixture-connected-account", Subject="fixture-subject", Label="explorer-auth@example.test", IdToken="", Access="fixture-access", Refresh="fixture-refresh", Expiry=DateTimeOffset.UtcNow.AddHours(1) } } });
        File.WriteAllBytes(Path.Combine(folder,"chatgpt-plan.bin"), System.Security.Cryptography.ProtectedData.Protect(payload,null,System.Security.Cryptography.DataProtectionScope.CurrentUser));
        var d=new ApiSetupDialog(w,s){ShowActivated=false};
        try
        {
            d.Show(); await Settle();
            var visuals=ArchiveVisuals(d).OfType<FrameworkElement>().ToArray();
            // The local lookup uses Single, so an absent or duplicated automation ID throws
            // instead of returning null.
            FrameworkElement FindVisual(string id)=>visuals.Single(e=>AutomationProperties.GetAutomationId(e)==id);
            Assert(FindVisual("ChatGptConnectedCard").IsVisible&&FindVisual("ChatGptConnectedBadge").IsVisible&&((TextBlock)FindVisual("ChatGptLoginStatus")).Text.Contains("explorer-auth@example.test"),"실제 플랜 연결 상태와 계정이 카드에 나타납니다.");
            // All three card actions share one message, so a failure does not say which ID failed.
            foreach(string id in new[]{"ChatGptPlanUsage","ChatGptNewWorkspace","ChatGptLogout"})
                Assert(FindVisual(id).IsVisible&&FindVisual(id).IsEnabled,"연결 카드의 동작을 선택할 수 있습니다.");
            string dir=Path.Combine(s.DataRoot,"screenshots");
            CaptureService.Save(CaptureService.WindowImage(new System.Windows.Interop.WindowInteropHelper(d).Handle),dir,"chatgpt-connected-card","png",false);
        }
        finally{d.Close();}
    }
    private static async Task VerifyWorkspacePickerCardsAsync(MainWindow w, AppServices s)
    {
        var service=new WorkspaceService(s.Store);
        // The split layout has a right path and a two-entry history with HistoryIndex at the last
        // entry, which gives the rename check a layout with several fields to compare.
        var layout=new FolderSession{Path="C:\\합성자료\\설계",RightPath="C:\\합성자료\\검토",Split=true,History=new List<string>{"home","C:\\합성자료\\설계"},HistoryIndex=1};
        var saved=service.Save("설계 검토",layout);
        service.Save("일반 작업",new FolderSession{Path="home"});
        // The layout is serialized and the save time captured before any UI runs, so the check
        // after the rename can detect any change besides the name.
        string before=JsonSerializer.Serialize<FolderSession>(saved.Layout);
        DateTime date=saved.SavedUtc;
        var picker=new WorkspacePickerWindow(w,service,null);
        picker.Show();
        try
        {
            await Settle();
            // Exactly two cards are expected, which assumes the store held no other workspace
            // before the two saves.
            Assert(picker.WorkspaceList.Items.Count==2&&!picker.Details028.IsExpanded,"카드 목록과 전체 경로 기본 접힘");
            picker.SearchBox.Text="설계 검토";
            // Typing the exact name must narrow the list to one card whose selection keeps the
            // original Id.
            Assert(picker.WorkspaceList.Items.Count==1&&picker.CurrentSelection?.Id==saved.Id,"검색과 원래 ID");
            picker.RenameSelected("설계 업무");
            var renamed=service.List().Single(p=>p.Id==saved.Id);
            Assert(renamed.Name=="설계 업무"&&renamed.SavedUtc==date&&JsonSerializer.Serialize<FolderSession>(renamed.Layout)==before,"이름만 변경하고 날짜/레이아웃 유지");
            // The search is cleared so the screenshot shows every card again.
            picker.SearchBox.Clear();
            await Settle();
            Shot028(picker,s,"028-작업환경-카드");
        }
        finally{picker.Close();}
    }
    private static async Task VerifyWorkspacePickerNarrowWindowAsync(MainWindow w, AppServices s)
    {
        var service=new WorkspaceService(s.Store);
        // A bare FolderSession is written under the "workspace" key, and List is expected to show
        // it as the entry with Id "legacy-workspace". Single throws if it is not there.
        s.Store.Set<FolderSession>("workspace",new FolderSession{Path="recent"});
        var legacy=service.List().Single(p=>p.Id=="legacy-workspace");
        // 540 by 520 is the small window size used for the layout check below.
        var picker=new WorkspacePickerWindow(w,service,null){Width=540,Height=520};
        picker.Show();
        try
        {
            picker.SearchBox.Text="설계 업무";
            picker.Details028.IsExpanded=true;
            await Settle();
            // TransformToAncestor maps each element's local bounds into picker coordinates, so the
            // three rectangles can be compared by their vertical order.
            Rect list=picker.WorkspaceList.TransformToAncestor(picker).TransformBounds(new Rect(picker.WorkspaceList.RenderSize));
            Rect open=picker.OpenButton.TransformToAncestor(picker).TransformBounds(new Rect(picker.OpenButton.RenderSize));
            Rect paths=picker.Paths028.TransformToAncestor(picker).TransformBounds(new Rect(picker.Paths028.RenderSize));
            // The list must be at least 75 tall and sit above the paths, the paths above the Open
            // button, and the button must end inside the window.
            Assert(list.Height>=75&&list.Bottom<=paths.Top&&paths.Bottom<=open.Top&&open.Bottom<picker.ActualHeight,"최소 창에서 목록/전체경로/버튼 겹치지 않음");
            Shot028(picker,s,"028-작업환경-좁은창");
            picker.SearchBox.Text="결과없는이름";
            // A search with no results must disable both Open and Delete.
            Assert(!picker.OpenButton.IsEnabled&&!picker.DeleteButton.IsEnabled,"빈 결과 작업 차단");
            // Searching the stored entry's name selects it for DeleteSelected.
            picker.SearchBox.Text="기존 작업환경";
            picker.DeleteSelected();
            // The entry must leave the list and the "workspace" key must read back as null, so a
            // later List cannot rebuild it.
            Assert(!service.List().Any(p=>p.Id==legacy.Id)&&s.Store.Get<FolderSession>("workspace",null)==null,"이전 저장 항목 삭제 후 다시 생기지 않음");
        }
        finally{picker.Close();}
    }
    private static async Task VerifyCaptureSelectedMarkStyleAsync(MainWindow w, AppServices s)
    {
        // A 1400 by 1000 image in a 900 by 700 window gives the viewport room to scroll at 100%
        // zoom.
        var window=new CapturePreviewWindow(w,ColorImage(1400,1000,Colors.White),Work(s),"스타일 검증","png"){Width=900,Height=700};
        window.Show();
        try
        {
            var editor=window.Editor;
            var doc=window.Document;
            editor.Tool="rectangle";
            // Dragging from (50,50) to (300,200) creates the single rectangle mark that the style
            // changes act on.
            editor.BeginPointer(new Point(50,50));
            editor.EndPointer(new Point(300,200),false);
            await Settle();
            // Revision and points are captured after the drawing, so each style change must add
            // exactly one revision and leave the points unchanged.
            int revision=doc.Revision;
            Point[] points=doc.Marks[0].Points.ToArray();
            window.ColorChoices.SelectedIndex=2;
            // The asserts expect colour index 2 to mean RoyalBlue and width index 2 to mean 8.
            Assert(doc.Marks[0].Color==Colors.RoyalBlue&&doc.Revision==revision+1&&editor.SelectedMark==0,"선택 도형 파랑과 한 번의 변경");
            window.WidthChoices.SelectedIndex=2;
            Assert(doc.Marks[0].Width==8&&doc.Marks[0].Points.SequenceEqual(points)&&doc.Revision==revision+2,"굵기8px와 위치 유지");
            // Undo reverts the most recent change first, so the width goes back to 4 while the
            // colour stays RoyalBlue. The next undo returns the colour to Crimson, and the
            // selection must survive both.
            doc.Undo();
            Assert(doc.Marks[0].Width==4&&doc.Marks[0].Color==Colors.RoyalBlue&&editor.SelectedMark==0,"굵기만 실행 취소");
            doc.Undo();
            Assert(doc.Marks[0].Color==Colors.Crimson&&editor.SelectedMark==0,"색상 실행 취소와 선택 유지");
            // Redo reapplies only the colour. Reselecting the mark and applying that same colour
            // must then leave Revision unchanged.
            doc.Redo();
            int redone=doc.Revision;
            editor.SelectLast();
            editor.ApplyInkColor(Colors.RoyalBlue);
            Assert(doc.Revision==redone,"같은 색과 선택 동기화는 문서 변경 없음");
            window.ZoomChoices.SelectedItem="100%";
            await Settle();
            // The view is scrolled to (130,170) at 100% zoom. The width change that follows must
            // keep both offsets within 1 pixel.
            window.Viewport.ScrollToHorizontalOffset(130);
            window.Viewport.ScrollToVerticalOffset(170);
            await Settle();
            double x=window.Viewport.HorizontalOffset;
            double y=window.Viewport.VerticalOffset;
            editor.ApplyInkWidth(8);
            await Settle();
            Assert(Math.Abs(window.Viewport.HorizontalOffset-x)<1&&Math.Abs(window.Viewport.VerticalOffset-y)<1,"주석 스타일 변경 시 확대/스크롤 위치 유지");
            Shot028(window,s,"028-캡처-선택도형스타일");
        }
        finally{window.Close();}
    }
    private static async Task VerifyCaptureHighlightAndTextWidthAsync(MainWindow w, AppServices s)
    {
        var doc=new CaptureEditDocument(ColorImage(600,400,Colors.White));
        // The highlight tool starts with InkWidth 4. Drawing from (40,80) to (220,80) makes one
        // horizontal highlight mark.
        var surface=new CaptureEditorSurface(doc){Tool="highlight",InkWidth=4};
        surface.BeginPointer(new Point(40,80));
        surface.EndPointer(new Point(220,80),false);
        surface.SelectLast();
        surface.ApplyInkWidth(8);
        // Setting width 8 must store 32 with a StyleBaseWidth of 8. The factor of four is applied
        // once to the base width and must not compound on the width already multiplied.
        Assert(doc.Marks[0].Width==32&&surface.StyleBaseWidth==8,"형광펜 굵기가 중복 배수 적용되지 않음");
        surface.ApplyInkColor(Colors.Gold);
        // A colour change keeps the multiplied width of 32.
        Assert(doc.Marks[0].Width==32,"형광펜 색상만 변경");
        var window=new CapturePreviewWindow(w,ColorImage(600,400,Colors.White),Work(s),"작은텍스트","png");
        window.Show();
        try
        {
            // The text mark has stroke width 2 and font size 12.
            window.Document.Add(new CaptureMark("text",new[]{new Point(40,40)},Colors.Black,2,"작은 글자",12));
            window.Editor.SelectLast();
            await Settle();
            // Selecting the mark must sync the width box to index 3 showing 12, which is a
            // separate choice from index 0.
            Assert(window.WidthChoices.SelectedIndex==3&&window.WidthChoices.Text.Contains("12"),"12px는 가는 선16px와 구분");
            window.ColorChoices.SelectedIndex=3;
            Assert(window.Document.Marks[0].FontSize==12,"색상 변경 시 글자 크기 보존");
            window.WidthChoices.SelectedIndex=0;
            // Choosing index 0 sets the font size to 16, and one undo must restore 12.
            Assert(window.Document.Marks[0].FontSize==16,"가는 선 선택으로16px");
            window.Document.Undo();
            Assert(window.Document.Marks[0].FontSize==12,"한 번 실행 취소로12px 복원");
        }
        finally{window.Close();}
    }
    private static async Task VerifySameFolderFileCopyAsync(MainWindow w, AppServices s)
    {
        string folder=Folder028(s,"같은위치파일");
        string file=Path.Combine(folder,"자료.txt");
        File.WriteAllText(file,"원본 파일");
        // The source gets a tag, a note and the favourite flag before copying, so the copy's
        // metadata can be checked.
        var meta=s.Files.Entry(file).Meta;
        meta.Tags.Add("검증");
        meta.Note="메모";
        meta.Favorite=true;
        s.Store.SaveMeta(meta);
        await w.NavigateAsync(folder,w.PrimaryPane,true,true);
        await w.PasteAsync(new[]{file},folder,false);
        // Pasting into the file's own folder must create "자료 (1).txt" with the same text and leave
        // the source unchanged.
        Assert(File.ReadAllText(Path.Combine(folder,"자료 (1).txt"))=="원본 파일"&&File.ReadAllText(file)=="원본 파일","같은 폴더 복사 자동 새 이름");
        // Even with "replace", copying into the same folder must not overwrite the source and must
        // produce the next free name, "자료 (2).txt".
        var op=await s.Files.ExecuteAsync("copy",new[]{file},folder,"replace");
        Assert(op.Items.Single().To.EndsWith("자료 (2).txt"),"덮어쓰기 지정도 원본 자기자신을 덮지 않음");
        var copied=s.Files.Entry(op.Items[0].To).Meta;
        // The copy inherits the tag and the note but not the favourite flag, and the source keeps
        // its favourite flag.
        Assert(copied.Tags.Contains("검증")&&copied.Note=="메모"&&!copied.Favorite&&s.Files.Entry(file).Meta.Favorite,"분류 유지·즐겨찾기 불필요 증가 방지");
        // Undo must delete only the copy and keep the source.
        await s.Files.UndoAsync(op);
        Assert(File.Exists(file)&&!File.Exists(op.Items[0].To),"복사본만 실행 취소");
        // Moving into the same folder must report "skipped" and leave the file where it was.
        Assert((await s.Files.ExecuteAsync("move",new[]{file},folder,"keep")).Items.Single().State=="skipped"&&File.Exists(file),"같은 위치 잘라내기 이동은 건너뜀");
    }
    private static async Task VerifySameFolderDirectoryCopyAsync(AppServices s)
    {
        string parent=Folder028(s,"같은위치폴더");
        string folder=Path.Combine(parent,"프로젝트.v1");
        Directory.CreateDirectory(Path.Combine(folder,"빈 폴더"));
        File.WriteAllText(Path.Combine(folder,"내용.md"),"합성 파일");
        // The source path ends with a separator. The copy is still named after the folder, with
        // the number added after the full name: "프로젝트.v1 (1)", not placed before ".v1".
        var op=await s.Files.ExecuteAsync("copy",new[]{folder+Path.DirectorySeparatorChar},parent,"keep");
        // FileService.Signature must match between source and copy, and the copy includes the
        // empty subfolder and the file.
        Assert(op.Items.Single().To==Path.Combine(parent,"프로젝트.v1 (1)")&&FileService.Signature(folder)==FileService.Signature(op.Items[0].To),"점이 있는 폴더명 끝에 번호");
        // A second copy of the same folder must take the next number, (2).
        await s.Files.ExecuteAsync("copy",new[]{folder},parent,"keep");
        Assert(Directory.Exists(Path.Combine(parent,"프로젝트.v1 (2)")),"반복 폴더 복사");
        await s.Files.UndoAsync(op);
        Assert(Directory.Exists(folder)&&!Directory.Exists(op.Items[0].To),"원본 폴더 유지");
    }
    private static async Task VerifyCopyConflictsAsync(AppServices s)
    {
        string left=Folder028(s,"충돌원본");
        string right=Folder028(s,"충돌대상");
        string file=Path.Combine(left,"자료.txt");
        File.WriteAllText(file,"새 내용");
        string target=Path.Combine(right,"자료.txt");
        File.WriteAllText(target,"기존 내용");
        // With "skip", the result is "skipped" and the existing target keeps its old text.
        Assert((await s.Files.ExecuteAsync("copy",new[]{file},right,"skip")).Items[0].State=="skipped"&&File.ReadAllText(target)=="기존 내용","건너뛰기 보존");
        var replaced=await s.Files.ExecuteAsync("copy",new[]{file},right,"replace");
        Assert(File.ReadAllText(target)=="새 내용","파일 교체");
        // Undoing the replace must restore "기존 내용", so the replace has to keep the old contents.
        await s.Files.UndoAsync(replaced);
        Assert(File.ReadAllText(target)=="기존 내용","교체 이전 복원");
        string special=Path.Combine(left,"특수.txt");
        File.WriteAllText(special,"확장자");
        // A directory with the file's name blocks the target. With "keep", the file becomes "특수
        // (1).txt", keeping its extension, and the directory stays.
        Directory.CreateDirectory(Path.Combine(right,"특수.txt"));
        Assert((await s.Files.ExecuteAsync("copy",new[]{special},right,"keep")).Items[0].To.EndsWith("특수 (1).txt")&&Directory.Exists(Path.Combine(right,"특수.txt")),"대상 폴더와 충돌해도 파일 확장자 유지");
    }
    private static async Task VerifyFolderShortcutAsync(MainWindow w, AppServices s)
    {
        string source=Folder028(s,"바로가기");
        string target=Folder028(s,"링크대상폴더");
        string link=Path.Combine(source,"폴더.lnk");
        // The shortcut gets the source folder as its working-directory argument. The folder target
        // must still open inside the app.
        await ShellShortcut.WriteFixtureAsync(link,target,"",source);
        Assert((await ShellShortcut.ReadAsync(link)).Path==target,"실제Windows바로가기 읽기");
        await w.NavigateAsync(source,w.PrimaryPane,true,true);
        await w.OpenEntryAsync(s.Files.Entry(link));
        Assert(w.PrimaryPane.Location==target,"작업 폴더 메타데이터 있어도 폴더는 앱 내부 이동");
    }
    private static async Task VerifyFileShortcutAsync(MainWindow w, AppServices s)
    {
        string folder=Folder028(s,"링크파일");
        string text=Path.Combine(folder,"자료.txt");
        File.WriteAllText(text,"합성 자료");
        string link=Path.Combine(folder,"문서.lnk");
        await ShellShortcut.WriteFixtureAsync(link,text,"","");
        string? launched=null;
        // The launcher override records the path it is asked to open instead of starting any
        // program.
        w.AssociatedFileLauncherOverride=p=>{launched=p;return Task.CompletedTask;};
        try
        {
            await w.NavigateAsync(folder,w.PrimaryPane,true,true);
            await w.OpenEntryAsync(s.Files.Entry(link));
            // A plain file target with no arguments is handed to the launcher as the resolved
            // file.
            Assert(launched==text,"일반 파일 대상은 기존 열기 경로");
            launched=null;
            // Once the shortcut has arguments, the launcher must receive the .lnk itself so the
            // arguments are kept.
            await ShellShortcut.WriteFixtureAsync(link,text,"--synthetic","");
            await w.OpenEntryAsync(s.Files.Entry(link));
            Assert(launched==link,"명령 인수가 있으면 원본 lnk로 전달");
            // The resolver override points at a missing file. The open must throw
            // FileNotFoundException whose message contains "대상", and any other exception type
            // escapes and fails the check.
            w.ShortcutResolverOverride=_=>Task.FromResult(new ShortcutTarget(Path.Combine(folder,"없음.txt"),"",""));
            bool broken=false;
            try{await w.OpenEntryAsync(s.Files.Entry(link));}
            catch(FileNotFoundException e){broken=e.Message.Contains("대상");}
            Assert(broken,"깨진 대상 안내");
            // A resolver that returns the link itself must raise an IOException whose message
            // contains "서로", so the open cannot loop.
            w.ShortcutResolverOverride=_=>Task.FromResult(new ShortcutTarget(link,"",""));
            bool loop=false;
            try{await w.OpenEntryAsync(s.Files.Entry(link));}
            catch(IOException e){loop=e.Message.Contains("서로");}
            Assert(loop,"순환 바로가기 차단");
        }
        finally
        {
            w.ShortcutResolverOverride=null;
            w.AssociatedFileLauncherOverride=null;
        }
    }
    private static async Task VerifyPendingShortcutAsync(MainWindow w, AppServices s)
    {
        string folder=Folder028(s,"링크대기");
        string target=Folder028(s,"링크옛대상");
        string other=Folder028(s,"링크새위치");
        string link=Path.Combine(folder,"대기.lnk");
        await ShellShortcut.WriteFixtureAsync(link,target,"","");
        // The TaskCompletionSource keeps the resolution pending until the check navigates
        // elsewhere.
        var ready=new TaskCompletionSource<ShortcutTarget>();
        w.ShortcutResolverOverride=_=>ready.Task;
        await w.NavigateAsync(folder,w.PrimaryPane,true,true);
        // The open is started but not awaited. Navigating to "other" happens first, and only then
        // does the resolution complete with the old target.
        Task opening=w.OpenEntryAsync(s.Files.Entry(link));
        await w.NavigateAsync(other,w.PrimaryPane,true,true);
        ready.SetResult(new ShortcutTarget(target,"",""));
        try
        {
            await opening;
            // The late result must not move the pane, so Location must still be "other".
            Assert(w.PrimaryPane.Location==other,"이전 탐색요청의 결과 무시");
        }
        finally{w.ShortcutResolverOverride=null;}
    }
}
