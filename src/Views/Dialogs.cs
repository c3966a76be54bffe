/*
 * Shared helpers that build themed dialog windows and buttons and wrap the common prompt,
 * confirmation, message, text viewer and file or folder picker flows. Create is the base for the
 * custom dialogs here and elsewhere and takes its colours from application resources.
 */
namespace AIExplorer.Views;

using System;
using AIExplorer.Interop;
using AIExplorer.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

public static class Dialogs
{
    /// <summary>
    /// Centers on the owner when one is given, else on the screen. The minimum width never exceeds
    /// the requested width, so a 330-wide window gets MinWidth 330 while a 560-wide one gets 420.
    /// </summary>
    public static Window Create(Window? owner,string title,object content,double width=520,double height=420)
    {
        var window=new Window
        {
            Title=title,Width=width,Height=height,MinWidth=Math.Min(width,420),MinHeight=250,
            Owner=owner,WindowStartupLocation=owner==null?WindowStartupLocation.CenterScreen:
                WindowStartupLocation.CenterOwner,ShowInTaskbar=false,Content=content,
            Background=(Brush)Application.Current.Resources["ExplorerSurface"],
            Foreground=(Brush)Application.Current.Resources["ExplorerText"],
            FontFamily=new FontFamily("Segoe UI, Malgun Gothic"),FontSize=12
        };
        // The theme is applied on SourceInitialized because the native window handle exists only
        // from that point.
        window.SourceInitialized+=(_,_)=>ShellInterop.ApplyWindowTheme(window);
        return window;
    }

    public static Button Button(string text,Action action,bool primary=false)
    {
        var button=new Button{Content=text,Padding=new Thickness(16,7,16,7),Margin=new Thickness(4,0,0,0),MinWidth=75};
        // A primary button also becomes the default, so Enter triggers it, and it takes the
        // PrimaryButton style from application resources.
        if(primary){button.IsDefault=true;button.Style=(System.Windows.Style)Application.Current.Resources["PrimaryButton"];}
        button.Click+=(_,_)=>action();
        return button;
    }

    /// <summary>
    /// Returns the entered text only when OK is pressed; cancel or closing the window gives null,
    /// while OK on an empty box gives the empty string. With secret set, a PasswordBox is shown and
    /// value is not placed into it.
    /// </summary>
    public static string? Prompt(Window owner,string title,string label,string value="",bool secret=false)
    {
        string? result=null;var root=new DockPanel{Margin=new Thickness(22)};
        var actions=new StackPanel
        {Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,20,0,0)};
        DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        var content=new StackPanel();root.Children.Add(content);
        content.Children.Add(new TextBlock{Text=label,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
        var text=new TextBox{Text=value,Padding=new Thickness(8),MinHeight=34};
        var password=new PasswordBox{Padding=new Thickness(8),MinHeight=34};
        content.Children.Add(secret ? password : text);
        var window=Create(owner,title,root,500,230);window.ResizeMode=ResizeMode.NoResize;
        actions.Children.Add(Button("취소",()=>window.Close()));
        actions.Children.Add(Button("확인",()=>{result=secret?password.Password:text.Text;window.Close();},true));
        // Focus is set after Loaded so the field is ready for typing, and the preset text is
        // selected so typing replaces it.
        window.Loaded+=(_,_)=>{if(secret)password.Focus();else{text.Focus();text.SelectAll();}};
        window.ShowDialog();return result;
    }

    /// <summary>
    /// Cancel is the default button, so pressing Enter alone does not confirm.
    /// </summary>
    public static bool Confirm(Window owner,string title,string message)
        =>MessageBox.Show(owner,message,title,MessageBoxButton.OKCancel,
            MessageBoxImage.Question,MessageBoxResult.Cancel)==MessageBoxResult.OK;

    public static void Message(Window? owner,string message,string title="AI탐색기")
    {
        if(owner==null)MessageBox.Show(message,title,MessageBoxButton.OK,MessageBoxImage.Information);
        else MessageBox.Show(owner,message,title,MessageBoxButton.OK,MessageBoxImage.Information);
    }

    public static void Text(Window owner,string title,string text)
    {
        var root=new DockPanel{Margin=new Thickness(14)};
        // The close button finds its window through the visual tree at click time, since the
        // window is created only after this handler.
        var close=Button("닫기",()=>Window.GetWindow(root)!.Close());close.HorizontalAlignment=HorizontalAlignment.Right;
        DockPanel.SetDock(close,Dock.Bottom);root.Children.Add(close);
        root.Children.Add(new TextBox{Text=text,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto,BorderThickness=new Thickness(0),
            Margin=new Thickness(2,0,2,12)});
        Create(owner,title,root,780,600).ShowDialog();
    }

    public static string? Folder(Window? owner,string? initial=null)
    {
        var dialog=new OpenFolderDialog{Title="폴더 선택",Multiselect=false};
        // An initial folder that no longer exists is ignored, and the picker keeps its own
        // starting folder.
        if(initial!=null&&Directory.Exists(initial))dialog.InitialDirectory=initial;
        return dialog.ShowDialog(owner)==true?dialog.FolderName:null;
    }

    public static string? Executable(Window owner)
    {
        var dialog=new OpenFileDialog{Title="프로그램 선택",Filter="Windows 실행 파일 (*.exe)|*.exe",
            CheckFileExists=true};
        return dialog.ShowDialog(owner)==true?dialog.FileName:null;
    }
}
