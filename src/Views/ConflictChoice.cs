/*
 * Builds and shows a modal dialog asking how a paste should treat name clashes, with a file choice
 * and, when folders are involved, a folder choice. Create213 assembles the window and its controls
 * into a ConflictView, and the apply button writes the encoded answer into that view before
 * closing. Show runs the window modally and returns that answer.
 */
namespace AIExplorer.Views;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Gives a caller of Create213 the built window, its combo boxes and the answer.
/// </summary>
internal sealed class ConflictView
{
    public Window? Window;
    public ComboBox? Files;
    public ComboBox? Folders;
    public Button? Apply;
    /// <summary>
    /// Stays "cancel" unless the apply button runs, so the cancel button, Escape and the title-bar
    /// close all report "cancel".
    /// </summary>
    public string Choice="cancel";
}

internal static class ConflictChoice
{
    internal static ConflictView Create213(Window owner, bool folders)
    {
        var view=new ConflictView();
        var body=new StackPanel();
        void Label(string text)=>body.Children.Add(new TextBlock{Text=text,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,7)});
        var root=new DockPanel{Margin=new Thickness(22)};
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,
            Margin=new Thickness(0,18,0,0)};
        // The button row is docked to the bottom and added before the scroll viewer, because the
        // last child of a DockPanel fills the remaining space.
        DockPanel.SetDock(actions,Dock.Bottom);
        root.Children.Add(actions);
        root.Children.Add(new ScrollViewer
        {
            Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled
        });
        body.Children.Add(new TextBlock
        {
            Text="같은 이름의 항목이 있습니다",FontSize=18,FontWeight=FontWeights.SemiBold,
            Margin=new Thickness(0,0,0,16)
        });
        Label("파일");
        view.Files=new ComboBox{ItemsSource=new[]{"새 이름으로 모두 보관","덮어쓰기","건너뛰기"},SelectedIndex=0,
            MinHeight=34,Margin=new Thickness(0,0,0,14)};
        body.Children.Add(view.Files);
        if(folders)
        {
            Label("폴더");
            view.Folders=new ComboBox{ItemsSource=new[]
            {
                "새 이름으로 모두 보관","같은 폴더에 내용 합치기","건너뛰기"
            },SelectedIndex=0,MinHeight=34,Margin=new Thickness(0,0,0,14)};
            body.Children.Add(view.Folders);
            body.Children.Add(new TextBlock
            {
                Text="내용을 합치면 대상 폴더에만 있는 항목은 유지합니다. 폴더 안에서 이름이 같은 파일에도 위에서 선택한 파일 처리 방식을 적용합니다.",
                TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)
            });
            body.Children.Add(new TextBlock
            {
                Text="파일과 폴더의 종류가 다르면 새 이름으로 보관합니다.",TextWrapping=TextWrapping.Wrap,Opacity=.75
            });
        }
        body.Children.Add(new TextBlock
        {
            Text="선택한 방식은 이번 붙여넣기 작업에 적용합니다.",TextWrapping=TextWrapping.Wrap,
            Margin=new Thickness(0,10,0,0),Opacity=.75
        });
        // The taller height leaves room for the folder choice and its two notes.
        view.Window=Dialogs.Create(owner,"붙여넣기 항목 처리",root,560,folders?490:330);
        var cancel=Dialogs.Button("취소",()=>view.Window.Close(),false);cancel.IsCancel=true;actions.Children.Add(cancel);
        view.Apply=Dialogs.Button("붙여넣기",()=>
        {
            // Encodes both choices as "files|folders": index 1 and 2 mean replace (or merge) and
            // skip, and anything else means keep. When there is no folder box, the null index
            // matches neither, so choosing overwrite with files only gives "replace|keep".
            view.Choice=(view.Files.SelectedIndex==1?"replace":view.Files.SelectedIndex==2?"skip":"keep")+"|"+
                (view.Folders?.SelectedIndex==1?"merge":view.Folders?.SelectedIndex==2?"skip":"keep");
            view.Window.Close();
        },true);view.Apply.IsDefault=true;actions.Children.Add(view.Apply);
        return view;
    }

    public static string Show(Window owner,bool folders)
    {
        var view=Create213(owner,folders);
        view.Window!.ShowDialog();
        return view.Choice;
    }
}
