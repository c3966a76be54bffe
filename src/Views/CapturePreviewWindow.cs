/*
 * Hosts one editable image in a CaptureEditDocument, shown through a CaptureEditorSurface, and
 * wires the toolbar, zoom, file and capture commands around it. Every path that brings in a new
 * image (opening a file, reloading from Paint or taking a fresh capture) calls Document.Replace,
 * resets zoom to the first choice and queues a fit with a scroll reset, so undo can return to the
 * earlier image. Fitting is deferred through the dispatcher and merged by the queued and
 * resetRequested flags. The capturing, saving and closed flags gate the async commands, so only
 * one capture or save runs at a time and nothing touches the UI after the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer;
using AIExplorer.Interop;

namespace AIExplorer.Views;

public sealed class CapturePreviewWindow : Window
{
    /// <summary>
    /// Target directory for saves. It is set from an opened file's folder and passed unchanged to
    /// CaptureService.Save.
    /// </summary>
    private string folder;
    private readonly TextBox fileName;
    private readonly ComboBox format;
    private readonly TextBlock scaleLabel;
    private readonly TextBlock dimensions;
    private readonly TextBlock help;
    private readonly Grid canvas;
    private readonly Dictionary<string, Button> toolButtons = new();

    /// <summary>
    /// reloadPaint is enabled only after OpenPaintAsync has written and launched a temporary file.
    /// It is disabled again whenever another image replaces the document.
    /// </summary>
    private readonly Button undo, redo, reloadPaint, applyCrop, cancelCrop;
    private readonly ComboBox colorChoice, widthChoice;
    /// <summary>
    /// Full path of the PNG handed to Paint. A null value means there is no Paint session, which
    /// makes ReloadPaintAsync return at once.
    /// </summary>
    private string paintFile;
    /// <summary>
    /// queued is true while a fit is pending on the dispatcher. resetRequested remembers whether
    /// any caller of that pending fit asked to scroll back to the origin.
    /// </summary>
    private bool queued;
    private bool resetRequested;
    /// <summary>
    /// Set when the window closes. It stops queued fits and makes the async commands leave the UI
    /// untouched.
    /// </summary>
    private bool closed;
    private readonly Dictionary<CaptureMode, Button> captureModes = new();
    private readonly List<Control> quickActions = new();
    internal StackPanel CropActions { get; }
    private readonly ComboBox captureDelay;
    private readonly TextBlock captureStatus;
    private readonly Button newCapture;
    /// <summary>
    /// Token source of the running capture, so Escape and window close can cancel it. It is null
    /// between captures.
    /// </summary>
    private CancellationTokenSource captureCancel;
    /// <summary>
    /// Guards checked by the capture, copy and save commands, so none of them starts while a
    /// capture or save is running.
    /// </summary>
    private bool capturing, saving;
    /// <summary>
    /// Mode used by the new-capture button and Ctrl+N. RefreshCaptureMode highlights it among
    /// the mode buttons.
    /// </summary>
    private CaptureMode currentMode = CaptureMode.Region;

    public CaptureEditDocument Document { get; }
    public CaptureEditorSurface Editor { get; }
    public FrameworkElement PreviewImage => Editor;
    public ComboBox ZoomChoices { get; }
    public ScrollViewer Viewport { get; }
    internal Button SaveButton { get; }
    public string SavedPath { get; private set; }

    /// <summary>
    /// Builds the editor around image: the quick capture toolbar on top, the drawing tools on the
    /// left with the crop actions under the crop tool, the edit, style and zoom row above the
    /// image, and the help, file and save rows below it. Saves go to folder under fileName, as JPG
    /// when format is "jpg" and as PNG otherwise.
    /// </summary>
    public CapturePreviewWindow(Window owner, BitmapSource image, string folder, string fileName, string format)
    {
        this.folder = folder;
        Owner = owner;
        Title = "캡처 편집";
        Width = 1040; Height = 780; MinWidth = 600; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = PopupPresentation.TextFont; FontSize = 12;
        SetResourceReference(BackgroundProperty, "ExplorerBackground");
        SetResourceReference(ForegroundProperty, "ExplorerText");
        ImagePicker = CaptureImageLoader.PickFile;

        Document = new CaptureEditDocument(image);
        Editor = new CaptureEditorSurface(Document) { HorizontalAlignment = HorizontalAlignment.Center };
        canvas = new Grid();
        canvas.Children.Add(Editor);
        Viewport = new ScrollViewer { Content = canvas, Padding = new Thickness(16), Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xEE, 0xEA)) };
        ZoomChoices = new ComboBox { ItemsSource = new[] { "화면 맞춤", "너비 맞춤", "50%", "100%", "150%", "200%" }, MinWidth = 96, Margin = new Thickness(2, 0, 2, 0), ToolTip = "확대/축소" };
        colorChoice = new ComboBox { MinWidth = 92, Margin = new Thickness(2, 0, 2, 0), ToolTip = "색상" };
        foreach (var (name, color) in new[] { ("빨강", Colors.Crimson), ("노랑", Colors.Gold), ("파랑", Colors.RoyalBlue), ("초록", Colors.SeaGreen), ("검정", Colors.Black), ("흰색", Colors.White) })
        {
            var swatch = new StackPanel { Orientation = Orientation.Horizontal };
            swatch.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(color), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 7, 0) });
            swatch.Children.Add(new TextBlock { Text = name });
            colorChoice.Items.Add(new ComboBoxItem { Content = swatch, Tag = color });
        }
        widthChoice = new ComboBox { MinWidth = 92, Margin = new Thickness(2, 0, 2, 0), ToolTip = "선 굵기 · 글자 크기" };
        captureDelay = new ComboBox { ItemsSource = new[] { "지연 없음", "3초 후", "5초 후" }, SelectedIndex = 0, MinWidth = 88, Margin = new Thickness(4, 0, 4, 0), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "캡처 전 대기 시간" };
        captureStatus = new TextBlock { Text = "Ctrl+N 새 캡처 · 캡처 중 Esc 취소", Margin = new Thickness(12, 0, 0, 0) };
        newCapture = new Button();
        help = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 8) };
        scaleLabel = new TextBlock { MinWidth = 48, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        dimensions = new TextBlock();
        this.fileName = new TextBox { Text = fileName, Padding = new Thickness(6, 5, 6, 5), VerticalContentAlignment = VerticalAlignment.Center };
        this.format = new ComboBox { ItemsSource = new[] { "PNG", "JPG" }, SelectedIndex = format == "jpg" ? 1 : 0, MinWidth = 70, Margin = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };

        var root = new DockPanel { Margin = new Thickness(12) };
        Content = root;
        BuildQuickCaptureToolbar(root);

        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        help.SetResourceReference(TextBlock.ForegroundProperty, "ExplorerMuted");
        bottom.Children.Add(help);
        var file = new DockPanel();
        bottom.Children.Add(file);
        SaveButton = new Button { Content = "저장 및 복사 (Ctrl+S)", Padding = new Thickness(16, 7, 16, 7), Foreground = Brushes.White };
        SaveButton.SetResourceReference(BackgroundProperty, "ExplorerAccent");
        SaveButton.Click += (_, _) => Save();
        DockPanel.SetDock(SaveButton, Dock.Right); file.Children.Add(SaveButton);
        DockPanel.SetDock(this.format, Dock.Right); file.Children.Add(this.format);
        foreach (var (label, run) in new (string, Action)[] { ("이미지 불러오기", OpenImage), ("그림판에서 편집", OpenPaint) })
        {
            var button = new Button { Content = label, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 6, 0) };
            button.Click += (_, _) => run();
            DockPanel.SetDock(button, Dock.Left); file.Children.Add(button);
        }
        var nameLabel = new TextBlock { Text = "파일 이름", Margin = new Thickness(6, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(nameLabel, Dock.Left); file.Children.Add(nameLabel);
        file.Children.Add(this.fileName);
        var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 8, 0, 0) };
        status.Children.Add(dimensions); status.Children.Add(captureStatus);
        dimensions.SetResourceReference(TextBlock.ForegroundProperty, "ExplorerMuted");
        bottom.Children.Add(status);

        // The tool column scrolls when the window is too short to show every tool.
        var tools = new StackPanel { Width = 128 };
        var toolPane = new ScrollViewer { Content = tools, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(0, 0, 10, 0) };
        DockPanel.SetDock(toolPane, Dock.Left); root.Children.Add(toolPane);
        (string kind, string glyph, string label)[] kinds = [("select", "\uE7C9", "선택"), ("pen", "\uE70F", "펜"), ("highlight", "\uE7E6", "형광펜"), ("arrow", "\uE72A", "화살표"), ("rectangle", "\uE739", "사각형"), ("ellipse", "\uEA3A", "원 · 타원"), ("text", "\uE8D2", "텍스트"), ("eraser", "\uE75C", "지우개"), ("crop", "\uE7A8", "자르기")];
        foreach (var (kind, glyph, label) in kinds)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(Glyph(glyph, 15));
            content.Children.Add(new TextBlock { Text = label, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var button = new Button { Content = content, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 4), ToolTip = kind == "ellipse" ? "원 · 타원 (Shift로 정원)" : label };
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) => SelectTool(kind);
            toolButtons[kind] = button; tools.Children.Add(button);
        }
        applyCrop = new Button { Content = "자르기 적용 (Enter)", Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 2, 0, 4), Foreground = Brushes.White };
        applyCrop.SetResourceReference(BackgroundProperty, "ExplorerAccent");
        applyCrop.Click += (_, _) => AcceptCrop();
        cancelCrop = new Button { Content = "자르기 취소 (Esc)", Padding = new Thickness(8, 6, 8, 6) };
        cancelCrop.Click += (_, _) => CancelCrop212();
        CropActions = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 8) };
        CropActions.Children.Add(applyCrop); CropActions.Children.Add(cancelCrop);
        tools.Children.Add(CropActions);

        Button IconButton(string glyph, string label, Action run)
        {
            var button = new Button { Content = Glyph(glyph, 16), Width = 34, Height = 32, Margin = new Thickness(2, 0, 2, 0), ToolTip = label };
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) => run();
            return button;
        }
        Border Divider()
        {
            var line = new Border { Width = 1, Height = 22, Margin = new Thickness(8, 0, 8, 0) };
            line.SetResourceReference(Border.BackgroundProperty, "ExplorerBorder");
            return line;
        }
        var edits = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(edits, Dock.Top); root.Children.Add(edits);
        undo = IconButton("\uE7A7", "실행 취소 (Ctrl+Z)", Document.Undo);
        redo = IconButton("\uE7A6", "다시 실행 (Ctrl+Y)", Document.Redo);
        reloadPaint = IconButton("\uE72C", "그림판에서 저장한 이미지 다시 불러오기", ReloadPaint);
        reloadPaint.IsEnabled = false;
        foreach (var control in new FrameworkElement[] { undo, redo, Divider(), IconButton("\uE7AD", "오른쪽으로 회전", Document.Rotate), IconButton("\uE8AB", "좌우 뒤집기", Document.Flip),
            IconButton("\uE740", "네 모서리 원근 보정", OpenPerspective), reloadPaint, Divider(), colorChoice, widthChoice, Divider(), ZoomChoices, IconButton("\uE9A6", "화면에 맞추기", FitBest), scaleLabel })
            edits.Children.Add(control);
        root.Children.Add(Viewport);

        // The image's size decides the zoom factor, so every document change refits without
        // moving the scroll position.
        Document.Changed += () => { UpdateEdits(); QueueFit(); };
        Editor.TextRequested += TextRequested;
        Editor.ToolChanged += EditorInvalidated;
        Editor.SelectionStyleChanged += SyncStyle;
        Editor.Loaded += ImageLoaded;
        colorChoice.SelectionChanged += ColorChanged;
        widthChoice.SelectionChanged += WidthChanged;
        ZoomChoices.SelectionChanged += ZoomChanged;
        Viewport.SizeChanged += ViewportSized;
        Viewport.ScrollChanged += ViewportScrolled;
        Closed += WindowClosed;
        SourceInitialized += ThemeChanged;
        KeyDown += Keys;
        ZoomChoices.SelectedIndex = 0;
        SyncStyle();
        SelectTool("select");
        UpdateEdits();
    }

    /// <summary>
    /// Switches the editor tool and restyles every tool button so that only the one keyed by kind
    /// shows the selection colors. Crop actions are visible only for crop. An unknown kind leaves
    /// all buttons unselected and shows the generic drag hint.
    /// </summary>
    public void SelectTool(string kind)
    {
        Editor.Tool = kind;
        Editor.Cursor = kind == "select" ? Cursors.Arrow : Cursors.Cross;
        CropActions.Visibility = kind == "crop" ? Visibility.Visible : Visibility.Collapsed;
        foreach (var b in toolButtons)
        {
            b.Value.SetResourceReference(Control.BackgroundProperty, b.Key == kind ? "ExplorerSelection" : "ExplorerSurface");
            b.Value.SetResourceReference(Control.BorderBrushProperty, b.Key == kind ? "ExplorerAccent" : "ExplorerBorder");
        }
        // Highlighting does not start on the first color entry; the selection is moved to the
        // second.
        if (kind == "highlight" && colorChoice.SelectedIndex == 0) colorChoice.SelectedIndex = 1;
        help.Text = kind switch
        {
            "crop" => "전체 이미지가 선택되어 있습니다. 핸들로 범위를 조절한 뒤 아래 ‘자르기 적용’을 누르세요.",
            "eraser" => "지울 주석을 클릭하세요.",
            "text" => "이미지를 클릭하여 텍스트를 입력하세요.",
            "select" => "주석 안쪽을 끌어 이동하고 모서리·가장자리 핸들로 크기를 조절하세요. Delete로 선택 주석을 지웁니다.",
            _ => "이미지 위에서 드래그하여 주석을 추가하세요.",
        };
    }

    /// <summary>
    /// Refreshes undo/redo availability and the size readout. The N0 format adds group separators,
    /// so 1920 by 1080 shows as 1,920 × 1,080px in a culture that groups with commas.
    /// </summary>
    private void UpdateEdits()
    {
        undo.IsEnabled = Document.CanUndo;
        redo.IsEnabled = Document.CanRedo;
        dimensions.Text = $"{Document.Width:N0} × {Document.Height:N0}px";
    }
    /// <summary>
    /// Merges fit requests: any number of calls before the dispatcher runs produce one pass at
    /// Loaded priority, after layout has updated the viewport size. The reset flag is OR-ed in, so
    /// a later plain call cannot drop an earlier reset request.
    /// </summary>
    private void QueueFit(bool reset = false)
    {
        resetRequested |= reset;
        if (queued || closed) return;
        queued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            queued = false;
            // An unmeasured viewport has zero size. The pass is skipped here, and the next size
            // change queues another.
            if (closed || Viewport.ActualWidth < 1 || Viewport.ActualHeight < 1) return;
            // The usable area excludes padding and any visible scroll bar. It is clamped to at
            // least 1 so the divisions below stay finite.
            double viewportWidth = Math.Max(1, Viewport.ActualWidth - Viewport.Padding.Left - Viewport.Padding.Right - (Viewport.ComputedVerticalScrollBarVisibility == Visibility.Visible ? SystemParameters.VerticalScrollBarWidth : 0));
            double viewportHeight = Math.Max(1, Viewport.ActualHeight - Viewport.Padding.Top - Viewport.Padding.Bottom - (Viewport.ComputedHorizontalScrollBarVisibility == Visibility.Visible ? SystemParameters.HorizontalScrollBarHeight : 0));
            // Index 0 fits the whole image but never enlarges past 100%; 1 fits the width; 2 is
            // 50%, 4 is 150% and 5 is 200%; 3 or anything else is 100%. For a 3000 × 1500 image in
            // a 1000 × 800 area, index 0 gives min(1, min(0.333, 0.533)) = 0.333, shown as 33.3%.
            double factor = ZoomChoices.SelectedIndex switch
            {
                0 => Math.Min(1, Math.Min(viewportWidth / Document.Width, viewportHeight / Document.Height)),
                1 => viewportWidth / Document.Width,
                2 => 0.5,
                4 => 1.5,
                5 => 2,
                _ => 1,
            };
            // LayoutTransform makes the scaled size part of layout, so the scroll viewer sees the
            // zoomed extent.
            Editor.LayoutTransform = new ScaleTransform(factor, factor);
            Editor.InvalidateVisual();
            Editor.VerticalAlignment = ZoomChoices.SelectedIndex == 0 ? VerticalAlignment.Center : VerticalAlignment.Top;
            // The canvas is at least as large as the visible area, so the editor's alignment is
            // measured against the whole viewport.
            canvas.MinWidth = viewportWidth;
            canvas.MinHeight = viewportHeight;
            scaleLabel.Text = $"{factor * 100:0.#}%";
            // The scroll position goes back to the origin only when some queued caller asked for
            // it.
            if (resetRequested)
            {
                resetRequested = false;
                Viewport.ScrollToHorizontalOffset(0); Viewport.ScrollToVerticalOffset(0);
            }
        });
    }
    /// <summary>
    /// Called with this window as owner. A null result means nothing is loaded.
    /// </summary>
    internal Func<Window, string> ImagePicker { get; set; }

    /// <summary>
    /// Errors from picking or loading are shown in a message box and are not rethrown.
    /// </summary>
    internal async Task OpenImageAsync()
    {
        try
        {
            var path = ImagePicker(this);
            if (path != null) await LoadExistingImageAsync(path);
        }
        catch (Exception ex) { Dialogs.Message(this, ex.Message, "AI탐색기"); }
    }
    /// <summary>
    /// The image is loaded before any state changes, so a failed load leaves the current image,
    /// name and folder as they were. The suggested format maps jpg to index 1 and everything else
    /// to PNG at index 0.
    /// </summary>
    internal async Task LoadExistingImageAsync(string path)
    {
        var image = await CaptureImageLoader.LoadAsync(path);
        SelectTool("select");
        Document.Replace(image);
        folder = Path.GetDirectoryName(Path.GetFullPath(path));
        fileName.Text = CaptureImageLoader.SuggestedName(path);
        format.SelectedIndex = CaptureImageLoader.SuggestedFormat(path) == "jpg" ? 1 : 0;
        paintFile = null;
        reloadPaint.IsEnabled = false;
        ZoomChoices.SelectedIndex = 0;
        QueueFit(true);
        help.Text = "이미지를 불러왔습니다. 원본은 유지하며 새 이름으로 저장합니다. 실행 취소로 이전 이미지로 돌아갑니다.";
    }
    /// <summary>
    /// By default this starts the process. A caller can replace it to receive the ProcessStartInfo
    /// instead.
    /// </summary>
    internal Action<System.Diagnostics.ProcessStartInfo> PaintLauncher { get; set; } = start => System.Diagnostics.Process.Start(start);
    /// <summary>
    /// Exports the current edits into a fresh GUID-named folder under the temp directory, so each
    /// session gets its own file. The path is passed through ArgumentList, which quotes paths
    /// containing spaces. Reload becomes available only if the launch call returns without
    /// throwing.
    /// </summary>
    internal async Task OpenPaintAsync()
    {
        try
        {
            var temporary = Path.Combine(Path.GetTempPath(), "AIExplorerCaptureEdits", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            paintFile = CaptureService.Save(Document.Export(), temporary, "그림판편집", "png", false);
            var start = new System.Diagnostics.ProcessStartInfo("mspaint.exe") { UseShellExecute = false };
            start.ArgumentList.Add(paintFile);
            PaintLauncher(start);
            reloadPaint.IsEnabled = true;
            help.Text = "그림판에서 저장한 후 ‘다시 불러오기’ 아이콘을 누르세요.";
            await Task.CompletedTask;
        }
        catch (Exception ex) { Dialogs.Message(this, "그림판을 열지 못했습니다.\n" + ex.Message, "AI탐색기"); }
    }
    /// <summary>
    /// Decodes the Paint file on a worker thread. Freezing the bitmap lets it be used back on the
    /// UI thread.
    /// </summary>
    internal async Task ReloadPaintAsync()
    {
        if (paintFile == null) return;
        try
        {
            var image = await Task.Run(() =>
            {
                // Sharing read, write and delete lets the open succeed even while Paint still
                // holds the file.
                using var fs = new FileStream(paintFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                var loaded = new BitmapImage();
                // OnLoad reads the whole stream during EndInit, so the bitmap stays valid after
                // the using block disposes the stream.
                loaded.BeginInit(); loaded.CacheOption = BitmapCacheOption.OnLoad; loaded.StreamSource = fs; loaded.EndInit(); loaded.Freeze();
                return loaded;
            });
            // Rejects images above 60 million pixels. The long cast keeps the product from
            // overflowing int; 50,000 × 50,000 is 2.5 billion.
            if ((long)image.PixelWidth * image.PixelHeight > 60_000_000) throw new IOException("이미지가 너무 큽니다.");
            Document.Replace(image);
            ZoomChoices.SelectedIndex = 0; QueueFit(true);
            help.Text = "그림판에서 저장한 이미지를 불러왔습니다. 실행 취소로 되돌릴 수 있습니다.";
        }
        catch (Exception ex) { Dialogs.Message(this, ex.Message, "AI탐색기"); }
    }
    private void Save() { _ = SaveAndCopyAsync(); }

    public bool IsCapturing => capturing;
    internal Button NewCaptureButton => newCapture;
    internal ComboBox DelayChoice => captureDelay;
    internal IReadOnlyDictionary<CaptureMode, Button> CaptureModeButtons => captureModes;
    /// <summary>
    /// CaptureProvider performs the capture and can be replaced, as can ClipboardWriter and
    /// CaptureError.
    /// </summary>
    internal Func<Window, CaptureOptions, CancellationToken, Task<BitmapSource>> CaptureProvider { get; set; }
        = (owner, options, cancel) => CaptureService.CaptureImageAsync(owner, options, cancel);
    /// <summary>
    /// The default reports true once SetClipboardImageAsync completes. An exception from it reaches
    /// the caller's catch.
    /// </summary>
    internal Func<BitmapSource, Task<bool>> ClipboardWriter { get; set; }
        = async image => { await ShellInterop.SetClipboardImageAsync(image); return true; };
    /// <summary>
    /// When set, receives capture, copy and save exceptions instead of the built-in message.
    /// </summary>
    internal Action<Exception> CaptureError { get; set; }
    /// <summary>
    /// Builds the top toolbar: the new-capture button, one button per capture mode, the delay list
    /// and the save, copy, open and Paint actions. Every control is added to quickActions so
    /// CaptureBusy can disable them together. newCapture, captureDelay and captureStatus must
    /// already exist, because only their look and handlers are set here.
    /// </summary>
    private void BuildQuickCaptureToolbar(DockPanel root)
    {
        var toolbar = new Border { Padding = new Thickness(9, 8, 9, 8), CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 9) };
        toolbar.SetResourceReference(Border.BackgroundProperty, "ExplorerSurface");
        toolbar.SetResourceReference(Border.BorderBrushProperty, "ExplorerBorder");
        var bar = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        toolbar.Child = bar; DockPanel.SetDock(toolbar, Dock.Top); root.Children.Add(toolbar);

        var caption = new StackPanel { Orientation = Orientation.Horizontal };
        caption.Children.Add(Glyph("\uE710", 15));
        caption.Children.Add(new TextBlock { Text = "새 캡처", Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        newCapture.Content = caption; newCapture.Padding = new Thickness(12, 8, 12, 8); newCapture.Margin = new Thickness(0, 0, 10, 0);
        newCapture.MinHeight = 36; newCapture.SetResourceReference(Control.BackgroundProperty, "ExplorerAccent");
        newCapture.Foreground = Brushes.White;
        newCapture.ToolTip = "선택한 방식으로 새 캡처 (Ctrl+N)"; AutomationProperties.SetName(newCapture, "새 캡처");
        // currentMode is read at click time, so the button follows later mode changes.
        newCapture.Click += async (_, _) => await StartNewCaptureAsync(currentMode);
        bar.Children.Add(newCapture);
        quickActions.Add(newCapture);
        (CaptureMode mode, string label)[] modes = [(CaptureMode.Region, "영역 캡처"), (CaptureMode.Window, "창 캡처"), (CaptureMode.FullScreen, "전체 화면 캡처"), (CaptureMode.ScrollingWindow, "스크롤 캡처")];
        foreach (var (mode, label) in modes)
        {
            var icon = CaptureModeIcons.Create(mode); icon.Width = icon.Height = 22;
            var button = new Button { Content = icon, Width = 36, Height = 36, Padding = new Thickness(7), Margin = new Thickness(2, 0, 2, 0), ToolTip = label + " · 바로 시작" };
            AutomationProperties.SetName(button, label);
            // Each mode button starts a capture at once and also makes that mode current.
            button.Click += async (_, _) => await StartNewCaptureAsync(mode);
            captureModes[mode] = button; bar.Children.Add(button);
            quickActions.Add(button);
        }
        bar.Children.Add(new Border { Width = 1, Height = 24, Margin = new Thickness(9, 3, 8, 3), Background = (Brush)Application.Current.Resources["ExplorerBorder"] });
        bar.Children.Add(Glyph("\uE916", 16));
        bar.Children.Add(captureDelay);
        quickActions.Add(captureDelay);

        void AddAction(string glyph, string label, Func<Task> run)
        {
            var button = new Button { Content = Glyph(glyph, 18), Width = 36, Height = 36, Padding = new Thickness(7), Margin = new Thickness(2, 0, 2, 0), ToolTip = label };
            AutomationProperties.SetName(button, label);
            button.Click += async (_, _) => await run();
            bar.Children.Add(button);
            quickActions.Add(button);
        }
        AddAction("\uE74E", "저장 및 복사 · 창 유지 (Ctrl+S)", SaveAndCopyAsync);
        AddAction("\uE8C8", "이미지 복사 (Ctrl+C)", CopyImageAsync);
        AddAction("\uE8E5", "이미지 불러오기 (Ctrl+O)", OpenImageAsync);
        AddAction("\uE790", "그림판에서 편집", OpenPaintAsync);
        captureStatus.SetResourceReference(TextBlock.ForegroundProperty, "ExplorerMuted");
        RefreshCaptureMode();

        // Escape during a capture only cancels it. Ctrl+C is skipped while the file name or any
        // text box has focus, so normal text copying still works there.
        PreviewKeyDown += async (_, e) =>
        {
            if (capturing && e.Key == Key.Escape) { captureCancel?.Cancel(); e.Handled = true; return; }
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.N) { e.Handled = true; await StartNewCaptureAsync(currentMode); }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.S) { e.Handled = true; await SaveAndCopyAsync(); }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.C && !fileName.IsKeyboardFocusWithin && Keyboard.FocusedElement is not TextBoxBase) { e.Handled = true; await CopyImageAsync(); }
        };
        // Closing the window cancels a pending capture.
        Closed += (_, _) => captureCancel?.Cancel();
    }
    /// <summary>
    /// Icon text in the Fluent icon font, with MDL2 Assets as the fallback family.
    /// </summary>
    private static TextBlock Glyph(string glyph, int size) => new()
    {
        Text = glyph, FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontSize = size, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>
    /// A delay of 3 seconds selects index 1, 5 selects 2 and any other value selects 0. This is the
    /// reverse of the mapping in StartNewCaptureAsync.
    /// </summary>
    internal void SetCaptureOptions(CaptureOptions options)
    {
        currentMode = options.Mode;
        captureDelay.SelectedIndex = options.DelaySeconds == 3 ? 1 : options.DelaySeconds == 5 ? 2 : 0;
        RefreshCaptureMode();
    }
    private void RefreshCaptureMode()
    {
        foreach (var pair in captureModes)
        {
            pair.Value.SetResourceReference(Control.BackgroundProperty, pair.Key == currentMode ? "ExplorerSelection" : "ExplorerSurface");
            pair.Value.SetResourceReference(Control.BorderBrushProperty, pair.Key == currentMode ? "ExplorerAccent" : "ExplorerBorder");
        }
    }
    /// <summary>
    /// Sets the capturing flag and toggles the quick actions and the Save button together.
    /// </summary>
    private void CaptureBusy(bool busy)
    {
        capturing = busy;
        foreach (var action in quickActions) action.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
    }

    /// <summary>
    /// Returns true only when a new image replaced the document. The finally block clears
    /// captureCancel before the using declaration disposes the source, so Escape never reaches a
    /// disposed source.
    /// </summary>
    internal async Task<bool> StartNewCaptureAsync(CaptureMode mode)
    {
        if (capturing || saving || closed) return false;
        currentMode = mode; RefreshCaptureMode();
        using var cancel = new CancellationTokenSource();
        captureCancel = cancel;
        CaptureBusy(true);
        try
        {
            // Delay index 1 means 3 seconds, 2 means 5, and anything else means no delay.
            var options = new CaptureOptions(mode, true, captureDelay.SelectedIndex == 1 ? 3 : captureDelay.SelectedIndex == 2 ? 5 : 0);
            var image = await CaptureService.CaptureWithHiddenExplorerAsync(this, options, cancel.Token, CaptureProvider);
            // The window may have closed during the await; if so, nothing more is touched.
            if (closed) return false;
            // A null image means the selection was cancelled, and the document stays as it was.
            if (image == null) { help.Text = "캡처를 취소했습니다. 이전 이미지와 편집 내용은 유지됩니다."; return false; }
            if ((long)image.PixelWidth * image.PixelHeight > 60_000_000) throw new IOException("캡처 이미지가 너무 큽니다.");
            SelectTool("select");
            Document.Replace(image);
            // The name uses local time down to milliseconds, so captures taken within the same
            // second still get distinct names.
            fileName.Text = "스크린샷_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            paintFile = null; reloadPaint.IsEnabled = false; ZoomChoices.SelectedIndex = 0;
            QueueFit(true);
            // The copy comes after the document is updated, so a busy clipboard changes only the
            // message.
            bool copied = await ClipboardWriter(image);
            help.Text = copied
                ? "새 캡처를 복사했습니다. 편집·저장하거나 바로 다음 캡처를 시작하세요. Ctrl+Z로 이전 이미지에 돌아갑니다."
                : "새 캡처를 열었습니다. 클립보드가 사용 중입니다. 복사 아이콘으로 다시 복사할 수 있습니다.";
            return true;
        }
        catch (OperationCanceledException)
        {
            if (!closed) help.Text = "캡처를 취소했습니다. 이전 편집 내용은 유지됩니다.";
            return false;
        }
        catch (Exception ex)
        {
            if (!closed)
            {
                help.Text = "새 캡처를 시작하지 못했습니다. 이전 편집 내용은 유지됩니다.";
                // If CaptureError is set, the exception goes there; otherwise its message is
                // appended to the help text.
                if (CaptureError != null) CaptureError(ex); else help.Text += " " + ex.Message;
            }
            return false;
        }
        finally
        {
            captureCancel = null;
            // Actions are re-enabled and the view refits whether the capture succeeded, was
            // cancelled or failed.
            if (!closed) { CaptureBusy(false); QueueFit(true); }
        }
    }
    /// <summary>
    /// An active crop is applied first, so the copied image matches the handles.
    /// </summary>
    internal async Task CopyImageAsync()
    {
        if (capturing || saving || closed) return;
        try
        {
            if (Editor.Tool == "crop") Editor.ApplyCrop();
            bool copied = await ClipboardWriter(Document.Export());
            help.Text = copied ? "편집한 이미지를 클립보드에 복사했습니다." : "클립보드가 사용 중입니다. 잠시 후 다시 복사해 주세요.";
        }
        catch (Exception ex) { if (CaptureError != null) CaptureError(ex); else Dialogs.Message(this, ex.Message, "AI탐색기"); }
    }
    /// <summary>
    /// The saving flag blocks capture and copy until the save finishes and is cleared in finally,
    /// even on failure. One exported bitmap is both saved and copied. Format index 1 saves JPEG and
    /// anything else saves PNG. SavedPath changes only when Save returns.
    /// </summary>
    internal async Task SaveAndCopyAsync()
    {
        if (capturing || saving || closed) return;
        saving = true;
        try
        {
            if (Editor.Tool == "crop") Editor.ApplyCrop();
            var image = Document.Export();
            SavedPath = CaptureService.Save(image, folder, fileName.Text, format.SelectedIndex == 1 ? "jpg" : "png", false);
            bool copied = await ClipboardWriter(image);
            help.Text = (copied ? "저장하고 복사했습니다. " : "저장했습니다. 복사 아이콘으로 다시 복사할 수 있습니다. ") + Path.GetFileName(SavedPath);
        }
        catch (Exception ex) { if (CaptureError != null) CaptureError(ex); else Dialogs.Message(this, ex.Message, "AI탐색기"); }
        finally { saving = false; }
    }
    internal ComboBox ColorChoices => colorChoice;
    internal ComboBox WidthChoices => widthChoice;
    /// <summary>
    /// While SyncStyle sets the selections, ColorChanged and WidthChanged ignore the resulting
    /// events, so syncing never writes styles back into the editor.
    /// </summary>
    private bool syncingStyle;
    /// <summary>
    /// Extra entry appended when the current color matches none of the fixed choices. It is removed
    /// at the start of the next sync.
    /// </summary>
    private ComboBoxItem currentColor;
    /// <summary>
    /// Makes the color and width lists show the selected annotation's style, or the editor's ink
    /// when nothing is selected, then sets the ink to that style.
    /// </summary>
    private void SyncStyle()
    {
        if (syncingStyle) return;
        syncingStyle = true;
        try
        {
            var selected = Editor.SelectedStyle;
            var color = selected?.Color ?? Editor.InkColor;
            var width = Editor.StyleBaseWidth;
            if (currentColor != null)
            {
                colorChoice.Items.Remove(currentColor);
                currentColor = null;
            }
            // Entries are matched by a Color stored in Tag. If none matches, a temporary entry is
            // appended so the list can still show the color.
            var match = colorChoice.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is Color c && c == color);
            if (match == null)
            {
                currentColor = new ComboBoxItem { Content = new TextBlock { Text = "현재 색상", Foreground = new SolidColorBrush(color) }, Tag = color };
                colorChoice.Items.Add(currentColor);
                match = currentColor;
            }
            colorChoice.SelectedItem = match;
            var widthItems = new List<string> { "가는 선", "보통 선", "굵은 선" };
            // Text maps font sizes 16, 24 and 48 to indices 0 to 2, and other shapes map widths 2,
            // 4 and 8. Anything else gets index 3 plus an extra entry; a width of 6, for example,
            // adds and selects a fourth item.
            int widthIndex = selected?.Kind == "text"
                ? Math.Abs(selected.FontSize - 16) < .01 ? 0 : Math.Abs(selected.FontSize - 24) < .01 ? 1 : Math.Abs(selected.FontSize - 48) < .01 ? 2 : 3
                : Math.Abs(width - 2) < .01 ? 0 : Math.Abs(width - 4) < .01 ? 1 : Math.Abs(width - 8) < .01 ? 2 : 3;
            if (widthIndex == 3) widthItems.Add(selected?.Kind == "text" ? $"글자 {selected.FontSize:0.#}px" : $"현재 {selected?.Width ?? width:0.#}px");
            // ItemsSource is rebuilt on every sync, so the fourth entry exists only while it is
            // needed.
            widthChoice.ItemsSource = widthItems;
            widthChoice.SelectedIndex = widthIndex;
            // Ink is set last, so new annotations continue with the style now shown.
            Editor.InkColor = color;
            Editor.InkWidth = width;
        }
        finally { syncingStyle = false; }
    }
    private void AcceptCrop() => Editor.ApplyCrop();
    private void CancelCrop212() => Editor.CancelCrop();
    private void OpenPerspective() { SelectTool("select"); new CapturePerspectiveWindow(this, Document).ShowDialog(); }
    private void OpenImage() { _ = OpenImageAsync(); }
    private void OpenPaint() { _ = OpenPaintAsync(); }
    private void ReloadPaint() { _ = ReloadPaintAsync(); }
    /// <summary>
    /// Relies on each item's Tag holding a Color.
    /// </summary>
    private void ColorChanged(object sender, SelectionChangedEventArgs e)
    { if (!syncingStyle && colorChoice.SelectedItem is ComboBoxItem item) Editor.ApplyInkColor((Color)item.Tag); }
    private void WidthChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingStyle || widthChoice.SelectedIndex < 0) return;
        // Indices 0, 1 and 2 apply widths 2, 4 and 8, and the extra fourth entry reapplies
        // StyleBaseWidth. Index -1 occurs while ItemsSource is replaced and is ignored.
        Editor.ApplyInkWidth(widthChoice.SelectedIndex == 0 ? 2 : widthChoice.SelectedIndex == 2 ? 8 : widthChoice.SelectedIndex == 1 ? 4 : Editor.StyleBaseWidth);
    }
    private void FitBest() { ZoomChoices.SelectedIndex = 0; QueueFit(true); }

    /// <summary>
    /// Null, empty or whitespace-only input adds nothing.
    /// </summary>
    private void TextRequested(Point point)
    {
        var text = Dialogs.Prompt(this, "텍스트 주석", "표시할 내용", "", false);
        if (!string.IsNullOrWhiteSpace(text)) Editor.AddText(point, text);
    }
    /// <summary>
    /// Reapplies the current tool so the button styling, crop actions and hint stay consistent
    /// after the editor changes.
    /// </summary>
    private void EditorInvalidated() => SelectTool(Editor.Tool);
    /// <summary>
    /// Fit (index 0) disables both scroll bars, fit width (index 1) disables only the horizontal
    /// one, and fixed zooms allow both; then the view refits with a scroll reset.
    /// </summary>
    private void ZoomChanged(object sender, SelectionChangedEventArgs e)
    {
        Viewport.HorizontalScrollBarVisibility = ZoomChoices.SelectedIndex < 2 ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        Viewport.VerticalScrollBarVisibility = ZoomChoices.SelectedIndex == 0 ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        QueueFit(true);
    }
    /// <summary>
    /// Size changes refit without resetting the scroll position.
    /// </summary>
    private void ViewportSized(object sender, SizeChangedEventArgs e) => QueueFit();
    private void ViewportScrolled(object sender, ScrollChangedEventArgs e)
    {
        // Only viewport size changes refit, such as a scroll bar appearing; plain scrolling and
        // changes under 0.1 are ignored.
        if (Math.Abs(e.ViewportWidthChange) > .1 || Math.Abs(e.ViewportHeightChange) > .1) QueueFit();
    }
    private void ImageLoaded(object sender, RoutedEventArgs e) => QueueFit(true);
    private void WindowClosed(object sender, EventArgs e) => closed = true;
    private void ThemeChanged(object sender, EventArgs e) => ShellInterop.ApplyWindowTheme(this);

    /// <summary>
    /// Escape returns to the select tool, which also hides the crop actions.
    /// </summary>
    private void Keys(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.O) { e.Handled = true; _ = OpenImageAsync(); }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Z) { Document.Undo(); e.Handled = true; }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Y) { Document.Redo(); e.Handled = true; }
        else if (e.Key == Key.Escape) { SelectTool("select"); e.Handled = true; }
    }
}
