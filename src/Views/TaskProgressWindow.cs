/*
 * A small owned window that shows one running job: what it is working on, a bar driven by bytes
 * when known and by item counts otherwise, and the counters the job reports. The stop button
 * cancels the job's token source. Closing the window only hides it while the job runs, so the host
 * can show it again; Finish closes it for good.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIExplorer.Core;

namespace AIExplorer.Views;

public sealed class TaskProgressWindow : Window
{
    readonly TextBlock current = new() { TextWrapping = TextWrapping.Wrap, MaxHeight = 54, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock counts = new() { Margin = new Thickness(0, 8, 0, 0), Opacity = .8 };
    readonly ProgressBar bar = new() { Height = 8, Margin = new Thickness(0, 10, 0, 0), IsIndeterminate = true };

    public bool Completed { get; private set; }
    public JobProgress CurrentProgress { get; private set; } = new();

    /// <summary>
    /// showPauseButton shows the stop button; without it the job cannot be stopped from here.
    /// </summary>
    public TaskProgressWindow(Window owner, string title, CancellationTokenSource cancel, bool showPauseButton = false)
    {
        Owner = owner; Title = title; Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = PopupPresentation.TextFont; FontSize = 12;
        SetResourceReference(BackgroundProperty, "ExplorerSurface"); SetResourceReference(ForegroundProperty, "ExplorerText");
        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        root.Children.Add(current); root.Children.Add(bar); root.Children.Add(counts);
        if (showPauseButton)
        {
            var stop = Dialogs.Button("중지", () => { try { cancel.Cancel(); } catch (ObjectDisposedException) { } });
            stop.HorizontalAlignment = HorizontalAlignment.Right; stop.Margin = new Thickness(0, 12, 0, 0);
            root.Children.Add(stop);
        }
        Content = root;
        current.Text = "준비 중…";
        SourceInitialized += (_, _) => Interop.ShellInterop.ApplyWindowTheme(this);
        // The owner closes its owned windows with it; one closed that way is never shown again.
        Closed += (_, _) => Completed = true;
    }

    /// <summary>
    /// One line for the footer: the counts or percentage done, then the item being worked on.
    /// </summary>
    public string StatusSummary
    {
        get
        {
            var p = CurrentProgress;
            var parts = new List<string>();
            if (p.Total > 0) parts.Add($"{p.Done:N0}/{p.Total:N0}개");
            else if (p.Done > 0) parts.Add($"{p.Done:N0}개");
            if (p.BytesTotal > 0) parts.Add($"{Math.Min(100, p.BytesDone * 100 / p.BytesTotal)}%");
            var item = p.Current.Split('\n')[0];
            if (item.Length > 0) parts.Add(Path.IsPathRooted(item) ? Path.GetFileName(item.TrimEnd('\\')) : item);
            return parts.Count == 0 ? Title + " 진행 중" : string.Join(" · ", parts);
        }
    }

    public void Update(JobProgress p)
    {
        CurrentProgress = p;
        current.Text = p.Current.Length > 0 ? p.Current : "진행 중…";
        bar.IsIndeterminate = p.Total <= 0 && p.BytesTotal <= 0;
        if (!bar.IsIndeterminate)
        {
            bar.Maximum = Math.Max(1, p.BytesTotal > 0 ? p.BytesTotal : p.Total);
            bar.Value = p.BytesTotal > 0 ? p.BytesDone : p.Done;
        }
        var text = new List<string>();
        if (p.Total > 0 || p.Done > 0) text.Add(p.Total > 0 ? $"{p.Done:N0} / {p.Total:N0}" : $"{p.Done:N0}개");
        if (p.BytesTotal > 0) text.Add($"{p.BytesDone / 1048576.0:N1} / {p.BytesTotal / 1048576.0:N1} MB");
        if (p.Ready > 0) text.Add($"완료 {p.Ready:N0}");
        if (p.Failed > 0) text.Add($"실패 {p.Failed:N0}");
        if (p.Unsupported > 0) text.Add($"미지원 {p.Unsupported:N0}");
        if (p.OnlineOnly > 0) text.Add($"온라인 전용 {p.OnlineOnly:N0}");
        counts.Text = string.Join(" · ", text);
    }

    public void Report(JobProgress p) => Update(p);

    /// <summary>
    /// Places the window at the owner's upper right, each further index one window lower, and
    /// shows it; over a minimized or hidden owner it goes to the screen's work area instead.
    /// </summary>
    public void ShowForOwner(int index = 0)
    {
        if (Completed) return;
        var area = SystemParameters.WorkArea;
        var visible = Owner is { IsVisible: true, WindowState: not WindowState.Minimized };
        var right = visible && Owner!.WindowState != WindowState.Maximized ? Owner.Left + Owner.ActualWidth : area.Right;
        var top = visible && Owner!.WindowState != WindowState.Maximized ? Owner.Top : area.Top;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = Math.Max(area.Left, right - Width - 24);
        Top = Math.Min(area.Bottom - 160, top + 90 + Math.Max(0, index) * 150);
        if (!IsVisible) Show();
    }

    public void Finish()
    {
        if (Completed) return;
        Completed = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // While the job runs the window is only hidden, since a closed window cannot be shown again.
        if (!Completed) { e.Cancel = true; Hide(); }
        base.OnClosing(e);
    }
}
