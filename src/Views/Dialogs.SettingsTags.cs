/*
 * Builds two modal dialogs: a settings form and a tag library editor. The settings window fills
 * its controls from a copy of the current settings. Only when Save is pressed does it check the
 * note-app path, web address, browser and excluded folders, then write a fresh copy through
 * services.SaveSettings. The tag editor merges stored tag definitions with every tag found in file
 * metadata. It rewrites each file's metadata as soon as an action runs, but writes the definition
 * list back to the store only when the window closes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;

namespace AIExplorer.Views;

public sealed class SettingsWindow : Window
{
    public ScrollViewer Scroller { get; }
    public StackPanel Form { get; }
    /// <summary>
    /// True only after a save has passed every check, since Close follows it; a caller can read it
    /// after the dialog returns.
    /// </summary>
    public bool Saved { get; private set; }
    public ComboBox BrowserChoice { get; }
    public TextBlock Validation211 { get; }

    public SettingsWindow(Window owner, AppServices services)
    {
        Form = new(){Margin = new Thickness(0, 0, 24, 12)};
        // The item order here matches the index mapping to "default", "edge" and "chrome" used
        // when loading and saving, so the two must stay in step.
        BrowserChoice = new(){ItemsSource = new[]{"기본 브라우저","Microsoft Edge","Google Chrome"},MinHeight = 38};
        Validation211 = new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};
        // The height is capped to fit the screen: with a 768-pixel work area it becomes 718
        // instead of 860.
        Owner = owner; Title = "설정"; Width = 760; Height = Math.Min(860, SystemParameters.WorkArea.Height - 50);
        MinWidth = 580; MinHeight = 470; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false; FontFamily = PopupPresentation.TextFont; FontSize = 14;
        SetResourceReference(BackgroundProperty, "ExplorerSurface"); SetResourceReference(ForegroundProperty, "ExplorerText");
        var root = new DockPanel{Margin=new Thickness(22)}; Content = root;
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        bottom.Children.Add(Validation211);
        var buttons = new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,14,0,0)};
        bottom.Children.Add(buttons);
        // Horizontal scrolling is disabled so wrapped text wraps to the window width;
        // CanContentScroll false makes scrolling move by pixels rather than by whole child
        // elements.
        Scroller = new(){Content=Form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,CanContentScroll=false,Padding=new Thickness(0,0,6,0)};
        root.Children.Add(Scroller);

        // The JSON round trip yields a separate object, so filling the form never touches
        // services.Settings; this copy only seeds the controls.
        var edited = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(services.Settings,Store.Json),Store.Json)!;
        // An empty help string skips the help line, leaving just a separator and heading.
        void Section(string title, string help = "")
        {
            Form.Children.Add(new Separator{Margin=new Thickness(0,18,0,12)});
            Form.Children.Add(new TextBlock{Text=title,FontSize=18,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)});
            if(help.Length>0)Form.Children.Add(new TextBlock{Text=help,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8),FontSize=12});
        }
        void Label(string text)=>Form.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,6)});
        TextBox Field(string label,string value,bool multiline=false)
        {
            // Multiline fields accept Enter and get a fixed 84-pixel height with a vertical scroll
            // bar; single-line fields keep the 36-pixel minimum.
            Label(label); var t=new TextBox{Text=value,Padding=new Thickness(8),MinHeight=36,AcceptsReturn=multiline,TextWrapping=multiline?TextWrapping.Wrap:TextWrapping.NoWrap,VerticalScrollBarVisibility=multiline?ScrollBarVisibility.Auto:ScrollBarVisibility.Hidden};
            if(multiline)t.Height=84;
            Form.Children.Add(t); return t;
        }
        Section("탐색 화면");
        // The selection is matched by palette Id against the stored theme value.
        Label("배경색"); var theme=new ComboBox{ItemsSource=ExplorerTheme.Palettes,DisplayMemberPath="Name",SelectedValuePath="Id",SelectedValue=edited.Theme,MinHeight=36}; Form.Children.Add(theme);
        var hidden=new CheckBox{Content="숨김 파일 표시",IsChecked=edited.ShowHidden,Margin=new Thickness(0,12,0,0)}; Form.Children.Add(hidden);
        var latest=new CheckBox{Content="최신 버전을 먼저 표시",IsChecked=edited.LatestFirst,Margin=new Thickness(0,12,0,0)}; Form.Children.Add(latest);
        // "date" maps to index 1 and "mtime" to 2; any other value, including an unknown one,
        // selects 0 and is saved back as "version".
        Label("최신 버전 판정 기준"); var rule=new ComboBox{ItemsSource=new[]{"파일명 버전 우선","파일명 날짜 우선","수정일 우선"},SelectedIndex=edited.VersionRule=="date"?1:edited.VersionRule=="mtime"?2:0,MinHeight=36}; Form.Children.Add(rule);
        Section("AI 문서 전송 범위");
        // Paths are shown one per line and parsed back by ValidatePaths on save.
        var aiExcluded=Field("AI 분석 제외 폴더 · 한 줄에 한 경로", string.Join("\n", edited.AiExcludedPaths), true);
        Section("검색", "검색 데이터는 Windows 사용자별 search.db 하나로 관리합니다. 태그·메모·할 일과 분리하며, 검색 데이터는 백업에 누적하지 않습니다.");
        var excluded=Field("검색 준비 제외 폴더 · 한 줄에 한 경로",string.Join("\n",edited.ExcludedPaths),true);
        Section("연결 프로그램"); var moa=Field("모아노트 실행 파일 · 비워 두면 자동 감지",edited.MoaPath);
        // The text changes only when Executable returns a non-null path.
        var find=Dialogs.Button("모아노트 찾기…",() => {var f=Dialogs.Executable(this);if(f!=null)moa.Text=f;},false);find.HorizontalAlignment=HorizontalAlignment.Left;Form.Children.Add(find);
        var web=Field("모아노트 웹 주소",edited.MoaWeb);
        Label("rHWP 확장 기능을 사용하는 브라우저");
        // Same fallback as the version rule: any value other than "edge" or "chrome" selects the
        // first entry.
        BrowserChoice.SelectedIndex=edited.RhwpBrowser211=="edge"?1:edited.RhwpBrowser211=="chrome"?2:0;
        Form.Children.Add(BrowserChoice);
        Form.Children.Add(new TextBlock{Text="선택한 브라우저에 rHWP 확장 기능을 설치하고, 확장 기능 설정에서 파일 URL 접근을 허용하세요. HWP 파일을 브라우저에서 열 수 있습니다. 탐색기 내 HWP 미리보기는 별도로 제공됩니다.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0),FontSize=12});
        Section("캡처"); Label("저장 형식"); var format=new ComboBox{ItemsSource=new[]{"PNG","JPG"},SelectedIndex=edited.CaptureFormat=="jpg"?1:0,MinHeight=36}; Form.Children.Add(format);
        Section("사용자 정보", "태그·메모·즐겨찾기·작업환경·할 일은 사용자 정보로 보관합니다. 업데이트 전에 복구용 백업을 만들며, 검색 본문은 포함하지 않습니다.");
        var dataRoot=new TextBox{Text=services.DataRoot,IsReadOnly=true,Padding=new Thickness(8)}; Form.Children.Add(dataRoot);
        Section("Windows 폴더 연결", "아래 Windows 연결 변경은 즉시 적용됩니다. 위 설정은 저장을 눌러야 적용됩니다.");
        Form.Children.Add(new DefaultExplorerSection(this));
        buttons.Children.Add(Dialogs.Button("취소", Close, false));
        // Every check throws ArgumentException; the catch at the end shows the message in
        // Validation211 and keeps the window open, so nothing is saved unless all checks pass. An
        // empty note-app path is allowed; a non-empty one must be a fully qualified existing file
        // ending in .exe. An empty web address is allowed too; a non-empty one must be https.
        var save=Dialogs.Button("저장",() => {try{string moaPath=moa.Text.Trim();if(moaPath.Length>0&&(!Path.IsPathFullyQualified(moaPath)||!moaPath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||!File.Exists(moaPath)))throw new ArgumentException("모아노트 실행 파일을 확인하거나 비워 두세요.");
            if(web.Text.Trim().Length>0&&(!Uri.TryCreate(web.Text.Trim(),UriKind.Absolute,out var url)||url.Scheme!="https"||string.IsNullOrWhiteSpace(url.Host)||url.UserInfo.Length>0))throw new ArgumentException("모아노트 웹 주소는 https:// 주소로 입력하거나 비워 두세요.");
            // The "default" choice skips the installation check; Edge or Chrome is rejected when
            // BrowserHwp.Executable returns null.
            string browser=BrowserChoice.SelectedIndex==1?"edge":BrowserChoice.SelectedIndex==2?"chrome":"default";if(browser!="default"&&BrowserHwp.Executable(browser)==null)throw new ArgumentException("선택한 브라우저가 설치되어 있지 않습니다.");
            // Both path lists are validated before any field is assigned, so one bad line aborts
            // the save. The settings are copied again from services.Settings, so values not on
            // this form keep their current state. RhwpPath is always cleared, and the theme falls
            // back to "mint" when nothing is selected.
            var paths=ValidatePaths(excluded.Text);var ai=ValidatePaths(aiExcluded.Text);var next=JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(services.Settings,Store.Json),Store.Json)!;next.Theme=theme.SelectedValue?.ToString()??"mint";next.MoaPath=moaPath;next.MoaWeb=web.Text.Trim();next.RhwpBrowser211=browser;next.RhwpPath="";next.VersionRule=rule.SelectedIndex==1?"date":rule.SelectedIndex==2?"mtime":"version";next.ExcludedPaths=paths;next.AiExcludedPaths=ai;next.ShowHidden=hidden.IsChecked==true;next.LatestFirst=latest.IsChecked==true;next.CaptureFormat=format.SelectedIndex==1?"jpg":"png";services.SaveSettings(next);Saved=true;Close();}catch(Exception e){Validation211.Text=e.Message;}},true);
        buttons.Children.Add(save);

        // The theme is applied once the native window handle exists.
        SourceInitialized += (_,_) => ShellInterop.ApplyWindowTheme(this);
    }

    /// <summary>
    /// Splits on newlines with trimming, which also drops a trailing carriage return from CRLF
    /// input. Any entry that is not fully qualified or has invalid characters throws for the whole
    /// list. Entries are normalised and deduplicated ignoring case, keeping the first. For example,
    /// "C:\Temp\" and " c:\temp " become "C:\Temp"; empty input returns an empty list.
    /// </summary>
    public static List<string> ValidatePaths(string input)
    {
        var result=input.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Where(x=>x.Length>0).Select(x=>{
            if(!Path.IsPathFullyQualified(x)||x.IndexOfAny(Path.GetInvalidPathChars())>=0)throw new ArgumentException("제외 폴더는 드라이브 또는 네트워크로 시작하는 전체 경로를 입력해 주세요.");
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(x));}).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return result;
    }
}

public static class TagLibraryEditor
{
    public static void Show(Window owner, AppServices services)
    {
        // Stored definitions are loaded, or an empty list if none exist.
        var tags=services.Store.Get<List<TagDefinition>>("tags",[]);
        // Any tag used on a file but missing from the definitions (compared ignoring case) is
        // added with defaults, so every tag in use appears in the list.
        foreach(var tag in services.Store.AllMeta().SelectMany(m=>m.Tags).Distinct(StringComparer.OrdinalIgnoreCase))
            if(!tags.Any(t=>t.Name.Equals(tag,StringComparison.OrdinalIgnoreCase)))tags.Add(new(){Name=tag});
        var root=new DockPanel{Margin=new Thickness(18)};
        var buttons=new WrapPanel{Margin=new Thickness(0,12,0,0),HorizontalAlignment=HorizontalAlignment.Right}; DockPanel.SetDock(buttons,Dock.Bottom); root.Children.Add(buttons);
        var list=new ListBox(); root.Children.Add(list);
        var w=Dialogs.Create(owner,"태그 관리",root,600,520);
        buttons.Children.Add(Dialogs.Button("추가",Add,false));
        buttons.Children.Add(Dialogs.Button("이름 변경",Rename,false));
        buttons.Children.Add(Dialogs.Button("속성",Properties,false));
        buttons.Children.Add(Dialogs.Button("병합",Merge,false));
        buttons.Children.Add(Dialogs.Button("삭제",Delete,false));
        buttons.Children.Add(Dialogs.Button("닫기",w.Close,false));
        // Definitions are persisted only here, when the window closes, while metadata changes are
        // saved per file as each action runs.
        w.Closed+=(_,_)=>services.Store.Set("tags",tags);

        void Refresh()
        {
            list.Items.Clear();
            foreach(var t in tags.OrderBy(t=>t.Name))
            {
                var row=new StackPanel{Orientation=Orientation.Horizontal};
                Brush color;
                // A missing or unparsable colour falls back to SteelBlue instead of breaking the
                // row.
                try{color=new SolidColorBrush((Color)ColorConverter.ConvertFromString(t.Color));}
                catch{color=Brushes.SteelBlue;}
                row.Children.Add(new Border{Background=color,Width=9,Height=9,CornerRadius=new CornerRadius(5),Margin=new Thickness(3,0,10,0)});
                row.Children.Add(new TextBlock{Text=t.Name,VerticalAlignment=VerticalAlignment.Center});
                list.Items.Add(new ListBoxItem{Tag=t,Content=row,Padding=new Thickness(7),ToolTip=t.Description});
            }
        }
        // Returns the definition stored in the selected item's Tag, or null when nothing is
        // selected.
        TagDefinition? Selected()=>(list.SelectedItem as ListBoxItem)?.Tag as TagDefinition;
        // Rewrites and saves every file's metadata. An exact match, ignoring case, becomes the new
        // name. With children set, tags under old+"/" keep their suffix: renaming "프로젝트" to "work"
        // turns "프로젝트/알파" into "work/알파". Distinct then drops any duplicates the rewrite creates.
        void Replace(string old,string name,bool children)
        {
            foreach(var m in services.Store.AllMeta())
            {
                m.Tags=m.Tags.Select(t=>t.Equals(old,StringComparison.OrdinalIgnoreCase)?name:children&&t.StartsWith(old+"/",StringComparison.OrdinalIgnoreCase)?name+t[old.Length..]:t).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                services.Store.SaveMeta(m);
            }
        }
        void Add()
        {
            var name=Dialogs.Prompt(w,"태그 추가","이름 · 예: 프로젝트/알파","")?.Trim();
            // A blank reply or an existing name is ignored without a message.
            if(string.IsNullOrEmpty(name)||tags.Any(t=>t.Name.Equals(name,StringComparison.OrdinalIgnoreCase)))return;
            tags.Add(new TagDefinition{Name=name});Refresh();
        }
        void Rename()
        {
            var selected=Selected();if(selected==null)return;
            var name=Dialogs.Prompt(w,"태그 이름 변경","하위 태그도 함께 변경합니다.",selected.Name)?.Trim();
            if(string.IsNullOrEmpty(name)||name==selected.Name)return;
            if(tags.Any(t=>t.Name.Equals(name,StringComparison.OrdinalIgnoreCase))){Dialogs.Message(w,"이미 있는 이름입니다. 병합을 이용해 주세요.");return;}
            string old=selected.Name;Replace(old,name,true);
            // Definitions are renamed with the same prefix rule, slicing off old.Length characters
            // and prepending the new name.
            foreach(var t in tags)if(t.Name.Equals(old,StringComparison.OrdinalIgnoreCase)||t.Name.StartsWith(old+"/",StringComparison.OrdinalIgnoreCase))t.Name=name+t.Name[old.Length..];
            Refresh();
        }
        void Properties()
        {
            var selected=Selected();if(selected==null)return;
            var description=Dialogs.Prompt(w,"태그 설명","분류 기준",selected.Description);if(description==null)return;
            var color=Dialogs.Prompt(w,"태그 색상","#RRGGBB 형식",selected.Color);if(color==null)return;
            // The colour is parsed before either field is assigned, so an invalid colour leaves
            // the description unchanged too.
            try{ColorConverter.ConvertFromString(color);selected.Description=description;selected.Color=color;Refresh();}
            catch{Dialogs.Message(w,"색상 형식을 확인해 주세요.");}
        }
        void Merge()
        {
            var selected=Selected();if(selected==null)return;
            var name=Dialogs.Prompt(w,"태그 병합","선택 태그를 합칠 대상 이름","")?.Trim();
            if(string.IsNullOrEmpty(name)||name.Equals(selected.Name,StringComparison.OrdinalIgnoreCase))return;
            // Only the exact tag is moved, not its subtags. The target gets a definition if it has
            // none, and the selected definition, with its description and colour, is dropped.
            Replace(selected.Name,name,false);
            if(!tags.Any(t=>t.Name.Equals(name,StringComparison.OrdinalIgnoreCase)))tags.Add(new TagDefinition{Name=name});
            tags.Remove(selected);Refresh();
        }
        void Delete()
        {
            var selected=Selected();if(selected==null||!Dialogs.Confirm(w,"태그 삭제","파일은 유지하고 '"+selected.Name+"' 태그만 제거할까요?"))return;
            // Only exact matches are removed; subtags under the name stay on files and in the
            // list.
            foreach(var m in services.Store.AllMeta()){m.Tags.RemoveAll(t=>t.Equals(selected.Name,StringComparison.OrdinalIgnoreCase));services.Store.SaveMeta(m);}
            tags.Remove(selected);Refresh();
        }
        // The list is filled before the dialog blocks; the Closed handler then saves the
        // definitions once it returns.
        Refresh();w.ShowDialog();
    }
}
