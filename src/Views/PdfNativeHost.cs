/*
 * Reads monitor, work-area, window, client and DWM frame rectangles in physical pixels through
 * Win32 and GDI calls, and converts them into WPF values. A maximized window is clipped by giving
 * it a window region equal to the work area. The painted frame is read from that region first, and
 * from the DWM frame bounds when no region is set. ContentInsets turns the pixel overhang of a
 * client area past the work area into device-independent padding. Monitor lookup and enumeration
 * both go through Read, which drops monitors whose info cannot be fetched.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AIExplorer.Views;

public sealed record MonitorBounds(nint Handle,Rect Monitor,Rect Work);

public static class MaximizeBounds211
{
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint window,uint flags);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern bool GetMonitorInfo(nint monitor,ref MonitorInfo info);
    [DllImport("user32.dll")] internal static extern bool IsZoomed(nint window);
    [DllImport("user32.dll")] internal static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint window,out NativeRect rectangle);
    [DllImport("user32.dll")] internal static extern bool SetWindowPos(nint window,nint after,int x,int y,int width,int height,uint flags);
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint dc,nint clip,MonitorProc callback,nint data);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint window,out NativeRect rectangle);
    [DllImport("user32.dll")] static extern bool ClientToScreen(nint window,ref NativePoint point);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint window,int attribute,out NativeRect rectangle,int bytes);
    [DllImport("gdi32.dll")] static extern nint CreateRectRgn(int left,int top,int right,int bottom);
    [DllImport("gdi32.dll")] static extern int GetRgnBox(nint region,out NativeRect rectangle);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint region);
    [DllImport("user32.dll")] static extern int GetWindowRgn(nint window,nint region);
    [DllImport("user32.dll")] static extern int SetWindowRgn(nint window,nint region,bool redraw);
    private delegate bool MonitorProc(nint monitor,nint dc,nint rect,nint data);
    [StructLayout(LayoutKind.Sequential)] internal struct NativePoint{public int X,Y;}
    /// <summary>
    /// Value clamps width and height to at least 1, so a zero-size or inverted native rectangle
    /// yields a 1 by 1 Rect rather than Rect.Empty.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct NativeRect{public int Left,Top,Right,Bottom;public Rect Value=>new(Left,Top,Math.Max(1,Right-Left),Math.Max(1,Bottom-Top));}
    [StructLayout(LayoutKind.Sequential)] internal struct MonitorInfo{public int Size;public NativeRect Monitor;public NativeRect Work;public uint Flags;}
    [StructLayout(LayoutKind.Sequential)] internal struct MinMaxInfo{public NativePoint Reserved,MaxSize,MaxPosition,MinTrackSize,MaxTrackSize;}

    /// <summary>
    /// Size comes from GetClientRect, whose origin is the client corner, and position from mapping
    /// client point (0,0) to the screen; either call failing gives Rect.Empty.
    /// </summary>
    public static Rect ClientPixels(nint window)
    {
        if(!GetClientRect(window,out var rectangle))return Rect.Empty;
        var point=new NativePoint();
        if(!ClientToScreen(window,ref point))return Rect.Empty;
        return new(point.X,point.Y,rectangle.Right-rectangle.Left,rectangle.Bottom-rectangle.Top);
    }

    public static Rect VisibleFramePixels(nint window)
    {
        const int ExtendedFrameBounds=9;
        // A nonzero HRESULT means the attribute could not be read and yields Rect.Empty.
        return DwmGetWindowAttribute(window,ExtendedFrameBounds,out var rectangle,Marshal.SizeOf<NativeRect>())==0
            ? rectangle.Value : Rect.Empty;
    }

    public static Thickness ContentInsets(Rect client,Rect work,double dpi)
    {
        if(client.IsEmpty||work.IsEmpty||dpi<=0)throw new ArgumentException("창 영역을 확인할 수 없습니다.");
        // At 96 DPI one pixel is one device-independent unit; a client left edge at -8 with work
        // left 0 at 144 DPI gives scale 1.5 and a left inset of about 5.33, and edges inside the
        // work area give 0.
        var scale=dpi/96.0;
        return new(Math.Max(0,work.Left-client.Left)/scale,Math.Max(0,work.Top-client.Top)/scale,
            Math.Max(0,client.Right-work.Right)/scale,Math.Max(0,client.Bottom-work.Bottom)/scale);
    }

    static Rect RegionPixels(nint window)
    {
        // The empty region is only a buffer that GetWindowRgn fills, so finally deletes it on
        // every path.
        var region=CreateRectRgn(0,0,0,0);
        try
        {
            // Zero means no region is set or the call failed, which makes PaintedFramePixels fall
            // back to the DWM frame.
            if(GetWindowRgn(window,region)==0)return Rect.Empty;
            GetRgnBox(region,out var outer);
            // The region box is relative to the window's top-left corner, so it is offset by the
            // window rectangle to get screen pixels.
            return GetWindowRect(window,out var client)
                ? new Rect(client.Left+outer.Left,client.Top+outer.Top,Math.Max(0,outer.Right-outer.Left),Math.Max(0,outer.Bottom-outer.Top))
                : Rect.Empty;
        }
        finally{DeleteObject(region);}
    }

    public static Rect PaintedFramePixels(nint window)
    {
        var clipped=RegionPixels(window);return clipped.IsEmpty?VisibleFramePixels(window):clipped;
    }

    internal static void ClipMaximizedFrame(nint window,Rect work)
    {
        if(RegionPixels(window)==work||!GetWindowRect(window,out var client))return;
        // Work-area screen pixels are shifted into window-relative coordinates, which window
        // regions use.
        var region=CreateRectRgn((int)work.Left-client.Left,(int)work.Top-client.Top,(int)work.Right-client.Left,(int)work.Bottom-client.Top);
        // After a successful SetWindowRgn the system owns the region, so it is deleted only when
        // the call fails.
        if(SetWindowRgn(window,region,true)==0)DeleteObject(region);
    }

    /// <summary>作業領域をモニター左上からの相対座標へ変換する。</summary>
    public static (Point Position,Size Size) Calculate(Rect monitor,Rect work) =>
        monitor.IsEmpty||work.IsEmpty||work.Width<=0||work.Height<=0||!monitor.Contains(work)
            ? throw new ArgumentException("모니터 작업 영역이 올바르지 않습니다.")
            : (new(work.Left-monitor.Left,work.Top-monitor.Top),new(work.Width,work.Height));

    static MonitorBounds? Read(nint handle)
    {
        // Size must be set before the call so the API knows which structure it fills.
        var info=new MonitorInfo{Size=Marshal.SizeOf<MonitorInfo>()};
        return handle!=0 && GetMonitorInfo(handle,ref info) ? new(handle,info.Monitor.Value,info.Work.Value) : null;
    }
    public static MonitorBounds? ForWindow(nint window) => Read(MonitorFromWindow(window,2));
    public static List<MonitorBounds> Monitors()
    {
        var result=new List<MonitorBounds>();
        // Returning true keeps the enumeration going, and the list is filled before
        // EnumDisplayMonitors returns.
        EnumDisplayMonitors(0,0,(monitor,_,_,_)=>
        {if(Read(monitor) is {} value)result.Add(value);return true;},0);
        return result;
    }
    public static Rect WindowPixels(Window window)=>GetWindowRect(new WindowInteropHelper(window).Handle,out var value)?value.Value:Rect.Empty;
}
