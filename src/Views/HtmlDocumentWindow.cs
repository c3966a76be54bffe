/*
 * A window that shows one HTML or Markdown file through its own HtmlDocumentView, opened from the
 * preview. The document loads once the window is shown; a failure replaces it with the message.
 * F11 switches full screen and Esc leaves it; PdfWindow uses the same switch.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIExplorer.Interop;

namespace AIExplorer.Views;

public sealed class HtmlDocumentWindow : Window
{
    private readonly HtmlDocumentView view=new();
    public HtmlDocumentWindow(Window? owner,string path,string dataRoot,bool fullscreen)
    {
        Title=Path.GetFileName(path);Owner=owner;Width=900;Height=860;Content=view;
        WindowStartupLocation=owner==null?WindowStartupLocation.CenterScreen:WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty,"ExplorerSurface");SetResourceReference(ForegroundProperty,"ExplorerText");
        SetFullscreen(this,fullscreen);
        PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F11||e.Key==Key.Escape&&WindowStyle==WindowStyle.None){SetFullscreen(this,WindowStyle!=WindowStyle.None);e.Handled=true;}};
        SourceInitialized+=(_,_)=>ShellInterop.ApplyWindowTheme(this);
        Loaded+=async(_,_)=>
        {
            try{await view.ShowAsync(path,dataRoot);}
            catch(OperationCanceledException){}
            catch(Exception exception){Content=new TextBlock{Text=exception.Message+"\n\n원본 앱으로 열어 확인할 수 있습니다.",Margin=new Thickness(22),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.Gray};}
        };
        Closed+=(_,_)=>view.Dispose();
    }
    internal static void SetFullscreen(Window window,bool enabled)
    {
        // Leaving the maximized state first lets the borderless window cover the taskbar too.
        window.WindowState=WindowState.Normal;window.WindowStyle=enabled?WindowStyle.None:WindowStyle.SingleBorderWindow;
        window.ResizeMode=enabled?ResizeMode.NoResize:ResizeMode.CanResize;window.WindowState=enabled?WindowState.Maximized:WindowState.Normal;
    }
}
