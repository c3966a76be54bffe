/*
 * Chooses, from the command-line arguments, which single mode the process runs in, and ends the
 * process with an exit code in every mode except the normal interactive session. Utility modes
 * that need no profile run first: restoring the default file manager, the profile backup and
 * maintenance workers, and icon export and packaging. Next, AppServices is built over either the
 * real profile root or a fresh temporary one, and the AI connection check and the non-UI
 * self-tests run. UI self-tests first create and show the main window, then hand it to the
 * matching NativeTests routine. Depending on the mode, errors go to a JSON result file, a temp
 * error file or a message box.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using AIExplorer.Interop;
using AIExplorer.Tests;
using AIExplorer.Services;

namespace AIExplorer;

public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnStartup, just before the modes that depend on services. It stays null
    /// when an earlier utility mode ends startup, which is why OnExit disposes it with a
    /// null-conditional call.
    /// </summary>
    public static AppServices Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // True when any argument starts with "--" and ends with "-test", so "--tabs-test" and
        // "--self-test" both count. It selects a throwaway profile folder, stops the window from
        // taking focus, and sends unhandled UI exceptions to a temp file instead of a message box.
        bool testMode = e.Args.Any(x => x.StartsWith("--") && x.EndsWith("-test"));
        base.OnStartup(e);

        // Called before any argument is dispatched, so it applies to the utility modes as well as
        // the interactive window.
        Views.PopupPresentation.Initialize();

        // Without this provider, .NET offers only a few built-in encodings through
        // Encoding.GetEncoding; registering it makes the legacy code-page encodings available to
        // every mode below.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Covers exceptions raised on the UI thread outside the try block below, such as those
        // from window event handlers. In test mode it writes the full exception text to the temp
        // error file and exits with code 1. Otherwise it shows only the message and marks the
        // exception handled, so the app keeps running.
        DispatcherUnhandledException += (s, args) =>
        {
            if (testMode)
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "AIExplorer-native-test-error.txt"), args.Exception.ToString());
                args.Handled = true;
                Shutdown(1);
                return;
            }

            MessageBox.Show(args.Exception.Message, "AI탐색기", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        try
        {
            // Needs exactly this one argument. Disable runs inside WithLock, and its result maps
            // to exit code 0 on success and 2 otherwise.
            if (e.Args.Length == 1 && e.Args[0] == "--restore-default-explorer")
            {
                bool restored = DefaultExplorerRuntime.WithLock(() =>
                    DefaultExplorerRuntime.Create().Disable());
                Shutdown(restored ? 0 : 2);
                return;
            }

            // A true result ends startup with the exit code from the out parameter; false falls
            // through to the next check. Because these checks come first, they take priority over
            // every flag tested later.
            if (NativeTests.TryRunProfileBackupWorker(e.Args, out int profileBackupWorkerExitCode))
            {
                Shutdown(profileBackupWorkerExitCode);
                return;
            }
            if (ProfileMaintenance.TryRun(e.Args, out int profileMaintenanceExitCode))
            {
                Shutdown(profileMaintenanceExitCode);
                return;
            }

            // Saves the shell's 256-pixel thumbnail of an empty temp folder as a reference image.
            // For "out\folder.png", the full path is split into directory "...\out" and base name
            // "folder", and "png" is passed separately, so any extension the caller gives is
            // replaced. A result that is not a BitmapSource throws IOException, which the catch
            // below handles.
            if (e.Args.Length == 2 && e.Args[0] == "--export-folder-reference")
            {
                // The folder is created if missing and reused on later runs; nothing here deletes
                // it.
                string source = Path.Combine(Path.GetTempPath(), "AIExplorerFolderIconReference");
                Directory.CreateDirectory(source);
                System.Windows.Media.Imaging.BitmapSource image = ShellInterop.Thumbnail(source, 256) as System.Windows.Media.Imaging.BitmapSource
                    ?? throw new System.IO.IOException("폴더 아이콘 없음");
                string output = Path.GetFullPath(e.Args[1]);
                AIExplorer.Views.CaptureService.Save(image, Path.GetDirectoryName(output)!, Path.GetFileNameWithoutExtension(output), "png", false);
                Shutdown(0);
                return;
            }
            // Needs exactly three arguments and passes the second and third to
            // AppIconAssets.Package unchanged.
            if (e.Args.Length == 3 && e.Args[0] == "--package-app-icon")
            {
                AppIconAssets.Package(e.Args[1], e.Args[2]);
                Shutdown(0);
                return;
            }
            // Each test run gets its own profile folder under temp, named from a
            // millisecond-precision local timestamp plus the process id, so back-to-back or
            // parallel runs never share profile state.
            string profileRoot = testMode
                ? Path.Combine(Path.GetTempPath(), "AIExplorerNativeTests", DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "-" + Environment.ProcessId)
                : ProfilePersistence.DefaultRoot;
            Services = new AppServices(profileRoot);
            // Writes a JSON summary to the path in the second argument. It records whether
            // credentials are configured, the selected model and whether the connection lists it,
            // whether the organization and project are non-empty (their values are not written),
            // and how many models were returned. A failure reaches the catch, which writes
            // ok=false with the message and exits with 2.
            if (e.Args.Length == 2 && e.Args[0] == "--verify-ai-connection")
            {
                AiConnection connection = await Services.Ai.RefreshConnectionAsync();
                File.WriteAllText(e.Args[1], JsonSerializer.Serialize(new
                {
                    ok = true,
                    configured = Services.Credentials.IsConfigured,
                    model = Services.Settings.Model,
                    modelAvailable = connection.Models.Contains(Services.Settings.Model),
                    hasOrganization = connection.Organization.Length > 0,
                    hasProject = connection.Project.Length > 0,
                    models = connection.Models.Count
                }));
                Shutdown(0);
                return;
            }

            // Non-UI suites run before any window exists. Flags are matched anywhere in the
            // argument list, and when several are given only the first match in this sequence
            // runs.
            if (e.Args.Any(x => x == "--self-test"))
            {
                await NativeTests.RunAsync(Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--profile-backups-test"))
            {
                await NativeTests.RunProfileBackupsAsync(Services);
                Shutdown(0);
                return;
            }

            // The start location comes from DefaultExplorerRuntime.InitialLocation applied to
            // the whole argument array. Testing and ShowActivated must be set before Show, and the
            // assignment to MainWindow makes this the application's main window.
            MainWindow window = new(Services, DefaultExplorerRuntime.InitialLocation(e.Args));
            window.Testing = testMode;
            window.ShowActivated = !testMode;
            MainWindow = window;
            window.Show();

            // Every UI suite below receives the already shown window. The first matching flag
            // runs, and completion exits with 0; an exception from a suite reaches the catch and
            // exits with 1.
            if (e.Args.Any(x => x == "--stability213-test"))
            {
                await NativeTests.RunStabilityAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--update215-test"))
            {
                await NativeTests.RunUpdateAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--todo214-test"))
            {
                await NativeTests.RunTodo214Async(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--todo213-test"))
            {
                await NativeTests.RunTodo213Async(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--merge213-test"))
            {
                await NativeTests.RunMergeAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--capture212-test"))
            {
                await NativeTests.RunCaptureQuickAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--columns211-test"))
            {
                await NativeTests.RunColumnsAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--file-tooltip211-test"))
            {
                await NativeTests.RunFileTooltipAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--search-exit211-test"))
            {
                await NativeTests.RunSearchExitAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--maximize211-test"))
            {
                await NativeTests.RunMaximizeAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--release211-test"))
            {
                await NativeTests.RunRelease211Async(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--rename-integrity-test"))
            {
                await NativeTests.RunRenameIntegrityUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--command-icons-test"))
            {
                await NativeTests.RunCommandIconsUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--release028-test"))
            {
                await NativeTests.RunRelease028Async(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--capture-test"))
            {
                await NativeTests.RunCaptureClipboardUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--open-test"))
            {
                await NativeTests.RunFileOpeningUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--shapes-test"))
            {
                await NativeTests.RunCaptureShapesUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--perspective-test"))
            {
                await NativeTests.RunPerspectiveUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--image-test"))
            {
                await NativeTests.RunImageEditingUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--video-test"))
            {
                await NativeTests.RunVideoPreviewUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--api-error-test"))
            {
                await NativeTests.RunApiErrorsUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--archive-ui-test"))
            {
                await NativeTests.RunArchiveCommandsUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--folder-index-test"))
            {
                await NativeTests.RunFolderIndexUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--archive-operations-test"))
            {
                await NativeTests.RunArchiveOperationsUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--archive-test"))
            {
                await NativeTests.RunArchivePreviewUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--html-test"))
            {
                await NativeTests.RunHtmlScriptsUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--rename-test"))
            {
                await NativeTests.RunRenameUiAsync(window, Services);
                Shutdown(0);
                return;
            }
            if (e.Args.Any(x => x == "--window-test"))
            {
                await NativeTests.RunWindowLifecycleAsync(window, Services);
                Shutdown(0);
                return;
            }
            // A test-style argument that gets this far matched no mode. The throw routes it to the
            // catch, which records the error in the temp file and exits with 1.
            if (testMode)
            {
                throw new ArgumentException("지원하지 않는 검증 명령입니다.");
            }
            window = null!;
        }
        catch (Exception ex)
        {
            // Failures are reported by mode. The AI check writes failure JSON and exits with 2.
            // Any argument starting with "--" and ending in "test" sends the full exception text
            // to the temp error file with exit code 1. Otherwise a message box appears, then the
            // app exits with 1.
            if (e.Args.Length == 2 && e.Args[0] == "--verify-ai-connection")
            {
                File.WriteAllText(e.Args[1], JsonSerializer.Serialize(new { ok = false, error = ex.Message }));
                Shutdown(2);
                return;
            }
            if (e.Args.Any(x => x.StartsWith("--") && x.EndsWith("test")))
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "AIExplorer-native-test-error.txt"), ex.ToString());
                Shutdown(1);
                return;
            }

            MessageBox.Show(ex.Message, "AI탐색기 실행 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Services is still null if startup ended in a utility mode before it was assigned or if the
    /// AppServices constructor threw; the null-conditional call skips disposal in those cases.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        Services?.Dispose();
        base.OnExit(e);
    }
}
