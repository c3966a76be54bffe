/*
 * A settings panel that shows whether the app currently opens folders and drives, and offers
 * buttons to take over or give back that role. It reads state from DefaultExplorerService
 * through Refresh. Change runs the service call on a worker thread inside
 * DefaultExplorerRuntime.WithLock, then refreshes again.
 */
namespace AIExplorer.Views;

using System;
using System.Threading.Tasks;
using AIExplorer.Services;
using System.Windows;
using System.Windows.Controls;

public sealed class DefaultExplorerSection:Border
{
    /// <summary>
    /// busy is set while a change runs, so Refresh disables both buttons and a second click returns
    /// at once.
    /// </summary>
    private readonly DefaultExplorerService service;private readonly Window owner;private bool busy;
    private readonly TextBlock status=new()
    {FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};
    public Button EnableButton{get;}
    public Button DisableButton{get;}

    public DefaultExplorerSection(Window owner,DefaultExplorerService? service=null)
    {
        this.owner=owner;this.service=service??DefaultExplorerRuntime.Create();
        CornerRadius=new CornerRadius(8);Padding=new Thickness(12);Margin=new Thickness(0,0,0,10);
        SetResourceReference(BackgroundProperty,"ExplorerHover");
        var stack=new StackPanel();Child=stack;
        stack.Children.Add(new TextBlock
        {Text="기본 폴더 탐색기",FontSize=14,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)});
        stack.Children.Add(status);
        stack.Children.Add(new TextBlock
        {
            Text="일반 폴더·드라이브를 열 때 적용됩니다. Win+E·내 PC·파일 선택 창은 Windows 동작을 유지합니다.",
            TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,7,0,9)
        });
        var actions=new WrapPanel();stack.Children.Add(actions);
        EnableButton=Dialogs.Button("AI탐색기로 설정",()=>_=Change(true));
        DisableButton=Dialogs.Button("설정 해제",()=>_=Change(false));
        actions.Children.Add(EnableButton);actions.Children.Add(DisableButton);
        stack.Children.Add(new TextBlock
        {
            Text="이 항목은 버튼을 누르면 바로 적용됩니다.",FontSize=10.5,Margin=new Thickness(0,7,0,0)
        });
        Refresh();
    }

    /// <summary>
    /// Status text is picked from most to least owned: both directory and drive ownership, then
    /// either one, then a pending restore, else the shell default. Any exception from GetStatus is
    /// shown as the status and disables both buttons.
    /// </summary>
    public void Refresh()
    {
        try
        {
            var s=service.GetStatus();
            status.Text=s.DirectoryOwned&&s.DriveOwned?"AI탐색기로 폴더 열기 사용 중":
                s.DirectoryOwned||s.DriveOwned?"일부 폴더 열기에 AI탐색기 사용 중":
                s.NeedsRestore?"연결 정보 확인이 필요합니다.":"Windows 또는 기존 탐색기로 폴더 열기";
            // Enable stays available until both kinds are owned, and Disable only when there is a
            // backup or something needs restoring.
            EnableButton.IsEnabled=!busy&&(!s.DirectoryOwned||!s.DriveOwned);
            DisableButton.IsEnabled=!busy&&(s.HasBackup||s.NeedsRestore);
        }
        catch(Exception ex){status.Text=ex.Message;EnableButton.IsEnabled=DisableButton.IsEnabled=false;}
    }

    private async Task Change(bool enable)
    {
        if(busy)return;busy=true;Refresh();
        try
        {
            // The service call runs off the UI thread so the window stays responsive. A failed
            // Disable is turned into an exception so the catch below shows it in a message box.
            await Task.Run(()=>DefaultExplorerRuntime.WithLock(()=>
            {
                if(enable)service.Enable(Environment.ProcessPath??throw new InvalidOperationException(
                    "실행 경로를 찾지 못했습니다."));
                else if(!service.Disable())throw new InvalidOperationException(
                    "다른 곳에서 변경한 연결은 유지했습니다. 연결 정보를 확인해 주세요.");
                return true;
            }));
        }
        catch(Exception ex){Dialogs.Message(owner,ex.Message);}
        finally{busy=false;Refresh();}
    }
}
