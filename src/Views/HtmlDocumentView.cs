/*
 * Shows an HTML or Markdown file as a document in an embedded WebView2 with scripts switched off.
 * HTML opens from its own file, so relative images and styles load; Markdown is turned into HTML
 * by Markdig (pipe tables, lists, fenced code and the other common extensions) and shown from a
 * string. The browser profile lives under the app's data root, and all views of the process share
 * one environment per data root. ShowAsync returns once the page has finished loading; Clear
 * cancels a show still waiting, ForgetDocument also unloads the page, and PauseDocumentAsync stops
 * the page and its media while another view covers it.
 */
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Markdig;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AIExplorer.Views;

public sealed class HtmlDocumentView : UserControl, IDisposable
{
    private static readonly MarkdownPipeline markdown=new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
    private static readonly Dictionary<string,Task<CoreWebView2Environment>> environments=new(StringComparer.OrdinalIgnoreCase);
    private readonly WebView2 web=new();
    private CancellationTokenSource? pending;
    public HtmlDocumentView(){Content=web;}
    /// <summary>Null until the first document has been shown.</summary>
    public CoreWebView2? Core=>web.CoreWebView2;
    public async Task ShowAsync(string path,string dataRoot,CancellationToken ct=default)
    {
        Clear();using var load=CancellationTokenSource.CreateLinkedTokenSource(ct);pending=load;var token=load.Token;
        try
        {
            var page=Path.GetExtension(path).ToLowerInvariant() is ".md" or ".markdown"?await Task.Run(async()=>Page(Path.GetFileName(path),Markdown.ToHtml(await File.ReadAllTextAsync(path,token),markdown)),token):null;
            var folder=Path.Combine(dataRoot,"WebView2");
            if(!environments.TryGetValue(folder,out var environment))environments[folder]=environment=CoreWebView2Environment.CreateAsync(null,folder);
            await web.EnsureCoreWebView2Async(await environment);token.ThrowIfCancellationRequested();
            var core=web.CoreWebView2;core.Settings.IsScriptEnabled=false;core.Settings.IsWebMessageEnabled=false;core.Settings.AreDevToolsEnabled=false;
            var done=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Completed(object? sender,CoreWebView2NavigationCompletedEventArgs e)=>done.TrySetResult(e.IsSuccess);
            core.NavigationCompleted+=Completed;
            try
            {
                if(page!=null)core.NavigateToString(page);else core.Navigate(new Uri(Path.GetFullPath(path)).AbsoluteUri);
                if(!await done.Task.WaitAsync(token))throw new IOException("문서를 표시하지 못했습니다: "+Path.GetFileName(path));
            }
            finally{core.NavigationCompleted-=Completed;}
        }
        finally{if(pending==load)pending=null;}
    }
    private static string Page(string title,string body)=>$"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title><style>body{{font-family:'Segoe UI','Malgun Gothic',sans-serif;font-size:14px;line-height:1.6;margin:22px;max-width:960px}}table{{border-collapse:collapse}}th,td{{border:1px solid #ccc;padding:4px 10px}}pre{{background:#f3f3f3;padding:10px;overflow:auto}}code{{font-family:Consolas,monospace}}img{{max-width:100%}}</style></head><body>{body}</body></html>";
    public void Clear()=>pending?.Cancel();
    public void ForgetDocument(){Clear();web.CoreWebView2?.Navigate("about:blank");}
    /// <summary>
    /// Injected scripts still run with page scripts off, so the media can be paused.
    /// </summary>
    public async Task PauseDocumentAsync()
    {
        Clear();if(web.CoreWebView2 is not{} core)return;
        core.Stop();await core.ExecuteScriptAsync("document.querySelectorAll('audio,video').forEach(m=>m.pause())");
    }
    public void Dispose(){Clear();web.Dispose();}
}
