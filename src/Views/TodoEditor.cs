/*
 * Holds the task editor's controls and an image preview panel. The panel loads the selected
 * attachment off the UI thread and sizes it at a computed zoom. Show213Async resets the panel,
 * loads the file in the background and publishes the bitmap only if no newer call or unload
 * happened in the meantime. ApplyZoom then sizes the image either to fit the viewport or to the
 * manual zoom that ZoomBy keeps.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AIExplorer.Services;

namespace AIExplorer.Views;

/// <summary>
/// Bundles the editor window's controls, the item being edited and the image callbacks; every field
/// starts as null, so the code building the form must assign them before use.
/// </summary>
internal sealed class TodoEditor
{
    public Window Window = null!;
    public TodoItem Value = null!;
    public TextBox Title = null!, Notes = null!, DueTime = null!, Tags = null!, Link = null!, ColorCode = null!;
    public DatePicker Due = null!, Start = null!, RepeatUntil = null!;
    public ComboBox Repeat = null!, Reminder = null!, State = null!, Priority = null!;
    public ListBox Files = null!, Images = null!;
    public TodoImagePreview Preview = null!;
    public Button Save = null!, Cancel = null!;
    public Action<IEnumerable<string>> AddImages = null!;
    public Action RemoveImage = null!;
}

public sealed class TodoImagePreview : DockPanel
{
    readonly Image image = new() { Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    readonly ScrollViewer scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock zoomText = new() { MinWidth = 46, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
    readonly TextBlock filename = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    BitmapSource? bitmap;
    /// <summary>
    /// When true, zoom is recomputed from the viewport on every resize; ZoomBy clears it, and
    /// Fit213 or a successful load sets it again.
    /// </summary>
    bool fit = true;
    double zoom = 1;
    /// <summary>
    /// Load counter that each Show213Async call and each unload bumps, so a background load whose
    /// ticket no longer matches is discarded.
    /// </summary>
    int generation;

    internal Exception? LastError213 { get; private set; }
    public string? CurrentPath213 { get; private set; }
    public BitmapSource? Bitmap213 => bitmap;
    public string Message213 => message.Text;
    public double Zoom213 => zoom;
    internal Image Image213 => image;

    public TodoImagePreview()
    {
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
        DockPanel.SetDock(header, Dock.Top);
        Children.Add(header);

        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(controls, Dock.Right);
        header.Children.Add(controls);
        header.Children.Add(filename);

        var out_ = Dialogs.Button("−", () => ZoomBy(1 / 1.25)); out_.MinWidth = 28; out_.Padding = new Thickness(5, 2, 5, 2); out_.ToolTip = "축소";
        var in_ = Dialogs.Button("＋", () => ZoomBy(1.25)); in_.MinWidth = 28; in_.Padding = new Thickness(5, 2, 5, 2); in_.ToolTip = "확대";
        var fitButton = Dialogs.Button("맞춤", Fit213); fitButton.MinWidth = 42; fitButton.Padding = new Thickness(5, 2, 5, 2);
        controls.Children.Add(out_);
        controls.Children.Add(zoomText);
        controls.Children.Add(in_);
        controls.Children.Add(fitButton);

        scroll.Content = image;
        var body = new Grid();
        body.Children.Add(scroll);
        body.Children.Add(message);
        Children.Add(body);
        // Only fit mode follows the viewport; a manual zoom keeps its size when the panel is
        // resized.
        scroll.SizeChanged += (_, _) => { if (fit) ApplyZoom(); };
        Unloaded += (_, _) => generation++;
        // An unload during a load drops its result and leaves a path without a bitmap, so the next
        // Loaded starts the load again.
        Loaded += (_, _) => { if (CurrentPath213 != null && bitmap == null) _ = Show213Async(CurrentPath213); };
    }

    public async Task Show213Async(string? path)
    {
        // Example: Show(A) takes ticket 1 and Show(B) takes ticket 2; when A finishes later, 1 !=
        // 2 and A's bitmap is dropped.
        int ticket = ++generation;
        LastError213 = null;
        CurrentPath213 = path;
        bitmap = null;
        image.Source = null;
        filename.Text = path == null ? "이미지 미리보기" : System.IO.Path.GetFileName(path);
        filename.ToolTip = path;
        message.Text = path == null ? "첨부 이미지를 선택하세요." : "이미지를 불러오는 중…";
        message.Visibility = Visibility.Visible;
        zoomText.Text = "";
        if (path == null) return;
        try
        {
            var loaded = await Task.Run(() => TodoImages.Load(path, 2400));
            if (ticket != generation) return;
            bitmap = loaded;
            image.Source = loaded;
            message.Visibility = Visibility.Collapsed;
            fit = true;
            ApplyZoom();
        }
        catch (Exception error)
        {
            if (ticket != generation) return;
            LastError213 = error;
            // The message stays visible, and whether the file still exists decides between the
            // unreadable-image text and the missing-file text.
            message.Text = File.Exists(path)
                ? "이미지를 읽을 수 없습니다. 지원되는 이미지인지 확인하세요."
                : "이미지 파일을 찾을 수 없습니다. 파일 위치를 확인하거나 첨부를 해제하세요.";
        }
    }

    public void Fit213() { fit = true; ApplyZoom(); }
    public void ZoomBy(double factor)
    {
        if (bitmap == null) return;
        fit = false;
        // Manual zoom stays between 5% and 800%: from 100%, one press of + gives 125%, and at 800%
        // another press stays at 800%.
        zoom = Math.Clamp(zoom * factor, 0.05, 8);
        ApplyZoom();
    }

    void ApplyZoom()
    {
        if (bitmap == null) return;
        if (fit)
        {
            // Before the ScrollViewer is measured its viewport is 0, so the panel size minus room
            // for the header stands in; either way at least 40 is used.
            var width = Math.Max(40, scroll.ViewportWidth > 0 ? scroll.ViewportWidth : ActualWidth - 20);
            var height = Math.Max(40, scroll.ViewportHeight > 0 ? scroll.ViewportHeight : ActualHeight - 40);
            // Fit takes the smaller ratio so the whole image shows: a 1600×900 bitmap in an
            // 800×600 viewport gives min(0.5, 0.667) = 0.5, which is 800×450 and shown as "50%".
            zoom = Math.Clamp(Math.Min(width / bitmap.PixelWidth, height / bitmap.PixelHeight), 0.01, 8);
        }
        image.Width = Math.Max(1, bitmap.PixelWidth * zoom);
        image.Height = Math.Max(1, bitmap.PixelHeight * zoom);
        zoomText.Text = Math.Round(zoom * 100) + "%";
    }
}
