/*
 * A window around NativePdfView for reading one PDF apart from the preview. The PDF comes as a
 * file, from a resolver that may still be converting (the window shows its loading text meanwhile,
 * and closing it cancels the resolver), or as a source that rhwp still has to export into a given
 * PDF path. WhenReady completes with whether a page rendered, or false when the window closes
 * first. FinalState keeps the view at closing, so the preview can take it over. F11 or the
 * viewer's button switches full screen, and Esc leaves it.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIExplorer.Interop;
using AIExplorer.Services;

namespace AIExplorer.Views;

public partial class PdfWindow : Window
{
    private readonly TaskCompletionSource<bool> ready=new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource closing=new();
    private readonly TextBlock message=new(){Text="문서를 여는 중…",Margin=new Thickness(24),TextWrapping=TextWrapping.Wrap,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.Gray};
    /// <summary>PDF that this window exported and deletes once it has been read.</summary>
    private string? converted;
    public NativePdfView Viewer { get; }=new();
    public Task<bool> WhenReady=>ready.Task;
    public bool IsLoading=>!ready.Task.IsCompleted;
    public PdfViewState? FinalState { get; private set; }
    /// <summary>True when the window shows a converted copy rather than the opened file itself.</summary>
    public bool IsolatedSource { get; init; }
    public static bool IsPdfDocument(string path)=>Path.GetExtension(path).Equals(".pdf",StringComparison.OrdinalIgnoreCase);
    public PdfWindow(Func<CancellationToken,Task<string?>> resolve,string name,PdfViewState? state,bool fullscreen)
    {
        Title=name;Width=900;Height=920;Content=message;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty,"ExplorerSurface");SetResourceReference(ForegroundProperty,"ExplorerText");
        HtmlDocumentWindow.SetFullscreen(this,fullscreen);
        Viewer.FullscreenRequested+=()=>HtmlDocumentWindow.SetFullscreen(this,WindowStyle!=WindowStyle.None);
        Viewer.Error+=text=>Dialogs.Message(this,text);
        PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape&&WindowStyle==WindowStyle.None){HtmlDocumentWindow.SetFullscreen(this,false);e.Handled=true;}};
        SourceInitialized+=(_,_)=>ShellInterop.ApplyWindowTheme(this);
        Loaded+=async(_,_)=>await LoadAsync(resolve,state);
        // The view is kept only from a document that rendered.
        Closed+=(_,_)=>{closing.Cancel();if(Viewer.IsRendered)FinalState=Viewer.State;Viewer.Dispose();ready.TrySetResult(false);};
    }
    public PdfWindow(string file,string name,PdfViewState state,bool fullscreen):this(_=>Task.FromResult<string?>(file),name,state,fullscreen){}
    /// <summary>
    /// A source that is not the PDF itself is exported into pdfPath by rhwp; with removeConverted
    /// that file is deleted again once the document has been read into memory.
    /// </summary>
    public PdfWindow(string source,string name,string pdfPath,bool removeConverted):this(token=>ConvertAsync(source,pdfPath,token),name,null,false)
    {if(removeConverted&&!pdfPath.Equals(source,StringComparison.OrdinalIgnoreCase))converted=pdfPath;}
    private static async Task<string?> ConvertAsync(string source,string pdfPath,CancellationToken token)
    {
        if(pdfPath.Equals(source,StringComparison.OrdinalIgnoreCase))return source;
        await Task.Run(()=>RhwpService.RunAsync(["export-pdf",source,"-o",pdfPath,"--json"],token),token);
        return File.Exists(pdfPath)&&new FileInfo(pdfPath).Length>0?pdfPath:throw new IOException("문서를 PDF로 바꾸지 못했습니다.");
    }
    private async Task LoadAsync(Func<CancellationToken,Task<string?>> resolve,PdfViewState? state)
    {
        try
        {
            var pdf=await resolve(closing.Token);
            if(closing.IsCancellationRequested)return;
            if(pdf==null){message.Text="문서를 열 수 없습니다.";return;}
            Content=Viewer;await Viewer.LoadAsync(pdf,state);
            if(!Viewer.IsRendered&&!closing.IsCancellationRequested){Content=message;message.Text="문서를 표시하지 못했습니다.";}
        }
        catch(OperationCanceledException){}
        catch(Exception exception){Content=message;message.Text=exception.Message;}
        finally
        {
            ready.TrySetResult(Viewer.IsRendered);
            // PdfiumDocument keeps the whole file in memory, so the exported copy is not needed.
            if(converted!=null)try{File.Delete(converted);}catch(IOException){}
        }
    }
}
