/*
 * Shows the entry list of one archive in the preview: a bar with "상위 폴더", the folder path inside
 * the archive and "압축 풀기", a read-only virtualized grid of the current folder, and a status
 * line. LoadAsync reads the list on a worker through ArchiveListing; a generation counter shared
 * with Clear drops a list that arrives after a newer load or a clear. Nothing in the archive is
 * opened, run or extracted here: a double click only enters a folder, and extraction is asked of
 * the owner through ExtractRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace AIExplorer.Views;

public sealed class ArchiveDocumentView : UserControl, IDisposable
{
    private const int Limit=25000;
    private readonly TextBlock folderText=new(){VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(6,0,6,0),TextTrimming=TextTrimming.CharacterEllipsis};
    private readonly TextBlock status=new(){Margin=new Thickness(8,5,8,6),TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Gray,FontSize=11};
    private readonly Button up=new(){Content="↑ 상위 폴더",Padding=new Thickness(7,4,7,4),Margin=new Thickness(1),IsEnabled=false};
    private int generation;
    public DataGrid EntryGrid { get; }=new(){AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,CanUserDeleteRows=false,EnableRowVirtualization=true,EnableColumnVirtualization=true,HeadersVisibility=DataGridHeadersVisibility.Column,GridLinesVisibility=DataGridGridLinesVisibility.None,BorderThickness=new Thickness(0),Background=Brushes.Transparent};
    public Button ExtractButton { get; }=new(){Content="압축 풀기",ToolTip="이 압축 파일 풀기",Padding=new Thickness(9,4,9,4),Margin=new Thickness(1),IsEnabled=false};
    /// <summary>Raised with the archive path when the user asks to extract it.</summary>
    public event Action<string>? ExtractRequested;
    public ArchiveContents? Listing { get; private set; }
    public IReadOnlyList<ArchiveItem> Rows { get; private set; }=[];
    /// <summary>Folder shown inside the archive, "" at the top, with '/' separators.</summary>
    public string CurrentFolder { get; private set; }="";
    public string? CurrentPath { get; private set; }
    public string? ErrorMessage { get; private set; }
    public bool IsLoading { get; private set; }
    public string StatusText=>status.Text;
    public ArchiveDocumentView()
    {
        var root=new DockPanel();Content=root;
        var bar=new DockPanel{Margin=new Thickness(5,4,5,4)};DockPanel.SetDock(bar,Dock.Top);root.Children.Add(bar);
        DockPanel.SetDock(up,Dock.Left);bar.Children.Add(up);DockPanel.SetDock(ExtractButton,Dock.Right);bar.Children.Add(ExtractButton);bar.Children.Add(folderText);
        DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);
        VirtualizingPanel.SetIsVirtualizing(EntryGrid,true);VirtualizingPanel.SetVirtualizationMode(EntryGrid,VirtualizationMode.Recycling);
        EntryGrid.Columns.Add(new DataGridTextColumn{Header="이름",Binding=new Binding(nameof(ArchiveItem.Name)),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
        EntryGrid.Columns.Add(new DataGridTextColumn{Header="크기",Binding=new Binding(nameof(ArchiveItem.Size)){StringFormat="N0"}});
        EntryGrid.Columns.Add(new DataGridTextColumn{Header="수정한 날짜",Binding=new Binding(nameof(ArchiveItem.Modified)){StringFormat="yyyy-MM-dd HH:mm"}});
        EntryGrid.Columns.Add(new DataGridTextColumn{Header="비고",Binding=new Binding(nameof(ArchiveItem.Note))});
        root.Children.Add(EntryGrid);
        // Only folders react to a double click; files are listed, never opened.
        EntryGrid.MouseDoubleClick+=(_,_)=>{if(EntryGrid.SelectedItem is ArchiveItem{IsDirectory:true,UnsafePath:false} folder)NavigateFolder(folder.Key);};
        up.Click+=(_,_)=>GoUp();
        ExtractButton.Click+=(_,_)=>{if(CurrentPath!=null)ExtractRequested?.Invoke(CurrentPath);};
    }
    /// <summary>
    /// Returns false when a newer load or a clear overtook this one, or when the list could not be
    /// read; the error is then shown with a hint to use the original app. Cancellation is thrown.
    /// </summary>
    /// <summary>Replaces the listing read, for the self-tests.</summary>
    internal Func<string,CancellationToken,Task<ArchiveContents>>? ListingOverride{get;set;}
    public async Task<bool> LoadAsync(string path,CancellationToken ct)
    {
        Clear();var version=generation;CurrentPath=path;IsLoading=true;status.Text="압축 파일 목록을 읽는 중…";
        try
        {
            var listing=await (ListingOverride?.Invoke(path,ct)??ArchiveListing.ReadAsync(path,ct,Limit));
            if(version!=generation)return false;
            Listing=listing;NavigateFolder("");ExtractButton.IsEnabled=true;
            status.Text=$"{listing.Format} · 항목 {listing.EntryCount:N0}개"+(listing.Truncated?$" · 처음 {Limit:N0}개만 표시":"")+(listing.Encrypted?" · 암호화된 항목 있음":"");
            return true;
        }
        catch(Exception exception) when(exception is not OperationCanceledException)
        {
            if(version!=generation)return false;
            ErrorMessage=exception.Message;status.Text="압축 파일 목록을 읽지 못했습니다. 원본 앱으로 열어 확인할 수 있습니다.\n"+exception.Message;
            return false;
        }
        finally{if(version==generation)IsLoading=false;}
    }
    /// <summary>
    /// Shows a folder of the listing. "" is the top; a folder the archive does not hold leaves
    /// the view as it is and returns false.
    /// </summary>
    public bool NavigateFolder(string folder)
    {
        folder=folder.Trim('/');
        if(Listing==null||folder.Length>0&&!Listing.Folders.Contains(folder))return false;
        CurrentFolder=folder;Rows=Listing.Rows(folder);EntryGrid.ItemsSource=Rows;folderText.Text="/"+folder;up.IsEnabled=folder.Length>0;
        return true;
    }
    public bool GoUp()=>CurrentFolder.Length>0&&NavigateFolder(CurrentFolder.Contains('/')?CurrentFolder[..CurrentFolder.LastIndexOf('/')]:"");
    public void Clear()
    {
        generation++;Listing=null;Rows=[];EntryGrid.ItemsSource=null;CurrentPath=null;CurrentFolder="";ErrorMessage=null;IsLoading=false;
        ExtractButton.IsEnabled=up.IsEnabled=false;folderText.Text=status.Text="";
    }
    public void Dispose()=>Clear();
}
