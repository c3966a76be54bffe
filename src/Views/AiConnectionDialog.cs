/*
 * Opens the AI connection setup dialog at most once, both within this process through the current
 * field and across processes sharing the same data folder through a named mutex, and reports
 * whether the AI service is connected afterwards.
 */
namespace AIExplorer.Views;

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AIExplorer.Services;
using System.Windows;

public static class AiConnectionDialog
{
    private static Window? current;
    [DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern IntPtr FindWindow(string? kind,string title);
    [DllImport("user32.dll")]private static extern bool SetForegroundWindow(IntPtr handle);

    public static bool Show(Window owner,AppServices services)
    {
        services.Credentials.Refresh();
        if(current!=null)
        {
            current.Activate();
            return services.Ai.IsConnected;
        }
        // The lock name uses the first 24 hex digits of a SHA-256 of the upper-cased data root, so
        // paths that differ only in case share one lock.
        var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            services.DataRoot.ToUpperInvariant()))).Substring(0,24);
        using var gate=new Mutex(false,@"Local\AIExplorer.Connection211."+hash);
        var locked=false;
        try
        {
            // A zero timeout never blocks, and an abandoned mutex still grants ownership; if
            // another process holds it, that window is brought forward by title.
            try{locked=gate.WaitOne(0);}catch(AbandonedMutexException){locked=true;}
            if(!locked)
            {
                var existing=FindWindow(null,"AI 연결 설정");
                if(existing!=IntPtr.Zero)SetForegroundWindow(existing);
                return services.Ai.IsConnected;
            }
            var window=new ApiSetupDialog(owner,services);current=window;window.ShowDialog();
            services.Credentials.Refresh();
            return services.Ai.IsConnected;
        }
        finally
        {
            // Releases only a mutex acquired here, since releasing an unowned one throws.
            current=null;if(locked)gate.ReleaseMutex();
        }
    }
}
