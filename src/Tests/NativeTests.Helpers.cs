/*
 * Supplies shared helpers for other checks; the placement run that tested the placement
 * arithmetic, the progress popup of a moved owner and foreground requests now stands in
 * NativeTests.Unbuilt.cs, out of the build. The remaining helpers build simulated AI
 * error replies, fixture files, zip entries, PNG images, image hashes and key presses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIExplorer.Core;
using AIExplorer.Services;
using AIExplorer.Views;
using AIExplorer.Interop;

namespace AIExplorer.Tests;

public static partial class NativeTests
{


    internal static HttpResponseMessage Ai(int status, string code, string type, string message)
    {
        // Any integer becomes the status code, for example 401; the body is JSON of the form
        // {"error":{"code","type","message","param":"model"}}, and the caller owns disposal.
        return new HttpResponseMessage((HttpStatusCode)status)
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                error = new { code, type, message, param = "model" }
            }), Encoding.UTF8, "application/json")
        };
    }

    /// <summary>
    /// The status is always 429 (TooManyRequests) whatever code and type are passed.
    /// </summary>
    internal static async Task<AiRequestException> Error(string code, string type, string message, int? retry = null)
    {
        using var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests)
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                error = new { code, type, message }
            }), Encoding.UTF8, "application/json")
        };
        // A fixed request id header is always present, so error text that shows the id has a known
        // value.
        response.Headers.TryAddWithoutValidation("x-request-id", "req_ui_example_025");
        if (retry.HasValue)
        {
            // retry is sent as a delta in seconds, e.g. 30 gives "Retry-After: 30"; when it is
            // null the header is absent.
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(retry.Value));
        }
        // The exception is built and awaited before the using declaration disposes the response.
        return await AiRequestException.FromResponseAsync(response, "설정된 AI 모델 (모의 오류)", null, default);
    }

    private static FrameworkElement Visual(string id, IEnumerable<FrameworkElement> visuals)
    {
        // Single throws when no element or more than one element has the id.
        return visuals.Single(x => AutomationProperties.GetAutomationId(x) == id);
    }

    internal static Button ApiErrorButton(MainWindow window, string id)
    {
        // Returns the first visible button with the automation id among the preview's descendants,
        // or null.
        return ArchiveVisuals(window.DocumentPreview).OfType<Button>()
            .FirstOrDefault(button => AutomationProperties.GetAutomationId(button) == id && button.IsVisible);
    }

    internal static bool ApiErrorTextShown(MainWindow window, string text)
    {
        // The match is an ordinal, case-sensitive substring test over visible text blocks.
        return ArchiveVisuals(window.DocumentPreview).OfType<TextBlock>()
            .Any(element => element.IsVisible && element.Text.Contains(text, StringComparison.Ordinal));
    }

    private static void ZipText(ZipArchive archive, string name, string body)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.SmallestSize);
        // A fixed timestamp instead of the current time gives the entry the same metadata on every
        // run.
        entry.LastWriteTime = new DateTimeOffset(2026, 11, 13, 12, 0, 0, TimeSpan.Zero);
        // UTF8Encoding(false) writes no byte order mark, so the entry holds exactly the body's
        // UTF-8 bytes; disposing the writer closes the entry stream before another entry can be
        // created.
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(body);
    }

    internal static async Task WaitForCommand(Func<bool> condition)
    {
        // Polls every 20 ms up to 250 times, about five seconds, and stops as soon as the
        // condition holds.
        for (var i = 0; i < 250 && !condition(); i++)
        {
            await Task.Delay(20);
        }
        Assert(condition(), "화면 명령 완료 대기");
        await Settle();
    }

    internal static string WriteInDirectory(string directory, string name, string body)
    {
        // Creates the directory first; an existing file with the same name is overwritten.
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, body);
        return path;
    }

    internal static string WriteNested(string folder, string name, string content)
    {
        var path = Path.Combine(folder, name);
        // The parent is taken from the combined path, so name may contain subfolders such as
        // "a/b/c.txt".
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    internal static bool NoCopyLeftovers(string folder)
    {
        // Searches all subfolders for any file or folder whose name begins with .aiexplorer-copy-;
        // returns true only when none exist.
        return !Directory.GetFileSystemEntries(folder, ".aiexplorer-copy-*", SearchOption.AllDirectories).Any();
    }

    internal static string WriteText(string folder, string name, string text)
    {
        // The folder is not created here and must already exist.
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    internal static void PressEditorKey(TextBox editor, Key key)
    {
        // The preview key-down event is raised directly on the editor with the editor's
        // presentation source, bypassing real keyboard input.
        var args = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(editor), Environment.TickCount, key)
        {
            RoutedEvent = Keyboard.PreviewKeyDownEvent
        };
        editor.RaiseEvent(args);
        // Handled must be set by the editor's handler, otherwise the check fails.
        Assert(args.Handled, "이름 편집기가 Enter/Escape 처리");
    }

    internal static void WriteSamplePng(string path, int width, int height, Color color)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Fills the whole image with the colour, then draws a white block starting at 10 % and
            // 15 % of the size, covering 70 % by 55 %; for 100 by 80 that is (10, 12, 70, 44).
            context.DrawRectangle(new SolidColorBrush(color), null, new Rect(0, 0, width, height));
            context.DrawRectangle(Brushes.White, null, new Rect(width * 0.1, height * 0.15, width * 0.7, height * 0.55));
        }
        // Rendered at 96 DPI, so pixel size equals the given width and height.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    internal static string ImageDigest(Image image)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Drawing into a fixed 20 by 20 box makes the digest independent of the source image's
            // size.
            context.DrawImage(image.Source, new Rect(0, 0, 20, 20));
        }
        var snapshot = CaptureService.Snapshot(visual, 20, 20);
        // 20 × 20 pixels at 4 bytes each give 1600 bytes, and a row is 20 × 4 = 80 bytes, so the
        // copy assumes a 4-byte pixel format.
        var pixels = new byte[1600];
        snapshot.CopyPixels(pixels, 80, 0);
        // Equal rendered pixels give an equal uppercase hex SHA-256 string.
        return Convert.ToHexString(SHA256.HashData(pixels));
    }

    private static double CenterInGrid(FrameworkElement element, Visual grid)
    {
        // TransformToAncestor throws when grid is not an ancestor of the element; the result is
        // the vertical center in the grid's coordinates.
        var bounds = element.TransformToAncestor(grid).TransformBounds(new Rect(element.RenderSize));
        return bounds.Top + bounds.Height / 2;
    }

    private sealed partial class OrganizationMock : HttpMessageHandler
    {
        public bool InvalidPath;
    }
}
