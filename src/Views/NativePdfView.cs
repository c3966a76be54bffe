/*
 * Displays a PDF opened through PdfiumDocument as one page or a two-page spread inside a scroll
 * viewer, with a toolbar built in the constructor for paging, zoom, rotation, spread toggle,
 * search and full screen. Every view change goes through RenderAsync, which measures and renders
 * pages on worker threads and then discards its result if a newer load or render started in the
 * meantime, tracked by the generation and renderVersion counters. Each PageSurface layers its
 * bitmap under a transparent canvas that takes mouse input for text selection and link clicks, and
 * that holds the highlight rectangles DrawHighlights redraws. Wheel and arrow-key paging at the
 * scroll edges is coordinated through a pending flag that RenderAsync clears once the new page
 * lands.
 */
using AIExplorer.Interop;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace AIExplorer.Views; public sealed class NativePdfView:UserControl,IDisposable{
    /// <summary>
    /// The spread stacks the two page frames side by side, and pageCanvas wraps it so the grey
    /// background can be stretched to at least the viewport size.
    /// </summary>
    readonly DockPanel root=new();readonly ScrollViewer scroll;readonly Grid pageCanvas=new();readonly StackPanel spread=new() {Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Top };
    readonly PageSurface first=new(),second=new();readonly TextBox pageBox=new() { Text="1",Width=37,Padding=new Thickness(4,2,4,2),Margin=new(2),VerticalContentAlignment=VerticalAlignment.Center };
    readonly TextBlock pageCount=new() {Text="/ 0",VerticalAlignment=VerticalAlignment.Center,Margin=new(2,0,5,0) };
    readonly TextBox findBox=new() {Width=155,Padding=new Thickness(5,3,5,3),ToolTip="문서 내 찾기" };readonly WrapPanel findRow=new() {Visibility=Visibility.Collapsed,Margin=new(1,4,0,2) };
    readonly ComboBox zoomChoice=new() { Width=76,IsEditable=true,IsTextSearchEnabled=false,MinHeight=27,Padding=new Thickness(3,1,3,1),Margin=new(2,0,2,0),FontSize=11,VerticalContentAlignment=VerticalAlignment.Center };
    /// <summary>
    /// Search hits as page index and character offset into that page's text, filled by FindAsync
    /// and walked by hitIndex.
    /// </summary>
    readonly ToggleButton spreadChoice;readonly List<(int Page,int Character)> hits=[];
    public string FilePath{get;private set;}
    public bool IsRendered=>first.Data!=null;
    public string RenderedText=>first.Data?.Text??"";
    public int PageNumber=>currentPage+1;
    /// <summary>
    /// Ranges from 0 to 2, counting only surfaces that currently hold a rendered page.
    /// </summary>
    public int VisiblePageCount=>(first.Data==null?0:1)+(second.Data==null?0:1);
    public bool IsTwoPageMode=>twoPages;
    public ComboBox ZoomChoices=>zoomChoice;
    /// <summary>
    /// Effective scale of the last render as a percentage; the zoom buttons step from it whenever
    /// zoom is a fit mode rather than a fixed factor.
    /// </summary>
    public double ZoomPercent{get;private set;}
    public event Action? FullscreenRequested;public event Action<string>? Error;
    /// <summary>
    /// The zoom field holds a scale factor when positive, -1 to fit the available width and -2 to
    /// also fit the viewport height; rotation counts quarter turns from 0 to 3, and
    /// updatingControls suppresses handlers while code sets the toggle or zoom box.
    /// </summary>
    PdfiumDocument? pdf;PageSurface? activeSurface;int generation,renderVersion,currentPage,rotation,hitIndex=-1;int? selectionStart,selectionEnd;bool selecting,twoPages,updatingControls;double zoom=-1;string query="";

    public NativePdfView(){ClipToBounds=true;HorizontalContentAlignment=HorizontalAlignment.Stretch;VerticalContentAlignment=VerticalAlignment.Stretch;Content=root;
        WrapPanel bar=new() {Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};var toolbar=new StackPanel {Margin=new Thickness(5,3,5,3)};
        DockPanel.SetDock(toolbar,Dock.Bottom);root.Children.Add(toolbar);toolbar.Children.Add(bar);
        B("‹","이전 페이지",()=>Go(currentPage-(twoPages?2:1)));pageBox.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){SetPage();e.Handled=true;}};pageBox.LostKeyboardFocus+=(_,__)=>SetPage();bar.Children.Add(pageBox);bar.Children.Add(pageCount);B("›","다음 페이지",()=>Go(currentPage+(twoPages?2:1)));
        // Each step multiplies or divides by 1.2, so from 100% one zoom-in gives 1.2 and one
        // zoom-out about 0.833, before SetZoom clamps the value.
        B("−","축소",()=>SetZoom((zoom>0?zoom:ZoomPercent/100)/1.2));zoomChoice.ItemsSource=new[] {"25%","33%","50%","67%","75%","100%","125%","150%","175%","200%","250%","300%","400%","500%"};zoomChoice.ToolTip="배율 선택 · 직접 입력 후 Enter (20~500%)";
        // The spread toggle is set in code by LoadAsync, Apply and SetTwoPageMode, so its handlers
        // check updatingControls to avoid re-entering SetTwoPageMode.
        zoomChoice.SelectionChanged+=(_,__)=>{if(updatingControls)return;if(zoomChoice.SelectedItem is string s)ParseZoom(s);};zoomChoice.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Enter){ParseZoom(zoomChoice.Text);e.Handled=true;}};bar.Children.Add(zoomChoice);B("＋","확대",()=>SetZoom((zoom>0?zoom:ZoomPercent/100)*1.2));B("↔","너비 맞춤",()=>SetZoom(-1));B("▯","페이지 맞춤",()=>SetZoom(-2));B("⟳","90도 회전",()=>{rotation=(rotation+1)%4;Render();});spreadChoice=new ToggleButton {Width=30,Height=27,Padding=new Thickness(5),Margin=new Thickness(1),BorderThickness=new Thickness(0),Background=Brushes.Transparent,ToolTip="두 페이지 같이 보기 · 다시 누르면 한 페이지 보기",Content=new Path { Data=Geometry.Parse("M1,1 L8,1 L8,14 L1,14 Z M12,1 L19,1 L19,14 L12,14 Z"),Stroke=(Brush)Application.Current.Resources["ExplorerText"],StrokeThickness=1,Width=19,Height=14,Stretch=Stretch.Uniform }};
        spreadChoice.Checked+=(_,__)=>{if(!updatingControls)SetTwoPageMode(true);};spreadChoice.Unchecked+=(_,__)=>{if(!updatingControls)SetTwoPageMode(false);};bar.Children.Add(spreadChoice);B("⌕","문서 내 찾기 (Ctrl+F)",ShowFind);B("⛶","전체 화면 전환/해제 (F11 · Esc)",()=>FullscreenRequested?.Invoke());findBox.KeyDown+=async(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;await FindSafely(false);}};var prev=new Button {Content="이전",Padding=new Thickness(5,2,5,2),Margin=new(3,0,0,0)};prev.Click+=async(_,__)=>await FindSafely(true);var next=new Button {Content="다음",Padding=new Thickness(5,2,5,2),Margin=new(3,0,0,0)};next.Click+=async(_,__)=>await FindSafely(false);findRow.Children.Add(findBox);findRow.Children.Add(prev);findRow.Children.Add(next);toolbar.Children.Add(findRow);
        scroll=new() {Background=new SolidColorBrush(ExplorerTheme.Dark?Color.FromRgb(45,45,45):Color.FromRgb(230,230,230)),Padding=new Thickness(8),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto};root.Children.Add(scroll);spread.Children.Add(first.Frame);spread.Children.Add(second.Frame);pageCanvas.Background=scroll.Background;pageCanvas.Children.Add(spread);scroll.Content=pageCanvas;
        scroll.PreviewMouseWheel+=(_,e)=>{if(TryWheelPage(e.Delta,Keyboard.Modifiers))e.Handled=true;};
        // The focused check keeps Ctrl+C and the arrow keys working as usual in the page, find and
        // zoom boxes instead of being taken over for selection copy and navigation.
        WireSurface(first);WireSurface(second);Focusable=true;scroll.Focusable=true;PreviewKeyDown+=(_,e)=>{var modifiers=Keyboard.Modifiers;bool focused=pageBox.IsKeyboardFocusWithin||findBox.IsKeyboardFocusWithin||zoomChoice.IsKeyboardFocusWithin;
            if(e.Key==Key.F&&modifiers==ModifierKeys.Control){ShowFind();e.Handled=true;}else if(e.Key==Key.F11){FullscreenRequested?.Invoke();e.Handled=true;}else if(!focused&&e.Key==Key.C&&modifiers==ModifierKeys.Control){CopySelection();e.Handled=true;}
            else if(!focused&&modifiers==ModifierKeys.None)e.Handled=NavigateKey(e.Key);};scroll.SizeChanged+=(_,__)=>{if(pdf!=null&&zoom<0)Render();};scroll.ScrollChanged+=(_,e)=>{if(pdf!=null&&zoom<0&&Math.Abs(e.ViewportWidthChange)>1)Render();};
        // Local helper that adds a flat toolbar button to the bar in creation order, so the call
        // sequence above fixes the toolbar layout.
        Button B(string text,string tip,Action action)
        {
            var button=new Button {Content=text,ToolTip=tip,Padding=new Thickness(5,3,5,3),Margin=new Thickness(1),Background=Brushes.Transparent,BorderThickness=new Thickness(0),MinHeight=27};
            button.Click+=(_,__)=>action();bar.Children.Add(button);return button;
        }
    }

    /// <summary>
    /// Returns whether the key was handled. Up and Down scroll by a line and only turn the page
    /// through the wheel logic once the view is already at the top or bottom edge, using one full
    /// notch of 120 so a single press is enough.
    /// </summary>
    internal bool NavigateKey(Key key){if(pdf==null)return false;int step=twoPages?2:1;
        switch(key){case Key.PageUp:case Key.Left:Go(currentPage-step);break;case Key.PageDown:case Key.Right:Go(currentPage+step);break;case Key.Up:if(scroll.VerticalOffset<=.5)TryWheelPage(120,ModifierKeys.None);else scroll.LineUp();break;case Key.Down:if(scroll.VerticalOffset>=scroll.ScrollableHeight-.5)TryWheelPage(-120,ModifierKeys.None);else scroll.LineDown();break;case Key.Home:Go(0);break;case Key.End:Go(pdf.PageCount-1);break;default:return false;}
        return true;}
    void WireSurface(PageSurface surface)
    {
        // Press position, pressed link and drag flag live in this closure, so each surface tracks
        // its own click state.
        Point pressedAt=default;PdfLink? pressedLink=null;bool dragged=false;PdfPageImage? Page()=>surface.Data;
        // When link rectangles overlap, the last one in the list wins.
        PdfLink? Link(Point point)=>Page()?.Links.LastOrDefault(link=>link.Bounds.Contains(point));
        // The mouse is captured only when the press lands near text or on a link; otherwise the
        // event is left unhandled and passes on to the scroll viewer. Starting a press makes this
        // surface the active one, which replaces any selection on the other page.
        surface.Overlay.MouseLeftButtonDown+=(_,e)=>{if(surface.Data==null)return;activeSurface=surface;surface.Overlay.Focus();pressedAt=e.GetPosition(surface.Overlay);pressedLink=Link(pressedAt);dragged=false;var nearest=Nearest(surface,pressedAt);if(nearest!=null){selectionStart=selectionEnd=nearest;selecting=true;DrawHighlights();}if(nearest==null&&pressedLink==null)return;surface.Overlay.CaptureMouse();e.Handled=true;};
        surface.Overlay.MouseMove+=(_,e)=>{var point=e.GetPosition(surface.Overlay);var link=Link(point);surface.Overlay.Cursor=link==null?Cursors.IBeam:Cursors.Hand;surface.Overlay.ToolTip=link?.Address?.AbsoluteUri??(link?.Page is int page?$"{page+1}페이지로 이동":null);if(pressedLink!=null&&(Math.Abs(point.X-pressedAt.X)>=SystemParameters.MinimumHorizontalDragDistance||Math.Abs(point.Y-pressedAt.Y)>=SystemParameters.MinimumVerticalDragDistance))dragged=true;if(selecting&&activeSurface==surface){selectionEnd=Nearest(surface,point);DrawHighlights();}};
        // A link opens only when the press and release are within the system drag distance, no
        // drag was recorded and both hit the same link; page links navigate in place, and web or
        // mail addresses go to the shell, with failures reported through Error.
        surface.Overlay.MouseLeftButtonUp+=(_,e)=>{var point=e.GetPosition(surface.Overlay);var link=pressedLink;pressedLink=null;selecting=false;surface.Overlay.ReleaseMouseCapture();if(link!=null&&!dragged&&Math.Abs(point.X-pressedAt.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(point.Y-pressedAt.Y)<SystemParameters.MinimumVerticalDragDistance&&link==Link(point)){if(link.Page is int target)Go(target);else if(link.Address is Uri uri&&IsOpenableLink(uri))try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});}catch(Exception ex){Error?.Invoke(ex.Message);}}e.Handled=true;};
        surface.Overlay.LostMouseCapture+=(_,__)=>{pressedLink=null;selecting=false;};
        // A new menu is built on every opening so the copy item's enabled state matches the
        // current selection.
        surface.Overlay.ContextMenu=PopupPresentation.CreateMenu();surface.Overlay.ContextMenuOpening+=(_,e)=>{var menu=PopupPresentation.CreateMenu();var copy=new MenuItem {Header="복사",IsEnabled=SelectedText.Length>0};copy.Click+=(_x,_y)=>CopySelection();menu.Items.Add(copy);var pageCopy=new MenuItem {Header="이 페이지 텍스트 복사"};pageCopy.Click+=(_x,_y)=>{if(surface.Data?.Text.Length>0)Clipboard.SetText(surface.Data.Text);};menu.Items.Add(pageCopy);menu.PlacementTarget=surface.Overlay;menu.IsOpen=true;e.Handled=true;};
    }
    /// <summary>
    /// Returns the index of the character whose box contains the point, or else the one with the
    /// smallest squared distance to its box, which is zero on any axis where the point is inside. A
    /// point 5 px left of a box and 3 px above it scores 25 + 9 = 34. Characters with empty or
    /// zero-size boxes are ignored, and null means the page has none.
    /// </summary>
    int? Nearest(PageSurface surface,Point p){if(surface.Data==null)return null;var characters=surface.Data.Characters.Where(c=>!c.Bounds.IsEmpty&&c.Bounds.Width>0&&c.Bounds.Height>0);return characters.FirstOrDefault(c=>c.Bounds.Contains(p))?.Index??characters.OrderBy(c=>Math.Pow(Math.Max(0,Math.Max(c.Bounds.Left-p.X,p.X-c.Bounds.Right)),2)+Math.Pow(Math.Max(0,Math.Max(c.Bounds.Top-p.Y,p.Y-c.Bounds.Bottom)),2)).FirstOrDefault()?.Index;}
    /// <summary>
    /// The selection is inclusive and works in either drag direction, since both ends are ordered
    /// with Min and Max, and it only reads characters from the active surface's page.
    /// </summary>
    public string SelectedText{get{if(activeSurface?.Data is PdfPageImage page&&selectionStart is int first&&selectionEnd is int last)return string.Concat(page.Characters.Where(c=>c.Index>=Math.Min(first,last)&&c.Index<=Math.Max(first,last)).OrderBy(c=>c.Index).Select(c=>c.Text));return"";}}
    static bool IsOpenableLink(Uri uri)=>uri.IsAbsoluteUri&&(uri.Scheme==Uri.UriSchemeHttp||uri.Scheme==Uri.UriSchemeHttps||uri.Scheme==Uri.UriSchemeMailto);
    public void CopySelection(){if(SelectedText.Length>0)Clipboard.SetText(SelectedText);}
    /// <summary>
    /// Holds the same fields that LoadAsync and Apply restore, with the page number 1-based.
    /// </summary>
    public PdfViewState State=>new(currentPage+1,zoom,rotation,query,twoPages);
    public async Task LoadAsync(string path,PdfViewState? state=null)
    {
        // The loop retries the open until it succeeds or the prompt is cancelled. Each failure
        // with code 4 shows the exception message and retries with the text the user entered as
        // the password.
        Clear();FilePath=path;int token=++generation;string? password=null;while(true)
        {
            // If another load or Clear happened while the file was opening, the new document is
            // disposed on a worker thread and never assigned.
            try{var opened=await Task.Run(()=>new PdfiumDocument(path,password));if(token!=generation){await Task.Run(opened.Dispose);return;}pdf=opened;break;}
            catch(PdfOpenException ex) when(ex.Code==4u)
            {
                if(token!=generation)return;password=Dialogs.Prompt(Window.GetWindow(this),"PDF 암호",ex.Message,"",true);if(password==null)return;
            }
        }
        if(token!=generation)return;
        // The restored page is clamped to the document's range, so an out-of-range saved page
        // opens the first or last page.
        currentPage=Math.Clamp((state?.Page??1)-1,0,Math.Max(0,pdf.PageCount-1));zoom=state?.Zoom??-1;rotation=state?.Rotation??0;query=state?.Query??"";twoPages=state?.TwoPages??false;findBox.Text=query;pageCount.Text="/ "+pdf.PageCount;updatingControls=true;spreadChoice.IsChecked=twoPages;updatingControls=false;
        // Yielding at Loaded priority lets pending layout run first, so the first render can
        // measure a real viewport instead of falling back to ActualWidth.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Loaded);await RenderAsync();
    }
    /// <summary>
    /// Bumping both counters makes any render or search still running drop its result. The old
    /// document is disposed on a worker thread after pdf is set to null, and work that hits it
    /// while disposed catches ObjectDisposedException.
    /// </summary>
    public void Clear(){ResetWheelPage();scroll.ScrollToTop();generation++;renderVersion++;var old=pdf;pdf=null;if(old!=null)_=Task.Run(old.Dispose);foreach(var surface in new[] {first,second}){surface.Data=null;surface.Image.Source=null;surface.Overlay.Children.Clear();surface.Frame.Visibility=Visibility.Collapsed;}hits.Clear();hitIndex=-1;selectionStart=selectionEnd=null;activeSurface=null;}
    /// <summary>
    /// The page is not clamped here; RenderAsync clamps it and writes the clamped value back to
    /// currentPage.
    /// </summary>
    public void Apply(PdfViewState state){ResetWheelPage();currentPage=state.Page-1;zoom=state.Zoom;rotation=state.Rotation;query=state.Query;twoPages=state.TwoPages;findBox.Text=query;updatingControls=true;spreadChoice.IsChecked=twoPages;updatingControls=false;Render();}
    public void Go(int page){if(pdf==null)return;currentPage=Math.Clamp(page,0,Math.Max(0,pdf.PageCount-1));selectionStart=selectionEnd=null;Render();}
    void SetPage(){if(int.TryParse(pageBox.Text,out int value)&&value!=currentPage+1)Go(value-1);}
    /// <summary>
    /// Two-page mode always starts on an even 0-based index, so from page index 5 the spread shows
    /// indexes 4 and 5, shown to the user as pages 5 and 6.
    /// </summary>
    public void SetTwoPageMode(bool enabled){ResetWheelPage();twoPages=enabled;if(twoPages)currentPage-=currentPage%2;updatingControls=true;spreadChoice.IsChecked=enabled;updatingControls=false;selectionStart=selectionEnd=null;Render();}
    /// <summary>
    /// Accepts an optional trailing percent sign and tries the current culture first, then the
    /// invariant one. For example, "150%" gives 1.5, and "1000" gives 10, which SetZoom clamps to
    /// 5.
    /// </summary>
    void ParseZoom(string text){if(double.TryParse(text.Trim().TrimEnd('%'),NumberStyles.Float,CultureInfo.CurrentCulture,out double value)||double.TryParse(text.Trim().TrimEnd('%'),NumberStyles.Float,CultureInfo.InvariantCulture,out value))SetZoom(value/100);else Error?.Invoke("배율을 20~500% 범위의 숫자로 입력해 주세요.");}
    /// <summary>
    /// Negative values are kept as fit modes, and positive factors are limited to 0.2 through 5.
    /// </summary>
    public void SetZoom(double value){zoom=value<0?value:Math.Clamp(value,.2,5);Render();}
    /// <summary>
    /// Fire-and-forget wrapper for UI handlers: errors go to Error, a disposed document is ignored
    /// silently, and the wheel state is reset only if no newer load has happened.
    /// </summary>
    async void Render(){int requestGeneration=generation;try{await RenderAsync();}catch(ObjectDisposedException){if(requestGeneration==generation)ResetWheelPage();}catch(Exception ex){if(requestGeneration==generation)ResetWheelPage();Error?.Invoke(ex.Message);}}
    public async Task RenderAsync()
    {
        // When the second page is not shown, the first page's size fills the second slot of the
        // tuple so both slots have a value. Odd rotations swap width and height. The 16 subtracted
        // for the minimum canvas size matches the scroll viewer's 8-pixel padding on each side.
        // With a 1000 px viewport, the available width is 960 in single mode, or 942 in two-page
        // mode, split into 471 per page.
        var doc=pdf;if(doc==null||doc.PageCount==0)return;int token=generation,render=++renderVersion,page=Math.Clamp(currentPage,0,doc.PageCount-1),angle=rotation;bool showSecond=twoPages&&page+1<doc.PageCount;(double Width,double Height)oriented;((double,double),(double,double))sizes;try{sizes=await Task.Run(()=>(doc.Size(page),showSecond?doc.Size(page+1):doc.Size(page)));}catch(ObjectDisposedException)when(token!=generation){return;}if(token!=generation||render!=renderVersion)return;oriented=sizes.Item1;if(angle%2!=0)oriented=(oriented.Height,oriented.Width);(double Width,double Height)otherSize=sizes.Item2;if(showSecond&&angle%2!=0)otherSize=(otherSize.Height,otherSize.Width);double viewportWidth=scroll.ViewportWidth>10?scroll.ViewportWidth:Math.Max(300,ActualWidth);pageCanvas.MinWidth=Math.Max(0,viewportWidth-16);pageCanvas.MinHeight=Math.Max(0,scroll.ViewportHeight-16);double available=Math.Max(100,viewportWidth-22-(twoPages?36:18));
        // Fixed zoom converts points to pixels at 96 per 72, so a 612 pt wide page at 1.5 becomes
        // 1224 px. In fit-page mode with an 800 px tall viewport, the height is 760, so a 612 by
        // 792 page is capped at about 587 px wide.
        double width=zoom>0?oriented.Width/72*96*zoom:available/(twoPages?2:1),otherWidth=zoom>0?otherSize.Width/72*96*zoom:available/(twoPages?2:1);if(zoom==-2){double height=Math.Max(100,scroll.ViewportHeight-40);width=Math.Min(width,height*oriented.Width/oriented.Height);otherWidth=Math.Min(otherWidth,height*otherSize.Width/otherSize.Height);}double dpi=System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;(PdfPageImage,PdfPageImage?)pages;try{pages=await Task.Run(()=>(doc.Render(page,width,angle,dpi),showSecond?doc.Render(page+1,otherWidth,angle,dpi):null));}catch(ObjectDisposedException)when(token!=generation){return;}if(token!=generation||render!=renderVersion)return;
        // The reported percentage is measured from the width actually rendered, so fit width at
        // 960 px for a 612 pt page shows as 118%. Finishing the wheel turn comes last, because it
        // scrolls within the new page layout.
        Show(first,pages.Item1,page);Show(second,pages.Item2,page+1);currentPage=page;pageBox.Text=(page+1).ToString();pageBox.ToolTip=showSecond?$"{page+1}–{page+2}페이지 표시":$"{page+1}페이지 표시";ZoomPercent=pages.Item1.Width/(oriented.Width/72*96)*100;updatingControls=true;zoomChoice.Text=Math.Round(ZoomPercent).ToString(CultureInfo.CurrentCulture)+"%";updatingControls=false;DrawHighlights();CompleteWheelPage();
    }
    void DrawHighlights()
    {
        foreach(var surface in new[] {first,second})
        {
            void Highlight(Rect bounds,Color color){if(bounds.IsEmpty||bounds.Width<=0||bounds.Height<=0)return;var rect=new Rectangle {Width=bounds.Width,Height=bounds.Height,Fill=new SolidColorBrush(color),IsHitTestVisible=false};Canvas.SetLeft(rect,bounds.X);Canvas.SetTop(rect,bounds.Y);surface.Overlay.Children.Add(rect);}
            surface.Overlay.Children.Clear();if(surface.Data==null)continue;var characters=surface.Data.Characters;
            // The bounds list repeats each character once for every char of its text, so an index
            // into the joined text maps back to its character. Distinct stops a multi-char
            // character from being highlighted twice. Matches are searched without overlap and
            // ignoring case.
            if(query.Length>0){string text=string.Concat(characters.Select(c=>c.Text));var bounds=new List<PdfCharacter>();foreach(var c in characters)for(int z=0;z<c.Text.Length;z++)bounds.Add(c);for(int pos=0;pos<text.Length;){int index=text.IndexOf(query,pos,StringComparison.OrdinalIgnoreCase);if(index<0)break;foreach(var c in bounds.Skip(index).Take(query.Length).Distinct())Highlight(c.Bounds,Color.FromArgb(115,255,216,60));pos=index+Math.Max(1,query.Length);}}
            // Selection is drawn only on the surface that owns it; the highlight rectangles are
            // not hit-testable, so they never block clicks on the overlay.
            if(ReferenceEquals(activeSurface,surface)&&selectionStart is int first&&selectionEnd is int last)foreach(var c in characters.Where(c=>c.Index>=Math.Min(first,last)&&c.Index<=Math.Max(first,last)))Highlight(c.Bounds,Color.FromArgb(100,62,139,225));
        }
    }
    void ShowFind(){findRow.Visibility=Visibility.Visible;findBox.Focus();findBox.SelectAll();}
    async Task FindSafely(bool previous){try{await FindAsync(findBox.Text,previous);}catch(Exception ex){Error?.Invoke(ex.Message);}}
    public async Task FindAsync(string value,bool previous)
    {
        var doc=pdf;int token=generation;if(doc==null||string.IsNullOrWhiteSpace(value))return;
        // The hit list is rebuilt only when the query changes or the list is empty. Pages are read
        // one at a time on worker threads, and the search stops if a new load begins. Matches do
        // not overlap, so "aa" in "aaaa" is found at offsets 0 and 2.
        if(query!=value||hits.Count==0){query=value;hits.Clear();hitIndex=-1;for(int p=0;p<doc.PageCount;p++){string text;try{int nPage=p;text=await Task.Run(()=>doc.Text(nPage));}catch(ObjectDisposedException)when(token!=generation){return;}if(token!=generation)return;for(int pos=0;pos<text.Length;){int found=text.IndexOf(query,pos,StringComparison.OrdinalIgnoreCase);if(found<0)break;hits.Add((p,found));pos=found+Math.Max(1,query.Length);}}}
        // The index wraps in both directions: with 3 hits, going next from index 2 returns to 0.
        // The target page is aligned to an even index in two-page mode, and RenderAsync is awaited
        // directly so that its errors reach FindSafely.
        if(hits.Count==0){Error?.Invoke("일치하는 문구가 없습니다.");return;}hitIndex=(hitIndex+(previous?-1:1)+hits.Count)%hits.Count;currentPage=hits[hitIndex].Page;if(twoPages)currentPage-=currentPage%2;await RenderAsync();
    }
    public void Dispose()=>Clear();

    internal ScrollViewer PageScrollForTests=>scroll;
    bool wheelPagePending,wheelLandingBottom;int wheelTargetPage,wheelTargetGeneration,wheelDelta;
    internal bool TryWheelPage(int delta,ModifierKeys modifiers)
    {
        // Returning true tells the caller to swallow the wheel event. Modifier keys, an active
        // text drag or no rendered page leave scrolling to the scroll viewer.
        var doc=pdf;if(doc==null||first.Data==null||delta==0||modifiers!=ModifierKeys.None||selecting)return false;
        // While a turn is still pending, or the shown page lags behind currentPage, further
        // notches are swallowed so one gesture cannot skip several pages.
        if(wheelPagePending||first.Page!=currentPage)return true;
        // Away from the edge in the wheel's direction, the wheel scrolls normally and any partial
        // build-up is discarded.
        bool down=delta<0;if(down?scroll.VerticalOffset<scroll.ScrollableHeight-.5:scroll.VerticalOffset>.5){wheelDelta=0;return false;}
        // Deltas build up until a full notch of 120 is reached, and a change of direction starts
        // over; for example, three deltas of 40 turn the page on the third.
        if(Math.Sign(wheelDelta)!=Math.Sign(delta))wheelDelta=0;wheelDelta+=delta;if(Math.Abs(wheelDelta)<120)return true;wheelDelta=0;
        // At the first or last page the event is still swallowed, but no turn happens.
        int target=down?currentPage+(twoPages?2:1):Math.Max(0,currentPage-(twoPages?2:1));if(target==currentPage||target>=doc.PageCount)return true;
        // Moving up lands at the bottom of the previous page, so reading continues upward from
        // where it left off.
        wheelPagePending=true;wheelLandingBottom=!down;wheelTargetPage=target;wheelTargetGeneration=generation;Go(target);return true;
    }
    void ResetWheelPage(){wheelPagePending=false;wheelDelta=0;}
    void CompleteWheelPage()
    {
        if(!wheelPagePending)return;bool bottom=wheelLandingBottom;
        // The scroll position is applied only if no load happened in between and the rendered
        // first page is still the target.
        bool current=generation==wheelTargetGeneration&&currentPage==wheelTargetPage&&first.Page==wheelTargetPage;
        wheelPagePending=false;if(!current)return;
        // UpdateLayout makes ScrollableHeight reflect the new bitmap before the offset is set;
        // double.MaxValue scrolls to the end.
        scroll.UpdateLayout();scroll.ScrollToVerticalOffset(bottom?double.MaxValue:0);
    }
    /// <summary>
    /// The host and overlay are sized to the bitmap's width and height, so positions read from the
    /// overlay are compared with character and link bounds in the same space. A null bitmap hides
    /// the frame but leaves its last size in place.
    /// </summary>
    static void Show(PageSurface surface,PdfPageImage? bitmap,int number){surface.Data=bitmap;surface.Page=number;surface.Frame.Visibility=bitmap==null?Visibility.Collapsed:Visibility.Visible;surface.Image.Source=bitmap?.Bitmap;if(bitmap!=null){surface.Host.Width=bitmap.Width;surface.Host.Height=bitmap.Height;surface.Overlay.Width=bitmap.Width;surface.Overlay.Height=bitmap.Height;}}
    /// <summary>
    /// Pairs the page image with a transparent overlay canvas above it; the transparent background,
    /// unlike a null one, lets the canvas receive mouse input over blank parts of the page. Data
    /// and Page record what the surface currently shows.
    /// </summary>
    sealed class PageSurface{public readonly Grid Host=new() {Background=Brushes.White};public readonly Image Image=new() {Stretch=Stretch.Fill};public readonly Canvas Overlay=new() {Background=Brushes.Transparent,Cursor=Cursors.IBeam,Focusable=true};public readonly Border Frame;public PdfPageImage? Data;public int Page;
        public PageSurface()
        {
            Host.Children.Add(Image);Host.Children.Add(Overlay);Frame=new Border {Child=Host,BorderBrush=new SolidColorBrush(Color.FromRgb(170,170,170)),BorderThickness=new Thickness(1),Background=Brushes.White,Margin=new Thickness(8),VerticalAlignment=VerticalAlignment.Top,Visibility=Visibility.Collapsed,Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=7,ShadowDepth=2,Opacity=.18,Color=Colors.Black}};
        }
    }
}
