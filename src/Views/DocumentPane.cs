/*
 * Shows a preview of the selected file or folder, its detail rows and an AI chat panel tied to the
 * current selection or folder. ShowAsync is the entry point for one item: it clears every
 * sub-view, increments the shared `generation` counter, replaces the cancellation source, then
 * picks a viewer by extension and commits a result only if `generation` still matches.
 * `previewModeRevision` separately guards switches between the PDF view and OCR text, and
 * `summaryGeneration` guards late summary results. The AI side keeps one Dialogue per scope key
 * derived from the selection, records each turn in the Store before and after the request, and
 * re-renders the transcript from those records. Initialize must run before previews or AI
 * requests, because those paths dereference `services`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;

namespace AIExplorer.Views;

[ExcludeFromCodeCoverage]
public sealed class DocumentPane : UserControl, IDisposable
{
    /// <summary>
    /// When a handler is attached, OpenOriginal awaits it instead of opening the file through the
    /// shell, and then raises no FileViewed itself.
    /// </summary>
    public event Func<FileEntry, Task>? OriginalOpenRequested;
    public event Action<string>? ArchiveExtractRequested;
    public event Action? CloseRequested;
    public event Action<SourceReference>? SourceRequested;
    public event Action<FileEntry>? EditRequested;
    public event Action<FileEntry>? MetadataUpdated;
    /// <summary>
    /// Raised with the path only once a preview has actually rendered, or after the file or a saved
    /// workbook was opened through the shell.
    /// </summary>
    public event Action<string>? FileViewed;
    public event Action<string>? Notice;
    public event Action? ApiSetupRequested;
    internal event Action? AiDockRequested;
    /// <summary>
    /// Performs the AI work for a request kind, given options, a cancellation token and a callback
    /// that reports stage text. SendAiAsync returns without doing anything while this is null.
    /// </summary>
    internal Func<string,AiOptions,CancellationToken,Action<string>,Task<AiWorkReply>>? AiWorkRequested { get; set; }
    public Button? ApiRegistrationButton { get; private set; }
    /// <summary>
    /// True while an outside job marked through SetAiBusy is active or a chat request holds
    /// `aiRequest`. Every AI button and the send action check it.
    /// </summary>
    public bool IsAiBusy=>aiBusy||aiRequest!=null;
    /// <summary>
    /// Reports Missing until Initialize has supplied services.
    /// </summary>
    public CredentialState KeyState=>services?.Credentials.State??CredentialState.Missing;
    public NativePdfView PdfView { get; }
    public TabControl Tabs { get; }
    public FileEntry? Current { get; private set; }
    public bool PreviewReady { get; private set; }
    private readonly TextBlock name;
    private readonly ContentControl preview;
    private readonly StackPanel summary;
    private readonly StackPanel info;
    private readonly ComboBox length;
    private readonly ComboBox language;
    /// <summary>
    /// Last PDF view state per file path. It is saved when the selection leaves a PDF, restored by
    /// ShowAsync, and updated by viewer windows on close.
    /// </summary>
    private readonly Dictionary<string, PdfViewState> states;
    private AppServices? services;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Incremented by every ShowAsync and Empty. Asynchronous continuations capture it and drop
    /// their result once it has changed, so a slow load never overwrites a newer selection.
    /// </summary>
    private int generation;
    /// <summary>
    /// Path of the PDF actually loaded into PdfView: the file itself, or the converted preview for
    /// hwp/hwpx. Null whenever PdfView holds no document, which is how other members decide whether
    /// PdfView.State is meaningful.
    /// </summary>
    private string? actualPdf;
    private readonly Button originalButton;
    private readonly Button rhwpButton;
    private readonly Button ocrButton;
    private readonly Button pdfModeButton;
    /// <summary>
    /// Incremented on each switch between the PDF view and OCR text, so an OCR result that arrives
    /// late cannot replace a mode the user chose afterwards.
    /// </summary>
    private int previewModeRevision;
    /// <summary>
    /// OCR result for the current entry. RunOcrAsync reuses it while the path matches, and every
    /// new selection clears it.
    /// </summary>
    private DocumentData? ocrDocument;
    private readonly Button sourceButton;
    private readonly Button renderedButton;
    public VideoDocumentView VideoView { get; }
    public ArchiveDocumentView ArchiveView { get; }
    /// <summary>
    /// Builds the name row, the toolbar and the three tabs (preview, AI, info), wires the viewers
    /// and leaves the pane in its placeholder state. Services arrive later through Initialize.
    /// </summary>
    public DocumentPane()
    {
        PdfView=new NativePdfView();VideoView=new VideoDocumentView();ArchiveView=new ArchiveDocumentView();HtmlView=new HtmlDocumentView();
        states=new(StringComparer.OrdinalIgnoreCase);conversations=new();shortcuts=new();activeDialogue=new Dialogue();aiScope="";aiFolder="";
        name=new TextBlock{FontWeight=FontWeights.SemiBold,FontSize=13,TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,4,0)};
        preview=new ContentControl{HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch};
        summary=new StackPanel();info=new StackPanel{Margin=new Thickness(14,4,14,14)};
        length=new ComboBox{ItemsSource=new[]{"짧게","보통","자세히"},SelectedIndex=1,ToolTip="답변 길이",MinWidth=80,Margin=new Thickness(0,0,5,5)};
        language=new ComboBox{ItemsSource=new[]{"한국어","English"},SelectedIndex=0,ToolTip="답변 언어",MinWidth=80,Margin=new Thickness(0,0,5,5)};
        connectionLabel=new TextBlock{FontSize=11,VerticalAlignment=VerticalAlignment.Center};
        connectionDot=new System.Windows.Shapes.Ellipse{Width=8,Height=8,Fill=Brushes.DimGray,Margin=new Thickness(0,0,5,0),VerticalAlignment=VerticalAlignment.Center};
        aiTarget=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=11,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,6,0)};
        aiProgress=new TextBlock{Text=AiInputHint,FontSize=11,Foreground=Brushes.Gray,VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis};
        aiInput=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=52,MaxHeight=140,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(6,4,6,4)};
        analysisHistory=new ComboBox{DisplayMemberPath=nameof(AiHistory.Label)};
        previous=new Expander{Header="이전 분석",Visibility=Visibility.Collapsed,Margin=new Thickness(0,0,0,6)};
        aiTab=new TabItem{Header="AI"};
        Button Toggle()=>new(){Padding=new Thickness(7,4,7,4),Margin=new Thickness(1),Background=Brushes.Transparent,BorderThickness=new Thickness(0),Visibility=Visibility.Collapsed};
        sourceButton=Toggle();renderedButton=Toggle();
        originalButton=IconButton215("openwith","원본 앱으로 열기",OpenOriginal);rhwpButton=IconButton215("document","rHWP로 열기",OpenHwpViewer);
        ocrButton=IconButton215("ocr","OCR 텍스트 추출",RunOcr);pdfModeButton=IconButton215("pdf-return","PDF로 돌아가기",ReturnToPdf);
        var header=new DockPanel{Margin=new Thickness(8,6,4,0)};var close=IconButton215("close","미리보기 닫기",RequestClose);DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);header.Children.Add(name);
        var toolbar=new WrapPanel{Margin=new Thickness(4,0,4,2)};
        foreach(var button in new[]{originalButton,rhwpButton,ocrButton,pdfModeButton,IconButton215("new-window","새 창에서 보기",ShowViewer)})toolbar.Children.Add(button);
        InitializeWebButtons(toolbar);
        var top=new StackPanel();top.Children.Add(header);top.Children.Add(toolbar);
        // Index 0 is the preview, 1 the AI work and 2 the info rows; other members select by index.
        Tabs=new TabControl{BorderThickness=new Thickness(0,1,0,0),Padding=new Thickness(0)};
        Tabs.Items.Add(new TabItem{Header="미리보기",Content=preview});Tabs.Items.Add(aiTab);Tabs.Items.Add(new TabItem{Header="정보",Content=new ScrollViewer{Content=info,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        var root=new DockPanel();DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);root.Children.Add(Tabs);Content=root;
        SetResourceReference(BackgroundProperty,"ExplorerSurface");
        Tabs.SelectionChanged+=TabsSelectionChanged;PdfView.FullscreenRequested+=ShowFullscreenViewer;PdfView.Error+=ForwardNotice;
        VideoView.ReadyChanged+=VideoReadyChanged;ArchiveView.ExtractRequested+=RequestArchiveExtract;
        InitializeAiWork();Empty();
    }
    /// <summary>
    /// Stores the services, then refreshes the connection badge and the stored conversation. Until
    /// this runs, the ShowAsync branches that use `services!` throw.
    /// </summary>
    public void Initialize(AppServices services) { this.services = services; RefreshCredentialState(); ReloadAiConversation(); }
    private Button IconButton215(string key,string tip,Action action){var b=Button("",tip,action);SetToolbarIcon(b,key,tip);return b;}
    /// <summary>
    /// Three keys use font glyph text blocks and every other key comes from PopupPresentation.Icon.
    /// The tooltip is also set as the automation name, so icon-only buttons still have a spoken
    /// label.
    /// </summary>
    private static void SetToolbarIcon(Button button,string key,string tip){FrameworkElement icon;if(key is "close" or "ocr" or "pdf-return")icon=new TextBlock{Text=key switch{"close"=>"\uE711","ocr"=>"\uE8D2",_=>"\uE72B"},FontFamily=new FontFamily("Segoe MDL2 Assets"),FontSize=15};else icon=PopupPresentation.Icon(key);button.Content=icon;button.ToolTip=tip;AutomationProperties.SetName(button,tip);}
    private Button Button(string label,string tip,Action action){var button=new Button{Content=label,ToolTip=tip,Padding=new Thickness(7,4,7,4),Margin=new Thickness(1),Background=Brushes.Transparent,BorderThickness=new Thickness(0),FontSize=11};
        // Exceptions from the action are caught and passed to Notice as their message instead of
        // escaping the Click handler.
        button.Click+=(_,_)=>{try{action();}catch(Exception exception){
    Notice?.Invoke(exception.Message);}};
        return button;}
    /// <summary>
    /// Returns the pane to its placeholder state. Incrementing `generation` and cancelling the load
    /// makes any in-flight ShowAsync discard its result; the source is disposed by the next
    /// ShowAsync. The AI selection becomes empty, so the AI scope falls back to the folder or home.
    /// </summary>
    public void Empty() {ArchiveView.Clear();VideoView.Clear();HtmlView.Clear();SetWebMode(false);previewModeRevision++;ocrDocument=null;OcrTextVisible=false;pdfModeButton.Visibility=Visibility.Collapsed;generation++;cancellation?.Cancel();PdfView.Clear();actualPdf=null;Current=null;originalButton.Visibility=rhwpButton.Visibility=ocrButton.Visibility=Visibility.Collapsed;SetAiSelection(Array.Empty<FileEntry>());name.Text="";preview.Content=new TextBlock{Text="미리 볼 파일을 선택하세요.",HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Gray,Margin=new Thickness(25)};ShowSummary(null);info.Children.Clear();PreviewReady=false;}
    public HtmlDocumentView HtmlView { get; }
    private void InitializeWebButtons(Panel footer)
    {
        // Puts the rendered and source toggles at the start of the footer. Only one of them is
        // visible at a time, switched by SetWebMode and ShowWebSourceAsync.
        SetToolbarIcon(renderedButton,"preview","문서 보기");
        SetToolbarIcon(sourceButton,"document","원문 텍스트 보기");
        footer.Children.Insert(0,renderedButton);footer.Children.Insert(1,sourceButton);
        sourceButton.Click+=async(_,_)=>await ShowWebSourceAsync();renderedButton.Click+=async(_,_)=>await ShowWebRenderedAsync();
    }
    private void SetWebMode(bool enabled)
    {
        // Enabling web mode shows the source toggle and always hides the rendered toggle.
        // Disabling it also makes HtmlView forget its document.
        sourceButton.Visibility=enabled?Visibility.Visible:Visibility.Collapsed;renderedButton.Visibility=Visibility.Collapsed;
        if(!enabled)HtmlView.ForgetDocument();
    }
    internal async Task ShowWebRenderedAsync()
    {
        // Only html and markdown files qualify. The generation captured before the await stops a
        // newer selection's preview from being replaced by this one.
        if(Current is not {Extension: ".html" or ".htm" or ".md" or ".markdown"})return;var version=generation;
        try
        {
            await HtmlView.ShowAsync(Current.Path,services!.DataRoot);
            if(version!=generation)return;
            preview.Content=HtmlView;PreviewReady=true;SetWebMode(true);Tabs.SelectedIndex=0;
        }
        catch(OperationCanceledException){}
        catch(Exception exception){Notice?.Invoke(exception.Message);}
    }
    /// <summary>
    /// Pauses the web view, then shows the raw file text read with File.ReadAllTextAsync.
    /// Generation is rechecked after each await, because the selection can change during either
    /// one.
    /// </summary>
    internal async Task ShowWebSourceAsync()
    {
        if(Current is null)return;var version=generation;
        try
        {
            await HtmlView.PauseDocumentAsync();
            if(version!=generation)return;
            var source=await File.ReadAllTextAsync(Current.Path);
            if(version!=generation)return;
            // NoWrap with a horizontal scroll bar keeps the source's own line layout.
            preview.Content=new TextBox{Text=source,IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.NoWrap,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(12),BorderThickness=new Thickness(0),FontFamily=new FontFamily("Consolas, Malgun Gothic"),FontSize=12};
            sourceButton.Visibility=Visibility.Collapsed;renderedButton.Visibility=Visibility.Visible;Tabs.SelectedIndex=0;
        }
        catch(Exception exception){Notice?.Invoke(exception.Message);}
    }
    /// <summary>
    /// Archive, video and DocumentService types, plus four literal extensions added on top of those
    /// sets.
    /// </summary>
    public static bool CanPreviewExtension(string extension)=>ArchiveListing.IsSupportedExtension(extension)||VideoDocumentView.IsSupportedExtension(extension)||DocumentService.Supported.Contains(extension)||extension is ".htm" or ".markdown" or ".webp" or ".gif";
    /// <summary>
    /// Loads the preview for one entry. A page jumps a PDF preview to that page, and a label
    /// highlights the text segment carrying that label.
    /// </summary>
    public async Task ShowAsync(FileEntry entry, int? page = null, string? label = null)
    {
        var released=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);loading=(entry.Path,released.Task);
        // Order matters here: the sub-views are cleared, generation is incremented and captured,
        // AI busy is reset, and the old token source is cancelled before it is disposed, so
        // pending work sees the cancellation. Only then is a fresh source created for this load.
        ArchiveView.Clear();VideoView.Clear();HtmlView.Clear();SetWebMode(entry.Extension is ".html" or ".htm" or ".md" or ".markdown");generation++;var token=generation;aiBusy=false;summaryGeneration++;previewModeRevision++;ocrDocument=null;OcrTextVisible=false;pdfModeButton.Visibility=Visibility.Collapsed;cancellation?.Cancel();cancellation?.Dispose();cancellation=new CancellationTokenSource();var ct=cancellation.Token;
        // The old PDF position is stored under the previous Current path before PdfView.Clear and
        // before Current is reassigned; in any other order the position would be lost or filed
        // under the new path. The OCR button appears only for PDF and a fixed set of raster
        // extensions.
        if(Current!=null&&actualPdf!=null)states[Current.Path]=PdfView.State;PdfView.Clear();actualPdf=null;Current=entry;originalButton.Visibility=Visibility.Visible;SetAiSelection(new[]{entry});name.Text=entry.Name;name.ToolTip=entry.Path;PreviewReady=false;rhwpButton.Visibility=entry.Extension is ".hwp" or ".hwpx"?Visibility.Visible:Visibility.Collapsed;ocrButton.Visibility=entry.Extension is ".pdf" or ".png" or ".jpg" or ".bmp" or ".tif" or ".jpeg" or ".tiff"?Visibility.Visible:Visibility.Collapsed;Info(entry);
        preview.Content=new TextBlock{Text="미리보기를 불러오는 중…",HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.Gray};
        try
        {
            // Unsupported types still count as ready, so callers do not wait on them.
            // IsSupportedPath also admits archives that the extension check misses.
            if(!entry.IsDirectory&&!CanPreviewExtension(entry.Extension)&&!ArchiveListing.IsSupportedPath(entry.Path)){preview.Content=new TextBlock{Text="이 형식은 미리보기를 지원하지 않습니다. 두 번 클릭하거나 원본 앱으로 열기를 사용하세요.",Margin=new Thickness(24),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.Gray};PreviewReady=true;return;}
            // Opening the file on a worker thread with read, write and delete sharing checks that
            // it can be read without blocking other programs. A missing or locked file throws here
            // and ends in the general error message below.
            if(!entry.IsDirectory)await Task.Run(()=>{ct.ThrowIfCancellationRequested();using var _=File.Open(entry.Path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);},ct);
            if(token!=generation)return;
            if(entry.IsDirectory){preview.Content=new StackPanel{Margin=new Thickness(24),Children={new Image{Source=entry.Icon,Width=64,Height=64,Margin=new Thickness(0,22,0,15)},new TextBlock{Text=entry.Name,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap},new TextBlock{Text="두 번 클릭하여 폴더를 엽니다.",TextAlignment=TextAlignment.Center,Foreground=Brushes.Gray,Margin=new Thickness(0,12,0,0)}}};PreviewReady=true;return;}
            // Each viewer is put in place before its load is awaited, so its own loading state is
            // visible. Generation is checked after the await.
            if(entry.Extension is ".html" or ".htm" or ".md" or ".markdown"){preview.Content=HtmlView;await HtmlView.ShowAsync(entry.Path,services!.DataRoot,ct);if(token!=generation)return;PreviewReady=true;FileViewed?.Invoke(entry.Path);return;}
            // PreviewReady follows the loader's result, and FileViewed is raised only when the
            // load succeeded.
            if(ArchiveListing.IsSupportedPath(entry.Path)){preview.Content=ArchiveView;var archiveReady=await ArchiveView.LoadAsync(entry.Path,ct);if(token!=generation)return;PreviewReady=archiveReady;if(archiveReady)FileViewed?.Invoke(entry.Path);return;}
            if(VideoDocumentView.IsSupportedExtension(entry.Extension)){preview.Content=VideoView;var videoReady=await VideoView.LoadAsync(entry.Path,ct);if(token!=generation)return;PreviewReady=videoReady;if(videoReady)FileViewed?.Invoke(entry.Path);return;}
            // PDF, hwp and hwpx go through PdfView. The other branches decode images on a worker
            // at 1800 pixel decode width, frozen so they can cross threads, and send everything
            // else to Documents for text display through ShowText.
            if(entry.Extension is ".pdf" or ".hwp" or ".hwpx")
            {
                // hwp and hwpx are converted to a preview PDF by RhwpService on a worker, using
                // the data root and the file's fingerprint.
                var pdf=entry.Extension==".pdf"?entry.Path:await Task.Run(()=>RhwpService.PreviewPdfAsync(entry.Path,services!.DataRoot,DocumentService.Fingerprint(entry.Path),ct),ct);
                if(token!=generation)return;actualPdf=pdf;preview.Content=PdfView;states.TryGetValue(entry.Path,out var initial);
                // A requested page overrides only the page of the saved state. For example, a
                // saved state on page 7 with page=3 becomes the same state on page 3; with nothing
                // saved, a default state on page 1 is used as the base.
                if(page.HasValue)initial=(initial??new PdfViewState(1,-1,0,"",false)) with{Page=page.Value};
                // The PDF counts as ready only if PdfView reports that it actually rendered.
                await PdfView.LoadAsync(pdf,initial);if(token!=generation)return;PreviewReady=PdfView.IsRendered;
                if(PreviewReady)FileViewed?.Invoke(entry.Path);
            }
            else if(new[]{".png",".jpg",".jpeg",".gif",".bmp",".tif",".tiff",".webp"}.Contains(entry.Extension)){var image=await Task.Run(()=>{using var stream=File.OpenRead(entry.Path);var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.DecodePixelWidth=1800;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();return bitmap;},ct);if(token!=generation)return;preview.Content=new ScrollViewer{Content=new Image{Source=image,Stretch=Stretch.Uniform,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(10)},VerticalScrollBarVisibility=ScrollBarVisibility.Auto};PreviewReady=true;FileViewed?.Invoke(entry.Path);}
            else {var doc=await Task.Run(()=>services!.Documents.GetAsync(entry.Path,ct),ct);if(token!=generation)return;ShowText(doc,label);PreviewReady=true;FileViewed?.Invoke(entry.Path);}
        }catch(OperationCanceledException){}
        catch(Exception exception){if(token!=generation)return;preview.Content=new TextBlock{Text=exception.Message+"\n\n원본 앱으로 열어 확인할 수 있습니다.",Margin=new Thickness(22),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.Gray};}
        finally{released.TrySetResult();if(token==generation&&Tabs.SelectedIndex==1)ShowCached();}
    }
    /// <summary>
    /// Above 400 segments or 500000 characters, the plain text view is used instead. Otherwise each
    /// segment becomes a paragraph, page and sheet segments get a small gray label line, and the
    /// segment whose Label equals `label` is highlighted and scrolled to.
    /// </summary>
    private void ShowText(DocumentData doc,string? label=null)
    {
        if(doc.Segments.Count>400||doc.Characters>500000){ShowLongText(doc,label);return;}
        var flow=new FlowDocument{PagePadding=new Thickness(15),FontFamily=new FontFamily("Segoe UI, Malgun Gothic"),FontSize=12,LineHeight=22,Background=Brushes.Transparent};
        Paragraph? target=null;
        foreach(var segment in doc.Segments)
        {
            var paragraph=new Paragraph{Margin=new Thickness(0,0,0,12)};
            if(segment.Page.HasValue||segment.Sheet!=null)paragraph.Inlines.Add(new Run(segment.Label+"\n"){Foreground=Brushes.Gray,FontSize=10});
            paragraph.Inlines.Add(new Run(segment.Text));
            if(segment.Label==label){paragraph.Background=new SolidColorBrush(Color.FromRgb(255,242,180));target=paragraph;}
            flow.Blocks.Add(paragraph);
        }
        var box=new RichTextBox{Document=flow,IsReadOnly=true,BorderThickness=new Thickness(0),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=Brushes.Transparent};
        preview.Content=box;
        // Deferred through the dispatcher because the paragraph has no layout until the new box
        // has been measured.
        if(target!=null)Dispatcher.BeginInvoke(new Action(()=>target.BringIntoView()));
    }
    /// <summary>
    /// Rebuilds the detail rows as title and value pairs, followed by an edit button that raises
    /// EditRequested.
    /// </summary>
    private void Info(FileEntry entry)
    {
        info.Children.Clear();
        void Row(string title,string value){info.Children.Add(new TextBlock{Text=title,FontSize=10,Foreground=Brushes.Gray,Margin=new Thickness(0,9,0,4)});info.Children.Add(new TextBlock{Text=value,TextWrapping=TextWrapping.Wrap});}
        // Directories get no size row. Empty tags and an empty role fall back to placeholder text.
        Row("이름",entry.Name);Row("위치",entry.Path);Row("유형",entry.TypeText);Row("수정한 날짜",entry.DateText);if(!entry.IsDirectory)Row("크기",entry.SizeText);Row("태그",entry.TagsText.Length>0?entry.TagsText:"없음");Row("대표본 · 승인 상태",entry.Meta.Role.Length>0?entry.Meta.Role:"자동 판정");
        if(entry.Meta.Note.Length>0)Row("메모",entry.Meta.Note);
        // Extra metadata keys starting with "version." and entries with empty values are left out.
        foreach(var item in entry.Meta.Extra.Where(k=>!k.Key.StartsWith("version.")&&k.Value.Length>0))Row(item.Key,item.Value);
        info.Children.Add(Button("태그 및 정보 편집","선택 항목 정보",()=>EditRequested?.Invoke(entry)));
    }
    /// <summary>
    /// Length index 0 maps to short and 2 to detail; anything else, including -1 for no selection,
    /// maps to normal. Language index 1 maps to en and everything else to ko.
    /// </summary>
    public AiOptions Options=>new(){Length=length.SelectedIndex is 0?"short":length.SelectedIndex is 2?"detail":"normal",Language=language.SelectedIndex is 1?"en":"ko"};
    public void ShowSummary(AiResult? result)=>ShowSummary211(result);
    private static Border ChatCard(UIElement content,string background){var border=new Border{Child=content,CornerRadius=new CornerRadius(7),Padding=new Thickness(9)};border.SetResourceReference(Border.BackgroundProperty,background);return border;}
    /// <summary>
    /// Primary buttons get a fixed font glyph and the others a ToolbarIconFactory icon at 16
    /// pixels. IsDefault is cleared so Enter never clicks the button as a window default; Enter in
    /// the input is handled by its key handler instead.
    /// </summary>
    private static Button AiButton(string label,string iconKind,Action run,bool primary=false){var button=Dialogs.Button(label,run,primary);button.IsDefault=false;button.Margin=new Thickness(0,0,5,5);button.Padding=new Thickness(8,4,8,4);var content=new StackPanel{Orientation=Orientation.Horizontal};if(primary){content.Children.Add(new TextBlock{FontFamily=new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),Text="\uE724",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,5,0)});}else{var icon=ToolbarIconFactory.Create(iconKind);icon.Width=icon.Height=16;icon.Margin=new Thickness(0,0,4,0);content.Children.Add(icon);}content.Children.Add(new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center});button.Content=content;AutomationProperties.SetName(button,label);return button;}
    /// <summary>
    /// The button is recorded together with its kind, so UpdateAiControls can enable it per kind.
    /// Clicking it sends with the title as the label and an empty prompt.
    /// </summary>
    private void AddShortcut(Panel target,string title,string kind,string icon){var button=AiButton(title,icon,()=>_=SendAiAsync(kind,title,""));shortcuts.Add((button,kind));target.Children.Add(button);}
    /// <summary>
    /// Chat state for one scope. HasOlder says stored turns exist beyond VisibleLimit, Previous is
    /// a cached or historical analysis shown above the turns, and Draft holds unsent input text.
    /// </summary>
    private sealed class Dialogue{internal bool HasOlder;internal AiResult? Previous;internal string Draft="";internal List<AiConversationTurn>Turns{get;}=new();internal int VisibleLimit=ConversationPageSize;}
    /// <summary>
    /// Each click on the button for older turns raises VisibleLimit by this amount.
    /// </summary>
    private const int ConversationPageSize=32;
    private const string AiInputHint="Enter 전송 · Shift+Enter 줄바꿈";
    /// <summary>
    /// `summaryGeneration` is incremented whenever the transcript's expected content changes, and
    /// ShowCached compares it after its await. `runningTurnId` marks the turn still waiting for its
    /// reply. `conversationReadError` is drawn as an error card.
    /// </summary>
    private readonly TabItem aiTab;int summaryGeneration;string? runningTurnId;string? conversationReadError;
    private readonly TextBlock connectionLabel;
    private readonly System.Windows.Shapes.Ellipse connectionDot;
    private readonly TextBlock aiTarget;
    private readonly TextBlock aiProgress;
    private readonly TextBox aiInput;
    private readonly ComboBox analysisHistory;
    /// <summary>
    /// Dialogue per scope key. RefreshAiContext keeps it at no more than 36 entries.
    /// </summary>
    private readonly Dictionary<string,Dialogue> conversations;
    private readonly List<(Button Button,string Kind)> shortcuts;
    private readonly Expander previous;
    private ScrollViewer? aiTranscript;
    private FrameworkElement? aiWorkspace;
    private Button? connectionButton;
    private Button? sendButton;
    private Button? cancelButton;
    private Button? searchButton;
    private Button? clearConversationButton;
    /// <summary>
    /// Dialogue of the current scope. SendAiAsync captures it so a reply still lands in the right
    /// dialogue after the user has switched scope.
    /// </summary>
    private Dialogue activeDialogue;
    private CancellationTokenSource? aiRequest;
    /// <summary>
    /// Key built from the selected paths, "folder:" plus a key for the current folder, or "home".
    /// </summary>
    private string aiScope;
    private string aiFolder;
    private bool aiBusy;
    /// <summary>
    /// Set while SetAiDraft writes the input, so the TextChanged handler skips copying the text
    /// back into Draft.
    /// </summary>
    private bool changingDraft;
    /// <summary>
    /// Set while the history list is reloaded, so the SelectionChanged handler ignores the
    /// programmatic reset.
    /// </summary>
    private bool changingHistory;
    /// <summary>
    /// The header is docked top and the composer bottom. The transcript is added last, so it fills
    /// the remaining space of the DockPanel.
    /// </summary>
    private void InitializeAiWork()
    {
        var workspace=new DockPanel{Margin=new Thickness(12,10,12,10)};
        aiWorkspace=workspace;
        var footer=new StackPanel();
        DockPanel.SetDock(footer,Dock.Top);workspace.Children.Add(footer);
        var target=new DockPanel{Margin=new Thickness(0,0,0,6)};
        var providerPanel=new StackPanel{Orientation=Orientation.Horizontal};
        providerPanel.Children.Add(connectionDot);providerPanel.Children.Add(connectionLabel);
        connectionButton=Dialogs.Button("AI 연결 설정",()=>ApiSetupRequested?.Invoke());
        connectionButton.IsDefault=false;connectionButton.Content=providerPanel;
        connectionButton.FontSize=11;connectionButton.Padding=new Thickness(7,2,7,2);connectionButton.MinHeight=24;connectionButton.VerticalAlignment=VerticalAlignment.Top;
        connectionButton.ToolTip="AI 연결 설정 열기";AutomationProperties.SetAutomationId(connectionButton,"AiCompactConnection");
        DockPanel.SetDock(connectionButton,Dock.Right);target.Children.Add(connectionButton);
        target.Children.Add(aiTarget);footer.Children.Add(target);
        var shortcutPanel=new WrapPanel{Margin=new Thickness(0,0,0,4)};
        AddShortcut(shortcutPanel,"요약","summary","summary");AddShortcut(shortcutPanel,"문서 비교","diff","split");AddShortcut(shortcutPanel,"할 일 추출","tasks","tasks");AddShortcut(shortcutPanel,"태그 추천","tags","tag");AddShortcut(shortcutPanel,"이름·폴더 정리","organize","cleanup");
        searchButton=AiButton("파일 검색","search",()=>{aiInput.Text="검색: ";aiInput.CaretIndex=aiInput.Text.Length;aiInput.Focus();});shortcutPanel.Children.Add(searchButton);footer.Children.Add(shortcutPanel);
        var settings=new WrapPanel{Margin=new Thickness(0,1,0,7)};settings.Children.Add(length);settings.Children.Add(language);
        clearConversationButton=AiButton("대화 초기화","delete",ClearAiConversation);clearConversationButton.ToolTip="현재 작업 대상의 AI 대화 기록 초기화";AutomationProperties.SetAutomationId(clearConversationButton,"AiClearConversation");settings.Children.Add(clearConversationButton);footer.Children.Add(settings);
        previous.Content=analysisHistory;
        analysisHistory.SelectionChanged+=async(_,_)=>await ShowSelectedHistoryAsync();
        footer.Children.Add(previous);
        var composer=new StackPanel{Margin=new Thickness(0,7,0,0)};
        DockPanel.SetDock(composer,Dock.Bottom);
        workspace.Children.Add(composer);
        AutomationProperties.SetName(aiInput,"AI 요청 입력");aiInput.ToolTip=AiInputHint;
        // The copy is skipped when the change comes from SetAiDraft, because those callers have
        // already set the dialogue's Draft themselves.
        aiInput.TextChanged+=(_,_)=>{if(!changingDraft)activeDialogue.Draft=aiInput.Text;UpdateAiControls();};
        // Enter without Shift is marked handled, so no newline is inserted, and sends the request.
        // Shift+Enter falls through to normal text entry.
        aiInput.PreviewKeyDown+=(_,e)=>{if(e.Key!=Key.Enter||Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))return;e.Handled=true;SendDirectRequest();};
        composer.Children.Add(aiInput);
        var actions=new DockPanel{Margin=new Thickness(0,5,0,0)};composer.Children.Add(actions);
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        // Stop cancels the running chat request. UpdateAiControls shows it only while `aiRequest`
        // is set.
        DockPanel.SetDock(buttons,Dock.Right);actions.Children.Add(buttons);cancelButton=AiButton("중지",  "close",()=>aiRequest?.Cancel());cancelButton.Visibility=Visibility.Collapsed;sendButton=AiButton("보내기","forward",SendDirectRequest,true);buttons.Children.Add(cancelButton);buttons.Children.Add(sendButton);
        actions.Children.Add(aiProgress);
        aiTranscript=new ScrollViewer{Content=summary,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,MinHeight=45};AutomationProperties.SetName(aiTranscript,"AI 대화 기록");workspace.Children.Add(aiTranscript);
        // Called at the end because RefreshAiContext returns early while `aiTranscript` is
        // still null.
        aiTab.Content=aiWorkspace;RefreshAiContext();
    }
    /// <summary>
    /// Swaps the tab's content for a button that raises AiDockRequested and returns the workspace
    /// for hosting elsewhere. The workspace must leave the tab first, because a WPF element can
    /// have only one logical parent. AttachAiWork puts it back.
    /// </summary>
    internal FrameworkElement? DetachAiWork()
    {
        var element=AiButton("미리보기로 이동","preview",()=>AiDockRequested?.Invoke());element.HorizontalAlignment=HorizontalAlignment.Left;element.VerticalAlignment=VerticalAlignment.Top;element.Margin=new Thickness(12);
        aiTab.Content=element;return aiWorkspace;
    }
    internal void AttachAiWork(){aiTab.Content=aiWorkspace;}
    internal void FocusAiInput(){aiInput.Focus();}
    internal void CancelAiWork(){aiRequest?.Cancel();}
    internal void SetAiContext(string folder,IReadOnlyList<FileEntry> selection)
    {aiFolder=Path.IsPathFullyQualified(folder)?folder:"";SetAiSelection(selection);}
    private void RefreshAiContext()
    {
        if(aiTranscript==null)return;
        var oldScope=aiScope;
        // For example, two selected files give Store.AiScope over both paths. No selection with
        // folder `C:\Docs\` gives "folder:" plus the key of `C:\Docs`, trimmed so a trailing
        // separator cannot yield a different key. Nothing at all gives "home".
        aiScope=AiSelection.Count>0?Store.AiScope(AiSelection.Select(entry=>entry.Path)):aiFolder.Length>0?"folder:"+Store.AiScope(new[]{Path.TrimEndingDirectorySeparator(aiFolder)}):"home";
        if(oldScope!=aiScope)
        {
            summaryGeneration++;
            // When the scope is new and 36 dialogues already exist, the key the dictionary
            // enumerates first is removed before the new one is added.
            if(!conversations.TryGetValue(aiScope,out var session)&&conversations.Count>=36)conversations.Remove(conversations.Keys.First());
            if(!conversations.TryGetValue(aiScope,out session))conversations[aiScope]=session=new Dialogue();
            // Switching scope loads that scope's draft, stored turns and analysis history.
            activeDialogue=session;SetAiDraft(session.Draft);ReloadAiConversation();
            RefreshAnalysisHistory();
        }
        var files=string.Join(", ",AiSelection.Take(2).Select(item=>item.Name));
        var directories=AiSelection.Count(item=>item.IsDirectory);
        var filesOnly=AiSelection.Count-directories;
        var count=directories==0?$"선택 파일 {filesOnly}개":filesOnly==0?$"선택 폴더 {directories}개":$"선택 파일 {filesOnly}개 · 폴더 {directories}개";
        // The label shows the first two names, with a suffix when more than two items are
        // selected, and splits the count between files and folders. With only a folder, it notes
        // that direct requests use up to 12 of that folder's documents.
        aiTarget.Text=AiSelection.Count>0?$"{count} · {files}{(AiSelection.Count>2?" 외":"")}":aiFolder.Length>0?"현재 폴더 · "+(Path.GetFileName(aiFolder) is {Length:>0}name?name:aiFolder)+"\n직접 요청은 이 폴더의 문서 최대 12개를 사용합니다.":"선택한 파일 또는 폴더 없음";
        // The full path is shown as the tooltip only for a single selection; otherwise the folder
        // is used, which may be empty.
        aiTarget.ToolTip=AiSelection.Count==1?AiSelection[0].Path:aiFolder;
        UpdateAiControls();
    }
    /// <summary>
    /// Organize needs any selection or a folder. Diff needs at least two non-directory items, and
    /// the other shortcuts need one; all of these except organize are disabled above 12 documents.
    /// For example, 13 selected files disable summary but leave organize enabled. Sending needs
    /// non-blank input.
    /// </summary>
    private void UpdateAiControls(){if(sendButton==null)return;var ready=!IsAiBusy;var documents=AiSelection.Count(item=>!item.IsDirectory);foreach(var shortcut in shortcuts){var requirement=shortcut.Kind switch{"organize"=>AiSelection.Count>0||aiFolder.Length>0,"diff"=>documents>=2,_=>documents>=1};shortcut.Button.IsEnabled=ready&&(shortcut.Kind=="organize"?requirement:requirement&&documents<=12);}searchButton!.IsEnabled=ready;clearConversationButton!.IsEnabled=ready&&(activeDialogue.Turns.Count>0||conversationReadError!=null);connectionButton!.IsEnabled=ready;sendButton.IsEnabled=ready&&aiInput.Text.Trim().Length>0;cancelButton!.Visibility=aiRequest==null?Visibility.Collapsed:Visibility.Visible;}
    internal void ReloadAiConversation(bool follow=false)
    {if(services==null||aiScope.Length==0)return;try{var turns=services.Store.ReadAiConversation(aiScope,activeDialogue.VisibleLimit+1);conversationReadError=null;activeDialogue.HasOlder=turns.Count>activeDialogue.VisibleLimit;if(activeDialogue.HasOlder)turns.RemoveAt(0);
        activeDialogue.Turns.Clear();activeDialogue.Turns.AddRange(turns);}catch(Microsoft.Data.Sqlite.SqliteException){conversationReadError="AI 대화 기록을 불러오지 못했습니다. 잠시 뒤 다시 열어 주세요.";}UpdateAiControls();RenderDialogue(follow);}
    /// <summary>
    /// Does nothing while busy, before Initialize, with no scope, or when the user declines the
    /// confirmation.
    /// </summary>
    private void ClearAiConversation()
    {if(services==null||IsAiBusy||aiScope.Length==0||!Dialogs.Confirm(Window.GetWindow(aiWorkspace),"AI 대화 초기화","현재 작업 대상에 저장된 질문과 답변을 삭제할까요? 이미 저장한 결과 파일은 그대로 유지됩니다."))return;
        // After the store is cleared, Previous and the page size are reset, and
        // `summaryGeneration` is incremented so a pending ShowCached cannot bring a summary back.
        try{services.Store.ClearAiConversation(aiScope);}catch(Microsoft.Data.Sqlite.SqliteException){Notice?.Invoke("AI 대화 기록을 초기화하지 못했습니다. 잠시 뒤 다시 시도해 주세요.");return;}activeDialogue.Previous=null;activeDialogue.VisibleLimit=ConversationPageSize;summaryGeneration++;ReloadAiConversation();}
    private void SetAiDraft(string value){changingDraft=true;try{aiInput.Text=value;}finally{changingDraft=false;}}
    /// <summary>
    /// The prefix is the text before the first ASCII or full-width colon. If it is one of the two
    /// search words, the request is a search whose prompt is the text after the colon; otherwise
    /// the whole text is a custom prompt. In both cases the full text becomes the label.
    /// </summary>
    private void SendDirectRequest(){var text=aiInput.Text.Trim();if(text.Length==0||IsAiBusy)return;var colon=text.IndexOfAny(new[]{':','：'});var prefix=colon<0?"":text[..colon].Trim();var isSearch=prefix is "검색" or "파일 검색";_=SendAiAsync(isSearch?"search":"custom",text,isSearch?text[(colon+1)..].Trim():text);}
    /// <summary>
    /// Records the turn, calls AiWorkRequested with live progress, stores the reply, and re-renders
    /// the transcript only if the same dialogue is still active.
    /// </summary>
    private async Task SendAiAsync(string kind,string label,string prompt)
    {
        if(IsAiBusy||AiWorkRequested is null||services is null)return;
        var dialogue=activeDialogue;AiConversationTurn turn;
        try
        {
            // The turn is written before anything is sent; if that write fails, the request is
            // abandoned and nothing is sent.
            turn=services.Store.AddAiConversationTurn(aiScope,label);
        }
        catch(Microsoft.Data.Sqlite.SqliteException)
        {
            Notice?.Invoke("AI 대화를 기록할 수 없어 요청을 보내지 않았습니다. 저장 공간을 확인한 뒤 다시 시도해 주세요.");return;
        }
        var options=Options;options.Prompt=prompt;
        var base_=dialogue.Turns.LastOrDefault(turn=>turn.Reply?.Analysis!=null);
        // A custom question carries the last analysed turn as context: its prompt cut to 500
        // characters and its joined points cut to 1600. For example, an 800-character prompt
        // contributes its first 500 characters.
        if(kind=="custom"&&base_?.Reply?.Analysis is{} analysis){var answer=string.Join("\n",analysis.Points.Select(point=>point.Text)).Trim();options.ChatContext="질문: "+base_.Prompt[..Math.Min(base_.Prompt.Length,500)]+"\n답변: "+answer[..Math.Min(answer.Length,1600)];}
        // The draft is kept aside so it can be put back if the reply asks for that.
        var draft=dialogue.Draft;
        if(kind is "custom" or "search"){dialogue.Draft="";SetAiDraft("");}
        // The request's token source is disposed when the method exits. `aiRequest` is cleared in
        // the finally block before that point.
        using var request=new CancellationTokenSource();aiRequest=request;runningTurnId=turn.Id;var watch=System.Diagnostics.Stopwatch.StartNew();var stage="요청 준비 중";
        var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        // The progress line shows the latest stage and the whole seconds elapsed, refreshed every
        // second by the timer and immediately by each callback.
        void UpdateProgress()=>aiProgress.Text=$"{stage} · {(int)watch.Elapsed.TotalSeconds}초";timer.Tick+=(_,_)=>UpdateProgress();
        // Reloading with follow shows the new pending turn and scrolls to the end.
        timer.Start();UpdateProgress();ReloadAiConversation(true);AiWorkReply result;
        try{result=await AiWorkRequested(kind,options,request.Token,next=>{stage=next;UpdateProgress();});}
        catch(OperationCanceledException){result=new("작업을 중지했습니다.");}
        catch(Exception exception){result=new("",null,null,AiErrorNotice.From(exception),true);}
        finally{timer.Stop();aiRequest=null;runningTurnId=null;aiProgress.Text=AiInputHint;}
        // The draft is restored only for custom or search requests, and only while the user has
        // not started a new draft in that dialogue.
        if((result.KeepDraft||result.Pending)&&dialogue.Draft.Length==0&&(kind is "custom" or "search")){dialogue.Draft=draft;if(activeDialogue==dialogue)SetAiDraft(draft);}
        try{services.Store.CompleteAiConversationTurn(turn.Id,result);if(activeDialogue==dialogue)ReloadAiConversation(true);}
        catch(Microsoft.Data.Sqlite.SqliteException)
        {
            // If the reply cannot be stored, it is patched into the in-memory turn so it still
            // shows in this session.
            var index=dialogue.Turns.FindIndex(item=>item.Id==turn.Id);if(index>=0)dialogue.Turns[index]=turn with{Reply=result};
            if(activeDialogue==dialogue){conversationReadError="답변을 저장하지 못했습니다. 이 창에서 답변을 확인해 주세요.";RenderDialogue(true);}
        }
        // The request may have changed the provider's connection state, so the badge is refreshed.
        RefreshCredentialState();
    }
    /// <summary>
    /// Rebuilds the transcript in this order: read error, button for older turns, previous
    /// analysis, welcome text when empty, then each turn as a question card followed by its reply.
    /// </summary>
    private void RenderDialogue(bool follow)
    {
        summary.Children.Clear();
        if(conversationReadError!=null)AddMessage("AI탐색기","",false,new AiErrorNotice(conversationReadError,"저장 공간을 확인하고 다시 시도해 주세요.",""));
        if(activeDialogue.HasOlder){var older=AiButton("이전 대화 더 보기","summary",()=>{activeDialogue.VisibleLimit+=ConversationPageSize;ReloadAiConversation();});older.HorizontalAlignment=HorizontalAlignment.Center;summary.Children.Add(older);}
        if(activeDialogue.Previous is{} recorded)
        {
            summary.Children.Add(AnalysisCard(recorded,AiSelection.Where(entry=>!entry.IsDirectory).Select(entry=>entry.Path).ToArray(),"이전 분석"));
        }
        if(activeDialogue.Turns.Count==0&&activeDialogue.Previous==null)AddMessage("AI탐색기",aiFolder.Length>0&&AiSelection.Count==0?"현재 폴더의 문서를 바탕으로 요청할 수 있습니다. 엑셀 파일이 필요하면 저장을 요청해 주세요.":"파일을 선택해 질문하거나 빠른 작업을 시작하세요. 파일을 찾으려면 ‘검색: 검색어’를 입력하세요.",false);
        foreach(var turn in activeDialogue.Turns)
        {
            AddMessage("나",turn.Prompt,true,null,turn.SentUtc);
            // A reply with an analysis gets an analysis card, plus a workbook and source note card
            // when present. Other replies show their text or error, and the turn still running
            // shows no placeholder.
            if(turn.Reply is{} reply&&reply.Analysis is{} result){summary.Children.Add(AnalysisCard(result,reply.Paths ?? Array.Empty<string>(),"AI"));if(reply.OutputPath!=null||reply.SourceNote!=null)ShowAiWorkResult(reply);continue;}
            if(turn.Reply is{} failedReply)AddMessage("AI탐색기",failedReply.Text,false,failedReply.Error);
            else if(turn.Id!=runningTurnId)AddMessage("AI탐색기","저장된 답변이 없습니다.",false);
        }
        if(follow)aiTranscript!.ScrollToEnd();
    }
    /// <summary>
    /// Adds a card with the source note and, when a workbook was saved, its file name and a button
    /// that opens it.
    /// </summary>
    private void ShowAiWorkResult(AiWorkReply reply)
    {
        var panel=new StackPanel();
        if(reply.SourceNote is{} sourceNote)panel.Children.Add(new TextBlock{Text=sourceNote,TextWrapping=TextWrapping.Wrap});
        if(reply.OutputPath is{} path)
        {
            panel.Children.Add(new TextBlock{Text="엑셀 저장됨 · "+Path.GetFileName(path),TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,5,0,3),ToolTip=path});
            var open=new Button{Content="엑셀 파일 열기",HorizontalAlignment=HorizontalAlignment.Left,Padding=new Thickness(9,4,9,4),ToolTip=path};AutomationProperties.SetAutomationId(open,"OpenAiWorkbook");
            open.Click+=async(_,_)=>
            {
                try
                {
                    // Existence is checked at click time, since the saved file may have moved
                    // since the card was drawn.
                    if(!File.Exists(path))throw new FileNotFoundException("저장한 엑셀 파일이 이동되었거나 삭제되었습니다.");
                    await ShellInterop.OpenAsync(path);FileViewed?.Invoke(path);
                }
                catch(Exception exception){Notice?.Invoke(exception.Message);}
            };
            panel.Children.Add(open);
        }
        summary.Children.Add(ChatCard(panel,"ExplorerBackground"));
    }
    /// <summary>
    /// Timestamps are converted to local time as month-day hour:minute. User cards are indented
    /// from the left and AI cards from the right.
    /// </summary>
    private void AddMessage(string author,string message,bool user,AiErrorNotice? error=null,DateTime? sentUtc=null)
    {
        var content=new StackPanel();
        var localTime=sentUtc?.ToLocalTime();
        var label=localTime==null?author:$"{author} · {localTime.Value:MM-dd HH:mm}";
        content.Children.Add(new TextBlock{Text=label,FontWeight=FontWeights.SemiBold});
        var text=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,3,0,0)};AiErrorNotice.Show(text,message,error);content.Children.Add(text);
        var card=ChatCard(content,user?"ExplorerSelection":"ExplorerBackground");card.Margin=user?new Thickness(24,4,0,5):new Thickness(0,4,18,5);summary.Children.Add(card);
    }
    /// <summary>
    /// History is looked up only for selected non-directory paths. The expander is hidden when
    /// there are no entries.
    /// </summary>
    private void RefreshAnalysisHistory()
    {
        changingHistory=true;try
        {
            var paths=AiSelection.Where(entry=>!entry.IsDirectory).Select(entry=>entry.Path).ToArray();
            var history=services!=null&&paths.Length>0?services.Store.AiHistoryFor(paths):null;
            analysisHistory.ItemsSource=history;analysisHistory.SelectedItem=null;previous.Visibility=history?.Count>0?Visibility.Visible:Visibility.Collapsed;
        }
        finally{changingHistory=false;}
    }
    /// <summary>
    /// Recomputes each recorded fingerprint on a worker and marks the result stale if any differs.
    /// The result is dropped if the scope or the list selection changed in the meantime.
    /// </summary>
    private async Task ShowSelectedHistoryAsync()
    {
        if(changingHistory||analysisHistory.SelectedItem is not AiHistory item)return;
        var session=activeDialogue;
        try
        {
            var stale=await Task.Run(()=>item.Fingerprints.Any(pair=>DocumentService.Fingerprint(pair.Key)!=pair.Value));
            if(session!=activeDialogue||!ReferenceEquals(analysisHistory.SelectedItem,item))return;
            item.Result.Stale=stale;
            ShowSummary211(item.Result);
        }
        catch(Exception)
        {if(session==activeDialogue)Notice?.Invoke("원본에 접근할 수 없어 이전 분석을 열지 않았습니다.");}
    }
    /// <summary>
    /// Marks an outside AI job as running, switches to tab index 1 and disables the AI controls.
    /// </summary>
    public void SetAiBusy(string message){aiBusy=true;summaryGeneration++;aiProgress.Text=message;Tabs.SelectedIndex=1;UpdateAiControls();}
    public void EndAiBusy()
    {
        // The progress text is left alone while a chat request is still running.
        aiBusy=false;if(aiRequest==null)aiProgress.Text=AiInputHint;UpdateAiControls();
    }
    public void RefreshCredentialState()
    {if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(new Action(RefreshCredentialState));return;}if(services==null)return;var (status,connected,configured)=services.Ai.ConnectionBadge;connectionLabel.Text=status;connectionDot.Fill=connected?Brushes.SeaGreen:configured?Brushes.DarkGoldenrod:Brushes.DimGray;AutomationProperties.SetName(connectionButton,status+" · AI 연결 설정 열기");ApiRegistrationButton=services.Ai.IsConnected?null:connectionButton;UpdateAiControls();}
    /// <summary>
    /// Shows the stored summary for a single previewable file only when the dialogue has no turns
    /// and no Previous. After the await, the summary generation, preview generation, Current,
    /// active dialogue and turn count must all be unchanged.
    /// </summary>
    public async void ShowCached(){if(services==null||IsAiBusy)return;RefreshAnalysisHistory();int value=++summaryGeneration,revision=value;var document=generation;var session=activeDialogue;var entry=Current;if(entry==null||entry.IsDirectory||!CanPreviewExtension(entry.Extension)||AiSelection.Count!=1||session.Turns.Count>0||session.Previous!=null)return;
        // The file is opened before the fingerprint lookup so an unreadable file ends the attempt.
        // Any exception leaves the transcript as it is.
        try{var cached=await Task.Run(()=>{using var _=File.Open(entry.Path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);return services.Store.Summary(entry.Path,DocumentService.Fingerprint(entry.Path),"summary");});if(revision==summaryGeneration&&document==generation&&ReferenceEquals(Current,entry)&&ReferenceEquals(activeDialogue,session)&&session.Turns.Count==0&&cached!=null)ShowSummary211(cached);}
        catch(Exception){}
    }
    /// <summary>
    /// A null result only ends busy and re-renders; a non-null result becomes the dialogue's
    /// Previous.
    /// </summary>
    public void ShowSummary211(AiResult? result){EndAiBusy();summaryGeneration++;if(result!=null)activeDialogue.Previous=result;RenderDialogue(false);}
    /// <summary>
    /// Builds a card with the title, points, source links, tag suggestions and warnings for stale
    /// or truncated input.
    /// </summary>
    private Border AnalysisCard(AiResult result,string[] files,string author)
    {
        var content=new StackPanel();content.Children.Add(new TextBlock{Text=author,FontWeight=FontWeights.SemiBold,FontSize=11});
        if(result.Stale)content.Children.Add(new TextBlock{Text="원본이 변경되었습니다. 분석을 다시 실행해 주세요.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkGoldenrod});
        if(!string.IsNullOrWhiteSpace(result.Title))content.Children.Add(new TextBlock{Text=result.Title,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,0)});
        foreach(var point in result.Points)
        {
            content.Children.Add(new TextBlock{Text="• "+point.Text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,2)});
            // Each reference becomes a link showing the file name and label, and clicking it
            // raises SourceRequested.
            if(point.References.Count>0){var links=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=11};foreach(var source in point.References){var link=new Hyperlink(new Run(Path.GetFileName(source.Path)+" · "+source.Label));link.Click+=(_,_)=>SourceRequested?.Invoke(source);links.Inlines.Add(link);links.Inlines.Add(new Run("  "));}content.Children.Add(links);}
            if(!point.EvidenceValid)content.Children.Add(new TextBlock{Text="인용문을 원문에서 확인해 주세요.",FontSize=11,TextWrapping=TextWrapping.Wrap});
            // Saving a point as a task uses its distinct referenced paths, compared
            // case-insensitively, and falls back to the card's files when the point has none.
            if(result.Kind=="tasks"){var addTask=AiButton("할 일로 저장","tasks",()=>{var paths=point.References.Select(reference=>reference.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();new TodoPanel(services!).AddDraftWithOwner(Window.GetWindow(aiWorkspace),point.Text,paths.Length>0?paths:files);});addTask.HorizontalAlignment=HorizontalAlignment.Left;content.Children.Add(addTask);}
        }
        // Suggested tags are listed, with a button that opens a review for the card's files.
        if(result.Tags.Count>0){content.Children.Add(new TextBlock{Text="추천 태그 · "+string.Join(", ",result.Tags),TextWrapping=TextWrapping.Wrap});var tagButton=AiButton("추천 태그 검토","tag",()=>ReviewTags(files,result.Tags));tagButton.HorizontalAlignment=HorizontalAlignment.Left;content.Children.Add(tagButton);}
        if(result.Truncated)content.Children.Add(new TextBlock{Text="긴 문서는 분석 범위 일부를 생략했습니다.",TextWrapping=TextWrapping.Wrap,FontSize=11});
        var card=ChatCard(content,"ExplorerBackground");card.Margin=new Thickness(0,4,18,5);return card;
    }
    /// <summary>
    /// Shows a modal dialog with every file and tag checked; tags are deduplicated
    /// case-insensitively. Applying merges the checked tags into each checked file's tags, saves
    /// the metadata and raises MetadataUpdated. For example, existing ["Budget"] and selected
    /// ["budget","Q3"] give ["Budget","Q3"].
    /// </summary>
    private void ReviewTags(string[] files,IReadOnlyList<string> tags)
    {
        if(files.Length==0)return;
        var root=new DockPanel{Margin=new Thickness(20)};var buttons=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,15,0,0)};DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
        var body=new StackPanel();root.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        body.Children.Add(new TextBlock{Text="태그를 추가할 파일과 태그를 선택하세요.",TextWrapping=TextWrapping.Wrap});
        var fileBoxes=files.Select(f=>new CheckBox{Content=f,Tag=f,IsChecked=true,Margin=new Thickness(0,6,0,0)}).ToArray();foreach(var box in fileBoxes)body.Children.Add(box);
        body.Children.Add(new Separator{Margin=new Thickness(0,12,0,12)});
        var tagBoxes=tags.Distinct(StringComparer.OrdinalIgnoreCase).Select(t=>new CheckBox{Content=t,IsChecked=true,Margin=new Thickness(0,5,0,0)}).ToArray();foreach(var box in tagBoxes)body.Children.Add(box);
        var window=Dialogs.Create(Window.GetWindow(aiWorkspace),"추천 태그 적용",root,660,570);
        buttons.Children.Add(Dialogs.Button("취소",window.Close));
        buttons.Children.Add(Dialogs.Button("선택한 태그 적용",()=>{
            var selectedTags=tagBoxes.Where(b=>b.IsChecked==true).Select(b=>b.Content.ToString()!).ToArray();
            foreach(var box in fileBoxes.Where(b=>b.IsChecked==true)){var entry=services!.Files.Entry((string)box.Tag);var meta=entry.Meta;meta.Tags=meta.Tags.Union(selectedTags,StringComparer.OrdinalIgnoreCase).ToList();services.Store.SaveMeta(meta);MetadataUpdated?.Invoke(entry);}
            window.Close();},true));
        window.ShowDialog();
    }
    internal System.Threading.Tasks.Task<string>ResolvePdfForViewerAsync(FileEntry entry,CancellationToken token)
    {if(entry.Extension==".pdf")return System.Threading.Tasks.Task.FromResult(entry.Path);return Task.Run(async()=>{token.ThrowIfCancellationRequested();using var _=File.Open(entry.Path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);return await RhwpService.PreviewPdfAsync(entry.Path,services!.DataRoot,DocumentService.Fingerprint(entry.Path),token);},token);}
    /// <summary>
    /// True only while a ready PDF preview shows the same path, compared case-insensitively, with
    /// unchanged size and modification time.
    /// </summary>
    internal bool HasPreparedPdf(FileEntry entry)=>PreviewReady&&actualPdf!=null&&Current!=null&&Current.Path.Equals(entry.Path,StringComparison.OrdinalIgnoreCase)&&Current.Size==entry.Size&&Current.ModifiedUtc==entry.ModifiedUtc;
    /// <summary>
    /// The live view state is returned for the current PDF; otherwise the saved state, or null.
    /// </summary>
    internal PdfViewState? PdfStateFor(string path){if(Current?.Path.Equals(path,StringComparison.OrdinalIgnoreCase)==true&&actualPdf!=null)return PdfView.State;return states.TryGetValue(path,out var value)?value:null;}
    /// <summary>
    /// The state is saved, and it is applied to the view immediately when that PDF is currently
    /// shown and ready.
    /// </summary>
    internal void RememberPdfState(string path,PdfViewState state){states[path]=state;if(Current?.Path.Equals(path,StringComparison.OrdinalIgnoreCase)==true&&actualPdf!=null&&PreviewReady)PdfView.Apply(state);}
    /// <summary>
    /// Only a load that has not finished is abandoned, with the PDF position saved first if one
    /// exists.
    /// </summary>
    internal void CancelPendingLoad(string path){if(Current?.Path.Equals(path,StringComparison.OrdinalIgnoreCase)==true&&!PreviewReady){if(actualPdf!=null)states[path]=PdfView.State;Empty();}}
    /// <summary>
    /// Path and completion of the latest ShowAsync; the task ends once that load has let go of
    /// the file, finished or abandoned.
    /// </summary>
    private (string Path,Task Done) loading=("",Task.CompletedTask);
    /// <summary>
    /// Abandons an unfinished load of the path like CancelPendingLoad, then waits until that load
    /// has released the file, even when it was abandoned before this call.
    /// </summary>
    public Task CancelPendingLoadAndWaitAsync(string path){CancelPendingLoad(path);return loading.Path.Equals(path,StringComparison.OrdinalIgnoreCase)?loading.Done:Task.CompletedTask;}
    /// <summary>
    /// Web files open in their own window. A PDF opens in a window that converts again when needed
    /// and saves its final position back through RememberPdfState when closed. Returns null when no
    /// PDF is loaded.
    /// </summary>
    public Window? OpenViewer(bool fullscreen){if(Current is{Extension:".html" or ".htm" or ".md" or ".markdown"}){var html=new HtmlDocumentWindow(Window.GetWindow(this),Current.Path,services!.DataRoot,fullscreen);html.Show();return html;}if(actualPdf==null||Current==null)return null;var path=Current.Path;var entry=Current;var window=new PdfWindow(token=>ResolvePdfForViewerAsync(entry,token),Current.Name,PdfView.State,fullscreen){Owner=Window.GetWindow(this)};window.Closed+=(_,_)=>{if(window.FinalState!=null)RememberPdfState(path,window.FinalState);};window.Show();return window;}
    private void OpenRhwp(){if(Current==null)return;try{BrowserHwp.Open(Current.Path,services!.Settings);}catch(Exception exception){Notice?.Invoke(exception.Message);}}
    /// <summary>
    /// Cancels chat and preview work before disposing the sub-views.
    /// </summary>
    public void Dispose(){CancelAiWork();ArchiveView.Dispose();VideoView.Dispose();cancellation?.Cancel();cancellation?.Dispose();PdfView.Dispose();HtmlView.Dispose();}
    /// <summary>
    /// Records the character offset where the labelled segment starts. After layout, it selects up
    /// to 100 characters there and scrolls to them, but only if this box is still the preview. For
    /// example, an offset of 5000 in a 5040-character text selects 40 characters.
    /// </summary>
    private void ShowLongText(DocumentData doc,string? label)
    {
        var sb=new StringBuilder();int target=-1;
        foreach(var segment in doc.Segments){if(segment.Label==label)target=sb.Length;if(segment.Page.HasValue||segment.Sheet!=null)sb.AppendLine(segment.Label);sb.AppendLine(segment.Text);} 
        var box=new TextBox{Text=sb.ToString(),IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,BorderThickness=new Thickness(0),Padding=new Thickness(15),FontFamily=PopupPresentation.TextFont,FontSize=12,Background=Brushes.Transparent};
        preview.Content=box;if(target>=0)Dispatcher.BeginInvoke(new Action(()=>{if(ReferenceEquals(preview.Content,box)){box.Select(target,Math.Min(100,box.Text.Length-target));box.ScrollToLine(box.GetLineIndexFromCharacterIndex(target));}}));
    }
    public bool OcrTextVisible{get;private set;}
    /// <summary>
    /// Uses the loaded PDF when one is rendered; otherwise reloads the current entry through
    /// ShowAsync.
    /// </summary>
    public async Task ShowPdfAgainAsync()
    {
        previewModeRevision++;
        if(Current is not{Extension:".pdf" or ".hwp" or ".hwpx"})return;
        if(actualPdf==null||!PdfView.IsRendered)await ShowAsync(Current);else{preview.Content=PdfView;PreviewReady=true;}
        OcrTextVisible=false;pdfModeButton.Visibility=Visibility.Collapsed;Tabs.SelectedIndex=0;
    }
    /// <summary>
    /// Reuses cached OCR text for the same path; otherwise it extracts the text on a worker. The
    /// result is shown only if the selection and the preview mode are unchanged, and the PDF return
    /// button appears only for PDF, hwp and hwpx.
    /// </summary>
    public async Task RunOcrAsync()
    {
        var entry=Current;if(entry==null)return;var revision=++previewModeRevision;var document=generation;
        try
        {
            Notice?.Invoke("OCR 처리 중…");
            var doc=ocrDocument;
            if(doc==null||doc.Path!=entry.Path)
            {
                doc=await Task.Run(()=>services!.Documents.GetAsync(entry.Path,CancellationToken.None,true,true));
            }
            if(document!=generation||revision!=previewModeRevision||!ReferenceEquals(Current,entry))return;
            ocrDocument=doc;
            ShowText(doc,null);OcrTextVisible=true;pdfModeButton.Visibility=entry.Extension is ".pdf" or ".hwp" or ".hwpx"?Visibility.Visible:Visibility.Collapsed;Tabs.SelectedIndex=0;
            Notice?.Invoke(entry.Extension==".pdf"?"OCR 텍스트를 표시했습니다. 상단의 ‘PDF로 돌아가기’로 원본 화면으로 돌아갈 수 있습니다.":"OCR 본문을 검색에 사용할 수 있습니다.");
        }
        catch(Exception exception){if(document==generation&&revision==previewModeRevision)Notice?.Invoke(exception.Message);}
    }
    public IReadOnlyList<FileEntry>AiSelection{get;private set;}=Array.Empty<FileEntry>();
    /// <summary>
    /// The selection is copied into an array before the AI scope and controls are refreshed.
    /// </summary>
    public void SetAiSelection(IReadOnlyList<FileEntry>values){AiSelection=values.ToArray();RefreshAiContext();}
    /// <summary>
    /// Replaces the panel's children with bold titles and wrapped values from the calculated rows.
    /// </summary>
    private static void PropertyRows(Panel panel,SelectionProperties data)
    {
        panel.Children.Clear();
        foreach(var (title,value) in data.Rows())
        {
            panel.Children.Add(new TextBlock{Text=title,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,12,0,4)});panel.Children.Add(new TextBlock{Text=value,TextWrapping=TextWrapping.Wrap});
        }
    }
    public async Task ShowAggregate(IReadOnlyList<FileEntry>entries,System.Threading.CancellationToken ct=default)
    {
        // Empty increments generation before the stamp is taken, so any later ShowAsync or Empty
        // discards this total. The AI tab is kept if it was selected; otherwise tab index 2 is
        // selected.
        var selectedTab=Tabs.SelectedIndex;Empty();SetAiSelection(entries);var stamp=generation;
        name.Text=$"{entries.Count:N0}개 항목 선택";name.ToolTip=null;rhwpButton.Visibility=ocrButton.Visibility=originalButton.Visibility=Visibility.Collapsed;PreviewReady=true;
        preview.Content=new TextBlock{Text="여러 항목의 합계 속성은 정보 탭에서 확인할 수 있습니다.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(24)};
        info.Children.Add(new TextBlock{Text="크기와 하위 파일을 합산하고 있습니다…",TextWrapping=TextWrapping.Wrap});Tabs.SelectedIndex=selectedTab==1?1:2;
        // Sizes are summed on a worker. A cancelled token throws out of this method instead of
        // showing partial rows.
        var data=await Task.Run(()=>SelectionProperties.Calculate(entries,ct),ct);ct.ThrowIfCancellationRequested();if(stamp!=generation)return;PropertyRows(info,data);
    }
    private void ShowViewer()=>OpenViewer(false);
    private void RequestClose()=>CloseRequested?.Invoke();
    /// <summary>
    /// A subscribed handler takes over completely; otherwise the file opens through the shell and
    /// FileViewed is raised. Failures are reported through Notice.
    /// </summary>
    private async void OpenOriginal(){var entry=Current;if(entry==null)return;try{if(OriginalOpenRequested!=null){await OriginalOpenRequested(entry);return;}await ShellInterop.OpenAsync(entry.Path);FileViewed?.Invoke(entry.Path);}catch(Exception exception){Notice?.Invoke(exception.Message);}}
    private void OpenHwpViewer()=>OpenRhwp();
    private async void RunOcr()=>await RunOcrAsync();
    private async void ReturnToPdf()=>await ShowPdfAgainAsync();
    private void RequestArchiveExtract(string path)=>ArchiveExtractRequested?.Invoke(path);
    /// <summary>
    /// Readiness from the video view counts only while a video is the current entry.
    /// </summary>
    private void VideoReadyChanged(bool ready){if(Current!=null&&VideoDocumentView.IsSupportedExtension(Current.Extension))PreviewReady=ready;}
    /// <summary>
    /// SelectionChanged also bubbles up from nested selectors, so only the tab control's own change
    /// to index 1 loads the cached summary.
    /// </summary>
    private void TabsSelectionChanged(object sender,SelectionChangedEventArgs e){if(ReferenceEquals(e.Source,Tabs)&&Tabs.SelectedIndex==1)ShowCached();}
    private void ShowFullscreenViewer()=>OpenViewer(true);
    private void ForwardNotice(string message)=>Notice?.Invoke(message);
}
