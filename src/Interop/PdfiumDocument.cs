/*
 * Wraps PDFium to open a PDF held fully in memory and answer page-size, text and rendering queries
 * against it. The constructor reads the file, pins the bytes and opens a native document handle.
 * Every later call loads the page it needs, uses it and closes it again before returning. All
 * instances share one static lock, so no two PDFium calls ever run at once. Render returns a
 * frozen BGRA bitmap with per-character boxes and link areas, all in device-independent units, and
 * Dispose closes the handle and unpins the buffer.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIExplorer.Interop;
public sealed class PdfiumDocument : IDisposable
{
    /// <summary>
    /// Static so that one lock serializes PDFium calls across every open document, not just within
    /// one instance.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Guarded by Sync, so FPDF_InitLibrary runs once per process even when documents open on
    /// several threads.
    /// </summary>
    private static bool initialized;
    private IntPtr document;
    /// <summary>
    /// The file bytes must stay at a fixed address for as long as the document is open, because
    /// PDFium reads from this buffer instead of copying it.
    /// </summary>
    private GCHandle pinned;

    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_InitLibrary();
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, nuint size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint FPDF_GetLastError();
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_CloseDocument(IntPtr doc);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDF_GetPageCount(IntPtr doc);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDF_LoadPage(IntPtr doc, int page);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_ClosePage(IntPtr page);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern double FPDF_GetPageWidth(IntPtr page);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern double FPDF_GetPageHeight(IntPtr page);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDFText_LoadPage(IntPtr page);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern void FPDFText_ClosePage(IntPtr text);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFText_CountChars(IntPtr text);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint FPDFText_GetUnicode(IntPtr text, int index);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFText_GetText(IntPtr text, int start, int count, [Out] ushort[] buffer);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFText_GetCharBox(IntPtr text, int index, out double left, out double right, out double bottom, out double top);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDF_PageToDevice(IntPtr page, int x, int y, int w, int h, int rotation, double pageX, double pageY, out int deviceX, out int deviceY);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFLink_Enumerate(IntPtr page, ref int position, out IntPtr link);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFLink_GetAnnotRect(IntPtr link, out LinkRectangle rect);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDFLink_GetDest(IntPtr doc, IntPtr link);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFDest_GetDestPageIndex(IntPtr doc, IntPtr destination);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr FPDFLink_GetAction(IntPtr link);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint FPDFAction_GetType(IntPtr action);
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint FPDFAction_GetURIPath(IntPtr doc, IntPtr action, [Out] byte[]? buffer, uint size);

    public int PageCount { get; }
    public string Path { get; }
    /// <summary>
    /// The static constructor runs before any instance is created, so the resolver is installed
    /// before the first pdfium call is made here.
    /// </summary>
    static PdfiumDocument() { NativeAssets.InstallResolver(); }
    public PdfiumDocument(string path, string? password = null)
    {
        Path = path;
        var info = new FileInfo(path);
        // The size is checked from file metadata before reading, so an oversized file is never
        // loaded into memory.
        if (info.Length > 128 * 1024 * 1024) throw new InvalidDataException("PDF 내장 보기는 파일당 128MB까지 지원합니다.");
        var data = File.ReadAllBytes(path);
        lock (Sync)
        {
            if (!initialized) { FPDF_InitLibrary(); initialized = true; }
            pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            document = FPDF_LoadMemDocument64(pinned.AddrOfPinnedObject(), (nuint)data.LongLength, password);
            if (document == IntPtr.Zero)
            {
                uint error = FPDF_GetLastError();
                // On failure the buffer is unpinned at once, because Dispose is never reached for
                // an object whose constructor threw.
                pinned.Free();
                throw new PdfOpenException(error);
            }
            PageCount = FPDF_GetPageCount(document);
        }
    }
    /// <summary>
    /// Returns the unrotated page size in PDF units. Unlike Text, it throws when the page cannot be
    /// loaded.
    /// </summary>
    public (double Width, double Height) Size(int page)
    {
        lock (Sync)
        {
            Ensure();
            var target = FPDF_LoadPage(document, page);
            if (target == IntPtr.Zero) throw new InvalidDataException("PDF 페이지를 읽지 못했습니다.");
            try { return (FPDF_GetPageWidth(target), FPDF_GetPageHeight(target)); }
            finally { FPDF_ClosePage(target); }
        }
    }
    /// <summary>
    /// Returns an empty string when the page or its text layer cannot be loaded.
    /// </summary>
    public string Text(int page)
    {
        lock (Sync)
        {
            Ensure();
            var target = FPDF_LoadPage(document, page);
            if (target == IntPtr.Zero) return "";
            try
            {
                var text = FPDFText_LoadPage(target);
                if (text == IntPtr.Zero) return "";
                try
                {
                    int count = FPDFText_CountChars(text);
                    if (count > 2_000_000) throw new InvalidDataException("한 페이지의 본문이 너무 깁니다.");
                    // The buffer holds UTF-16 code units and leaves room for the terminating null
                    // that PDFium writes.
                    var buffer = new ushort[count * 2 + 2];
                    int written = FPDFText_GetText(text, 0, count, buffer);
                    // The count PDFium returns includes the terminator, so written - 1 drops it.
                    // For example, "Hi" gives 3, so 2 code units (4 bytes) are decoded.
                    return written <= 0 ? "" : Encoding.Unicode.GetString(MemoryMarshal.AsBytes(buffer.AsSpan(0, written - 1)));
                }
                finally { FPDFText_ClosePage(text); }
            }
            finally { FPDF_ClosePage(target); }
        }
    }
    /// <summary>
    /// The dpi argument scales pixels per DIP. The bitmap is tagged at 96 * dpi, so it displays at
    /// widthDip wide whatever the scale.
    /// </summary>
    public PdfPageImage Render(int page, double widthDip, int rotation, double dpi = 1)
    {
        lock (Sync)
        {
            Ensure();
            var target = FPDF_LoadPage(document, page);
            if (target == IntPtr.Zero) throw new InvalidDataException("PDF 페이지를 읽지 못했습니다.");
            IntPtr bitmap = IntPtr.Zero;
            IntPtr text = IntPtr.Zero;
            try
            {
                double sourceWidth = FPDF_GetPageWidth(target);
                double sourceHeight = FPDF_GetPageHeight(target);
                // An odd rotation (quarter turns) swaps the page axes. For example, a 612x792 page
                // at rotation 1 is treated as 792x612.
                if ((rotation % 2) != 0) (sourceWidth, sourceHeight) = (sourceHeight, sourceWidth);
                double heightDip = widthDip * sourceHeight / sourceWidth;
                int width = Math.Clamp((int)Math.Ceiling(widthDip * dpi), 1, 14_000);
                // Continuing that example with widthDip 800 and dpi 1.5: heightDip is 618.18,
                // width is 1200 and height is ceil(927.27) = 928. The result reports 800 by 618.67
                // DIPs.
                int height = Math.Clamp((int)Math.Ceiling(heightDip * dpi), 1, 18_000);
                // The pixel cap is tighter than the two clamps combined, so it is the real limit
                // on large zoom levels.
                if ((long)width * height > 48_000_000L) throw new InvalidOperationException("확대 배율이 너무 큽니다.");
                bitmap = FPDFBitmap_Create(width, height, 1);
                if (bitmap == IntPtr.Zero) throw new InvalidOperationException("PDF 이미지 메모리를 할당하지 못했습니다.");
                // The bitmap has an alpha channel, so it is filled with opaque white first.
                // Otherwise areas the page does not paint would come out transparent.
                FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(bitmap, target, 0, 0, width, height, rotation, 3);
                int stride = FPDFBitmap_GetStride(bitmap);
                var bytes = new byte[stride * height];
                // The pixels are copied into a managed array, so the native bitmap can be
                // destroyed in the finally block without affecting the image.
                Marshal.Copy(FPDFBitmap_GetBuffer(bitmap), bytes, 0, bytes.Length);
                var image = BitmapSource.Create(width, height, 96 * dpi, 96 * dpi, PixelFormats.Bgra32, null, bytes, stride);
                image.Freeze();
                var result = new PdfPageImage { Bitmap = image, Width = width / dpi, Height = height / dpi };
                text = FPDFText_LoadPage(target);
                if (text != IntPtr.Zero)
                {
                    // Character extraction stops at 100,000 characters, so Text on the result can
                    // be shorter than Text(page) returns.
                    int count = Math.Min(FPDFText_CountChars(text), 100_000);
                    var builder = new StringBuilder();
                    for (int i = 0; i < count; i++)
                    {
                        uint unicode = FPDFText_GetUnicode(text, i);
                        // Code points outside the Unicode range become an empty string but still
                        // get an entry, so Index keeps matching PDFium's character index.
                        string value = unicode is > 0 and <= 0x10ffff ? char.ConvertFromUtf32((int)unicode) : "";
                        builder.Append(value);
                        if (FPDFText_GetCharBox(text, i, out double left, out double right, out double bottom, out double top) != 0)
                        {
                            // Opposite corners are mapped separately because rotation can flip
                            // either axis. Taking Min and Abs on the next line normalizes the box,
                            // which is at least 1 pixel each way.
                            FPDF_PageToDevice(target, 0, 0, width, height, rotation, left, bottom, out int x1, out int y1);
                            FPDF_PageToDevice(target, 0, 0, width, height, rotation, right, top, out int x2, out int y2);
                            double l = Math.Min(x1, x2), t = Math.Min(y1, y2), w = Math.Max(1, Math.Abs(x2 - x1)), h = Math.Max(1, Math.Abs(y2 - y1));
                            // Device pixels are divided by dpi so the boxes share DIP units with
                            // the Width and Height reported on the result.
                            result.Characters.Add(new PdfCharacter { Index = i, Text = value, Bounds = new Rect(l / dpi, t / dpi, w / dpi, h / dpi) });
                        }
                        else result.Characters.Add(new PdfCharacter { Index = i, Text = value, Bounds = Rect.Empty });
                    }
                    result.Text = builder.ToString();
                }
                ReadLinks(target, width, height, rotation, dpi, result.Links);
                return result;
            }
            finally
            {
                // The text page is closed before its parent page, and cleanup runs on every exit
                // path, including the exceptions thrown above.
                if (text != IntPtr.Zero) FPDFText_ClosePage(text);
                if (bitmap != IntPtr.Zero) FPDFBitmap_Destroy(bitmap);
                FPDF_ClosePage(target);
            }
        }
    }
    /// <summary>
    /// Called under the lock by every public method, so any use after Dispose throws instead of
    /// passing a null handle to PDFium.
    /// </summary>
    private void Ensure() { if (document == IntPtr.Zero) throw new ObjectDisposedException(nameof(PdfiumDocument)); }
    /// <summary>
    /// Safe to call more than once: the handle is zeroed after closing, and the pin is freed only
    /// if it is still allocated.
    /// </summary>
    public void Dispose() { lock (Sync) { if (document != IntPtr.Zero) { FPDF_CloseDocument(document); document = IntPtr.Zero; } if (pinned.IsAllocated) pinned.Free(); } }
    [StructLayout(LayoutKind.Sequential)]
    private struct LinkRectangle { public float Left, Top, Right, Bottom; }

    /// <summary>
    /// Adds one PdfLink per usable link. A link that resolves to a page inside the document
    /// wins; otherwise only absolute http or https addresses are kept.
    /// </summary>
    private void ReadLinks(IntPtr page, int width, int height, int rotation, double dpi, List<PdfLink> links)
    {
        const int MaxLinksPerPage = 16_384;
        const uint MaxUriBytes = 16_384;
        const uint PdfiumActionUri = 3;
        int position = 0;
        // The counter bounds the loop even if the document contains an enormous number of links.
        // PDFium advances position itself on each call.
        for (int linkCount = 0; linkCount < MaxLinksPerPage; ++linkCount)
        {
            if (FPDFLink_Enumerate(page, ref position, out var link) == 0) break;
            if (FPDFLink_GetAnnotRect(link, out var native) == 0) continue;
            if (FPDF_PageToDevice(page, 0, 0, width, height, rotation, native.Left, native.Top, out int x1, out int y1) == 0) continue;
            if (FPDF_PageToDevice(page, 0, 0, width, height, rotation, native.Right, native.Bottom, out int x2, out int y2) == 0) continue;
            // A Rect built from two points orders the corners itself, so the rotation-flipped
            // coordinates need no sorting.
            var bounds = new Rect(new Point(x1 / dpi, y1 / dpi), new Point(x2 / dpi, y2 / dpi));
            var destination = FPDFLink_GetDest(document, link);
            int destinationPage = destination == IntPtr.Zero ? -1 : FPDFDest_GetDestPageIndex(document, destination);
            if (destinationPage >= 0 && destinationPage < PageCount)
            {
                links.Add(new PdfLink(bounds, null, destinationPage));
                continue;
            }
            var action = FPDFLink_GetAction(link);
            if (action == IntPtr.Zero || FPDFAction_GetType(action) != PdfiumActionUri) continue;
            // A first call with no buffer returns the needed size including the trailing null. A
            // size under 2 means the address is empty.
            uint byteCount = FPDFAction_GetURIPath(document, action, null, 0);
            if (byteCount < 2 || byteCount > MaxUriBytes) continue;
            var text = new byte[(int)byteCount];
            // The second call must report the same size, or the link is skipped rather than
            // decoding a partly filled buffer.
            if (FPDFAction_GetURIPath(document, action, text, byteCount) != byteCount) continue;
            // The trailing null is excluded before parsing, and relative or non-web addresses are
            // dropped.
            if (!Uri.TryCreate(Encoding.UTF8.GetString(text, 0, (int)byteCount - 1), UriKind.Absolute, out var address)
                || address.Scheme is not ("http" or "https")) continue;
            links.Add(new PdfLink(bounds, address, null));
        }
    }
}
/// <summary>
/// ReadLinks always sets exactly one of Address or Page and leaves the other null. Bounds are in
/// DIPs at the rendered scale and rotation.
/// </summary>
public sealed record PdfLink(Rect Bounds, Uri? Address, int? Page);
