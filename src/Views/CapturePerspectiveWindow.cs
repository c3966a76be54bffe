/*
 * Dialog that corrects a capture's perspective by moving four corners, either straightening the
 * chosen quad into a rectangle or warping the whole image. It exports a frozen snapshot of the
 * document and records its revision, then edits corners over a smaller preview source. Corner and
 * mode changes go through QueuePreview, which coalesces bursts into one background render loop.
 * ApplyAsync cancels that loop, renders at full resolution with the unscaled corners, and replaces
 * the document only if its revision is unchanged. The closed and applying flags keep late
 * background results from touching the UI.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Interop;

namespace AIExplorer.Views;

/// <summary>
/// Corner-based perspective correction for captures.
/// </summary>
public sealed class CapturePerspectiveWindow : Window
{
    /// <summary>
    /// Becomes true only after the document has been replaced, just before the window closes.
    /// </summary>
    public bool Applied { get; private set; }
    /// <summary>
    /// QueuePreview clears this; it turns true only when a render for the current corners and mode
    /// is shown.
    /// </summary>
    public bool PreviewReady { get; private set; }
    /// <summary>
    /// Index 0 is the first combo item, so every other selection means warp.
    /// </summary>
    public bool RectifyMode => this.mode.SelectedIndex == 0;
    /// <summary>
    /// Points are in full-source pixel coordinates; the preview loop rescales them, while apply
    /// uses them as they are.
    /// </summary>
    public System.Windows.Point[] Corners => this.corners.Points;
    public int CornerCount => this.corners.Points.Length;
    public System.Windows.FrameworkElement CornerEditor => this.corners;

    private readonly CaptureEditDocument document;
    /// <summary>
    /// Frozen, so thread-pool renders can read it.
    /// </summary>
    private readonly System.Windows.Media.Imaging.BitmapSource source;
    private readonly System.Windows.Media.Imaging.BitmapSource previewSource;
    /// <summary>
    /// Compared at apply time to detect document edits made while the dialog was open.
    /// </summary>
    private readonly int sourceRevision;
    private readonly PerspectiveCornerSurface corners;
    private readonly System.Windows.Controls.Image result =
        new() { Stretch = Stretch.Uniform, Margin = new(12) };
    private readonly ComboBox mode = new()
    {
        ItemsSource = new[]
        {
            "사다리꼴 펴기 · 문서 원근 보정",
            "모서리 변형 · 이미지 왜곡"
        },
        SelectedIndex = 0,
        MinWidth = 270,
        Margin = new(8, 0, 12, 0),
        Padding = new(8, 5, 8, 5)
    };
    private readonly TextBlock help = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 10, 0, 12),
        LineHeight = 20
    };
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 12, 12, 0),
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly Button apply;
    private readonly Button reset;
    private readonly Button cancel;
    private readonly ProgressBar progress = new()
    {
        Height = 3,
        IsIndeterminate = true,
        Visibility = Visibility.Collapsed,
        Margin = new(0, 8, 0, 0)
    };
    private CancellationTokenSource? previewCancel;
    private CancellationTokenSource? applyCancel;
    private Task previewTask = Task.CompletedTask;
    private int generation;
    private bool closed;
    private bool applying;
    /// <summary>
    /// previewRunning means a RefreshPreviewAsync loop is alive, and previewPending means a newer
    /// request has arrived since that loop last started a render.
    /// </summary>
    private bool previewRunning;
    private bool previewPending;

    public CapturePerspectiveWindow(Window owner, CaptureEditDocument document)
    {
        this.document = document;
        // The revision is read before exporting so that it describes the exported snapshot.
        this.sourceRevision = document.Revision;
        this.source = document.Export();
        if (!this.source.IsFrozen) this.source.Freeze();
        // Both sizes must be at least 2 because the preview scaling divides by PixelWidth − 1 and
        // PixelHeight − 1, and a 1-pixel side would divide by zero.
        if (this.source.PixelWidth < 2 || this.source.PixelHeight < 2)
        {
            throw new ArgumentException(
                "네 모서리 보정은 2 × 2픽셀 이상의 이미지에서 사용할 수 있습니다.");
        }
        // The corner editor and live previews use this smaller source, and the full source is only
        // rendered on apply.
        this.previewSource = PerspectiveTransform.PreviewSource(this.source, 1200);
        this.corners = new PerspectiveCornerSurface(
            this.previewSource,
            this.source.PixelWidth,
            this.source.PixelHeight);
        Owner = owner;
        Title = "네 모서리 원근 보정";
        Width = 1120;
        Height = 760;
        MinWidth = 880;
        MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = PopupPresentation.TextFont;
        FontSize = 12;
        SetResourceReference(BackgroundProperty, "ExplorerSurface");
        SetResourceReference(ForegroundProperty, "ExplorerText");

        var content = new DockPanel { Margin = new(18) };
        Content = content;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        content.Children.Add(top);
        var actions = new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        top.Children.Add(actions);
        actions.Children.Add(new TextBlock
        {
            Text = "보정 방식",
            VerticalAlignment = VerticalAlignment.Center
        });
        actions.Children.Add(this.mode);
        this.reset = Dialogs.Button("모서리 초기화",
            () => SetCorners(
                PerspectiveTransform.RectangleCorners(
                    this.source.PixelWidth,
                    this.source.PixelHeight)));
        actions.Children.Add(this.reset);
        top.Children.Add(this.help);

        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        content.Children.Add(bottom);
        bottom.Children.Add(this.progress);
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        bottom.Children.Add(footer);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        // Closing while an apply runs cancels it through the Closed handler, and the caption
        // changes during that time.
        this.cancel = Dialogs.Button("취소", Close, false);
        buttons.Children.Add(this.cancel);
        // The button gets a no-op action, and the real work is attached to Click so it can be
        // awaited. A cancellation is ignored, and any other error appears in the status line.
        this.apply = Dialogs.Button("보정 적용", () => { }, true);
        this.apply.IsDefault = true;
        this.apply.Click += async (_, _) =>
        {
            try { await ApplyAsync(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { this.status.Text = ex.Message; }
        };
        buttons.Children.Add(this.apply);
        footer.Children.Add(this.status);

        // Wraps content in a rounded border with a title docked on top, and the content fills the
        // rest of the DockPanel as its last child.
        static Border Pane(string title, System.Windows.FrameworkElement content)
        {
            var panel = new Border
            {
                BorderThickness = new(1),
                CornerRadius = new(8),
                Padding = new(8)
            };
            panel.SetResourceReference(Border.BorderBrushProperty, "ExplorerBorder");
            var grid = new DockPanel();
            grid.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                Margin = new(5, 4, 5, 10)
            });
            DockPanel.SetDock(grid.Children[0], Dock.Top);
            grid.Children.Add(content);
            panel.Child = grid;
            return panel;
        }

        // Two equal star columns separated by a fixed 14-unit gap, with the corner editor in
        // column 0 and the result in column 2.
        var panels = new Grid();
        panels.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        panels.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new(14) });
        panels.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        content.Children.Add(panels);

        panels.Children.Add(Pane(
            "원본 · 1→2→3→4 모서리를 끌어 맞추세요",
            this.corners));
        const string resultTitle = "보정 결과 · 미리보기";
        var stage = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xEE, 0xEA))
        };
        stage.Child = this.result;
        var resultPane = Pane(resultTitle, stage);
        Grid.SetColumn(resultPane, 2);
        panels.Children.Add(resultPane);

        this.corners.Changed += QueuePreview;
        this.mode.SelectionChanged += (_, _) =>
        {
            UpdateHelp();
            QueuePreview();
        };
        Loaded += (_, _) => QueuePreview();
        // Sets closed before cancelling so that background continuations see the flag and leave
        // the UI alone.
        Closed += (_, _) =>
        {
            this.closed = true;
            this.previewCancel?.Cancel();
            this.applyCancel?.Cancel();
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        };
        // The theme is applied once the native window handle exists.
        SourceInitialized += (_, _) => Interop.ShellInterop.ApplyWindowTheme(this);
        UpdateHelp();
    }

    private void UpdateHelp()
    {
        this.help.Text = RectifyMode
            ? "사진 속 문서의 네 꼭짓점을 드래그해 경계에 맞추세요. 선택한 사다리꼴을 반듯한 직사각형으로 펼칩니다."
            : "이미지의 네 모서리를 원하는 위치로 끌어 모양을 바꾸세요. 바깥 영역은 투명하게 남습니다.";
    }

    public void SetCorners(IReadOnlyList<System.Windows.Point> points)
    {
        this.corners.SetPoints(points);
    }

    public void SetWarpMode(bool warp)
    {
        this.mode.SelectedIndex = warp ? 1 : 0;
    }

    public Task WaitForPreviewAsync() => this.previewTask;

    private void QueuePreview()
    {
        // Requests are ignored while a full-resolution apply runs or after the window has closed.
        if (this.closed || this.applying) return;
        this.generation++;
        PreviewReady = false;
        // Invalid corners disable apply, mark the editor invalid and show the reason. They also
        // drop any pending request, so a running loop exits after its current pass.
        var valid = PerspectiveTransform.IsConvexQuad(
            this.corners.Points,
            this.source.PixelWidth,
            this.source.PixelHeight,
            out var validationError);
        this.apply.IsEnabled = valid;
        this.corners.Valid = valid;
        if (!valid)
        {
            this.previewPending = false;
            this.status.Text = validationError;
            return;
        }
        this.status.Text = "모서리를 드래그하면 보정 결과를 미리 보여 줍니다.";
        this.previewPending = true;
        // If a loop is already running, the pending flag is enough because that loop will pick up
        // the latest corners; otherwise a new loop starts with its own cancellation source.
        if (this.previewRunning) return;
        this.previewRunning = true;
        var cancellation = new CancellationTokenSource();
        this.previewCancel = cancellation;
        this.previewTask = RefreshPreviewAsync(cancellation);
    }

    private async Task RefreshPreviewAsync(CancellationTokenSource cancellation)
    {
        try
        {
            // Each pass clears the pending flag and then waits 50 ms, so drags arriving within
            // that delay merge into a single render of the latest points.
            while (this.previewPending && !cancellation.IsCancellationRequested)
            {
                this.previewPending = false;
                await Task.Delay(50, cancellation.Token);
                // Corners and mode are captured once so the render and the later staleness check
                // compare against the same inputs.
                var points = this.corners.Points;
                var rectify = RectifyMode;
                if (PerspectiveTransform.IsConvexQuad(
                        points,
                        this.source.PixelWidth,
                        this.source.PixelHeight,
                        out var _))
                {
                    // Scaling by (n − 1) ratios maps the first and last source pixels onto the
                    // first and last preview pixels. For example, with a source 2400 px wide and a
                    // preview 1200 px wide, x = 2399 becomes 2399 × 1199 / 2399 = 1199.
                    var scaled = points.Select(p => new System.Windows.Point(
                        p.X * (this.previewSource.PixelWidth - 1) /
                            (this.source.PixelWidth - 1),
                        p.Y * (this.previewSource.PixelHeight - 1) /
                            (this.source.PixelHeight - 1))).ToArray();
                    var preview = await Task.Run(() => rectify
                        ? PerspectiveTransform.Rectify(
                            this.previewSource,
                            scaled,
                            cancellation.Token,
                            520)
                        : PerspectiveTransform.Warp(
                            this.previewSource,
                            scaled,
                            cancellation.Token,
                            520),
                        cancellation.Token);
                    // A result that finishes after close or cancellation is dropped without
                    // touching any control.
                    if (this.closed || cancellation.IsCancellationRequested)
                        return;
                    // The result is shown only if the mode is unchanged and the corners are still
                    // valid. If the mode changed, QueuePreview has already set pending, so the
                    // loop renders again.
                    if (rectify == RectifyMode &&
                        PerspectiveTransform.IsConvexQuad(
                            this.corners.Points,
                            this.source.PixelWidth,
                            this.source.PixelHeight,
                            out _))
                    {
                        this.result.Source = preview;
                        PreviewReady = true;
                        this.status.Text = "네 모서리를 조절한 뒤 ‘보정 적용’을 누르세요.";
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A render failure disables apply until the next successful queue re-enables it.
            if (!this.closed)
            {
                this.status.Text = ex.Message;
                this.apply.IsEnabled = false;
            }
        }
        finally
        {
            // previewCancel is cleared only if it still holds this loop's source, and the source
            // is then disposed.
            this.previewRunning = false;
            if (ReferenceEquals(this.previewCancel, cancellation))
                this.previewCancel = null;
            cancellation.Dispose();
        }
    }

    public async Task ApplyAsync()
    {
        // Guards against re-entry from a second Click while a render is running.
        if (this.applying) return;
        var points = this.corners.Points;
        // An invalid quad throws ArgumentException, and the Click handler shows its message in the
        // status line.
        if (!PerspectiveTransform.IsConvexQuad(
                points,
                this.source.PixelWidth,
                this.source.PixelHeight,
                out var validationError))
        {
            throw new ArgumentException(validationError);
        }
        var rectify = RectifyMode;
        // Cancels the preview loop, and the applying flag stops QueuePreview from starting another
        // loop.
        this.previewCancel?.Cancel();
        this.applying = true;
        // Corners, mode and buttons are locked so that nothing can change the captured points or
        // mode during the full-resolution render.
        this.corners.IsEnabled = this.mode.IsEnabled = this.reset.IsEnabled =
            this.apply.IsEnabled = false;
        this.progress.Visibility = Visibility.Visible;
        this.cancel.Content = "중단";
        this.status.Text = "전체 해상도로 보정 중입니다…";
        using var cancellation = new CancellationTokenSource();
        this.applyCancel = cancellation;
        try
        {
            // Renders the full source with the unscaled corner points.
            var result = await Task.Run(() => rectify
                ? PerspectiveTransform.Rectify(
                    this.source,
                    points,
                    cancellation.Token,
                    0)
                : PerspectiveTransform.Warp(
                    this.source,
                    points,
                    cancellation.Token,
                    0),
                cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // If the window has closed, the method returns without touching the document; in most
            // cases the cancellation check above has already thrown.
            if (this.closed) return;
            // An edit made to the document after the snapshot was exported would be overwritten,
            // so the apply is refused.
            if (this.document.Revision != this.sourceRevision)
            {
                throw new InvalidOperationException(
                    "이미지의 편집 내용이 바뀌었습니다. 보정 창을 다시 열어 주세요.");
            }
            this.document.Replace(result);
            Applied = true;
            Close();
        }
        finally
        {
            this.applyCancel = null;
            this.applying = false;
            // Controls and the cancel caption are restored only when the window is still open,
            // which is after a failure or a validation error.
            if (!this.closed)
            {
                this.corners.IsEnabled = this.mode.IsEnabled = this.reset.IsEnabled =
                    this.apply.IsEnabled = true;
                this.progress.Visibility = Visibility.Collapsed;
                this.cancel.Content = "취소";
            }
        }
    }
}
