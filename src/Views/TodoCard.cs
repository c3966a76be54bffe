/*
 * Renders a task as a card whose content is rebuilt from scratch whenever its DataContext changes.
 * The background comes from the task's "#RRGGBB" color, or from its priority when there is none.
 * TextInk then picks black or white text by the background's luminance, so custom colors stay
 * readable.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIExplorer.Services;

namespace AIExplorer.Views;

public sealed class TodoCard : Border
{
    public static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(36, 49, 58));
    /// <summary>
    /// Priority 2 gets the reddish tint, 0 the greenish one, and every other value, including
    /// out-of-range ones, the amber one; each call makes a new brush.
    /// </summary>
    public static Brush Fill(int priority) => new SolidColorBrush(
        priority == 2 ? Color.FromRgb(255, 239, 239) :
        priority == 0 ? Color.FromRgb(236, 248, 240) :
        Color.FromRgb(255, 245, 231));

    public TodoCard()
    {
        CornerRadius = new CornerRadius(7);
        Padding = new Thickness(12);
        Margin = new Thickness(1);
        DataContextChanged += (_, _) => Build213();
    }

    void Build213()
    {
        // Any DataContext that is not a task empties the card.
        if (DataContext is not TodoItem task) { Child = null; return; }
        var fill = GetColor(task);
        Background = new SolidColorBrush(fill);
        var ink = TextInk(fill);
        BorderBrush = new SolidColorBrush(task.Priority == 2
            ? Color.FromRgb(204, 91, 91) : task.Priority == 0
                ? Color.FromRgb(83, 146, 105) : Color.FromRgb(195, 141, 64));
        BorderThickness = new Thickness(4, 0, 0, 0);
        Opacity = task.Completed ? .82 : 1;
        var stack = new StackPanel();
        Child = stack;
        stack.Children.Add(new TextBlock { Text = task.Title, Foreground = ink, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MaxHeight = 44, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = task.Title });
        if (!task.IsPosting) stack.Children.Add(new TextBlock { Text = $"{task.PriorityText}  ·  {task.PeriodText}", Foreground = ink, FontSize = 11, Margin = new Thickness(0, 8, 0, 4) });
        if (task.Notes.Length > 0) stack.Children.Add(new TextBlock { Text = task.Notes, TextWrapping = TextWrapping.Wrap, MaxHeight = 42, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = ink, Opacity = .9 });
        if (task.Tags.Count > 0) stack.Children.Add(new TextBlock { Text = string.Join("  ", task.Tags.Select(tag => "#" + tag)), Foreground = ink, FontSize = 11, Margin = new Thickness(0, 7, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        // The line appears when either count is nonzero, and it reports both counts together.
        if (task.Files.Count + task.Images213.Count > 0) stack.Children.Add(new TextBlock { Text = $"파일 {task.Files.Count}  ·  이미지 {task.Images213.Count}", Foreground = ink, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) });
    }

    internal static Color GetColor(TodoItem task)
    {
        var code = task.CardColor;
        // Only the exact form "#RRGGBB" is used: "#3A7BD5" parses to 0x3A7BD5, and the shifts give
        // R 0x3A, G 0x7B, B 0xD5; short or alpha forms fall back to the priority fill.
        if (code is { Length: 7 } && code[0] == '#' && uint.TryParse(code.AsSpan(1), NumberStyles.HexNumber, null, out var argb))
            return Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        return ((SolidColorBrush)Fill(task.Priority)).Color;
    }

    internal static Brush TextInk(Color fill)
    {
        double Linear(byte channel)
        {
            double value = channel / 255.0;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        // Relative luminance is computed from linearized sRGB channels. 0.179 is about where black
        // and white text give equal contrast, so the amber fill (255, 245, 231), at roughly 0.92,
        // gets black, and navy (0, 0, 128), at about 0.016, gets white.
        var luminance = 0.2126 * Linear(fill.R) + 0.7152 * Linear(fill.G) + 0.0722 * Linear(fill.B);
        return luminance <= 0.179 ? Brushes.White : Brushes.Black;
    }
}
