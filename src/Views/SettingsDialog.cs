/*
 * Shows the settings window modally and reports whether the user saved.
 */
namespace AIExplorer.Views;

using AIExplorer.Services;

public static class SettingsDialog
{
    public static bool Show(System.Windows.Window owner,AppServices services)
    {
        var window=new SettingsWindow(owner,services);window.ShowDialog();
        return window.Saved;
    }
}
