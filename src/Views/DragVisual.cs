/*
 * Shows a borderless, transparent, always-on-top badge with a file icon, a name or item count, and
 * a line saying what the drop will do. The constructor builds the badge and hooks its native
 * window once the handle exists. During the drag, Follow is called to move the badge beside the
 * cursor and update the action line.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using AIExplorer.Core;

namespace AIExplorer.Views;

public sealed class DragVisual : Window
{
    private readonly TextBlock action = new() { FontSize = 11d, Foreground = System.Windows.Media.Brushes.DimGray };
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint h,
        nint after,
        int x,
        int y,
        int w,
        int height,
        uint flags);

    public DragVisual(FileEntry entry, int count)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        Width = 220; Height = 70; Opacity = .9;
        var panel = new DockPanel { Margin = new Thickness(10) };
        panel.Children.Add(new Image
        {
            Source = entry?.LargeImage,
            Width = 30,
            Height = 34,
            Margin = new Thickness(0, 0, 10, 0)
        });
        var stack = new StackPanel();
        panel.Children.Add(stack);
        // With zero or one item the badge shows the entry's name, or a fixed label when entry is
        // null. With a count of 3 the text is built from the number instead.
        stack.Children.Add(new TextBlock
        {
            Text = count <= 1 ? entry?.Name ?? "파일" : $"{count}개 항목",
            FontFamily = PopupPresentation.TextFont,
            FontSize = 12d,
            MaxWidth = 150d,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        stack.Children.Add(action);
        Content = new Border
        {
            Child = panel,
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = System.Windows.Media.Brushes.SeaGreen,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9)
        };
        SourceInitialized += (_, _) =>
        {
            var h = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            h.AddHook(Hook);
        };
    }

    private nint Hook(nint h, int message, nint w, nint l, ref bool handled)
    {
        // Message 0x0084 is answered with -1 and marked handled. Every other message returns zero
        // unhandled, so WPF still processes it normally.
        if (message == 0x0084)
        {
            handled = true;
            return new IntPtr(-1);
        }
        return IntPtr.Zero;
    }

    public void Follow(DragDropEffects effect)
    {
        CaptureWindows.GetCursorPos(out var p);
        // The badge's corner sits 18 pixels right of and 22 pixels below the cursor, so a cursor
        // at (100, 200) places it at (118, 222). Width and height are passed as zero.
        SetWindowPos(
            new WindowInteropHelper(this).Handle,
            IntPtr.Zero,
            p.X + 18,
            p.Y + 22,
            0,
            0,
            0x0011);
        // Move is tested first, so an effect carrying both Move and Copy shows the move label. An
        // effect with neither flag shows the hint text.
        action.Text = effect.HasFlag(DragDropEffects.Move)
            ? "이동"
            : effect.HasFlag(DragDropEffects.Copy)
                ? "＋ 복사"
                : "대상 폴더로 끌어 놓으세요";
    }
}
