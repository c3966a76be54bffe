/*
 * Builds a window that loads up to 200 entries from a scope (either explicit selected files or a
 * folder listing) and shows the files as editable plan rows. It sends the chosen rows and the
 * option values to AiOrganizationService.PlanAsync, applies the edited plan through ApplyAsync,
 * and records each returned Operation so the whole run can be undone in reverse. The methods share
 * scope, files, plan, operations, one CancellationTokenSource and a busy flag, which Busy uses to
 * gate the buttons, grid editing and scope switching. LoadAsync must fill files before generating,
 * generating must set plan before apply is enabled, and undo is enabled only after operations have
 * been recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;

namespace AIExplorer.Views;

public sealed class AiOrganizationWindow : Window
{
    private readonly AppServices services;
    private readonly AiOrganizationService organizer;
    private readonly ComboBox scopePicker = new() { MinHeight = 34, DisplayMemberPath = nameof(AiOrganizationScope.Label), Margin = new(0, 5, 0, 10) };
    private readonly TextBlock scopeLabel = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 7, 0, 12) };
    /// <summary>
    /// Replaced when the picker changes. rootPath reads through it, so every later call uses the
    /// current scope's folder.
    /// </summary>
    private AiOrganizationScope scope;
    private string rootPath => scope.Folder;
    private readonly DataGrid grid = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, EnableRowVirtualization = true, RowHeight = 32, SelectionMode = DataGridSelectionMode.Extended };
    /// <summary>
    /// The order of these choices matters: Options maps SelectedIndex into a parallel array, so
    /// reordering here changes the value sent.
    /// </summary>
    private readonly ComboBox category = new() { ItemsSource = new[] { "주제 / 업무별", "확장자별", "프로젝트 / 고객별", "연도 / 월별", "사용자 기준" }, SelectedIndex = 0, MinWidth = 160 };
    private readonly ComboBox naming = new() { ItemsSource = new[] { "파일명 유지", "AI 간결한 제목", "사용자 템플릿" }, SelectedIndex = 0, MinWidth = 160 };
    private readonly ComboBox dates = new() { ItemsSource = new[] { "yyyyMMdd", "yyyy-MM-dd", "yyyy_MM_dd" }, SelectedIndex = 0, MinWidth = 120 };
    private readonly ComboBox language = new() { ItemsSource = new[] { "한국어", "English" }, SelectedIndex = 0, MinWidth = 110 };
    private readonly ComboBox depth = new() { ItemsSource = new[] { "1단계", "2단계", "3단계" }, SelectedIndex = 1, MinWidth = 100 };
    private readonly TextBox template = new() { Text = "{project}_{title}_{date}_{version}", MinWidth = 300 };
    private readonly TextBox prefix = new() { MinWidth = 110 };
    private readonly TextBox project = new() { MinWidth = 130 };
    private readonly TextBox instructions = new() { MinWidth = 250 };
    private readonly CheckBox folders = new() { Content = "분류 폴더 생성 / 이동", IsChecked = true };
    private readonly CheckBox directoryNames = new() { Content = "하위 폴더 이름도 AI로 변경", IsChecked = false };
    private readonly CheckBox body = new() { Content = "본문 일부도 분석 (파일당 최대 1,800자)", IsChecked = false };
    private readonly CheckBox tags = new() { Content = "추천 태그 추가", IsChecked = false };
    private readonly CheckBox archiveOld = new() { Content = "명확한 구버전은 _Archive로", IsChecked = true };
    private readonly TextBlock status = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly Button generate, apply, undo;
    /// <summary>
    /// Collects every applied Operation across all applies and scope reloads. LoadAsync never
    /// clears it, so undo can still reach changes made under an earlier scope.
    /// </summary>
    private readonly List<Operation> operations = new();
    /// <summary>
    /// Holds the raw entries, directories included, while the grid shows only the non-directory
    /// ones.
    /// </summary>
    private readonly List<FileEntry> files = new();
    /// <summary>
    /// Stays null until a generate call succeeds, and apply stays disabled while it is null.
    /// </summary>
    private List<OrganizationRow>? plan;
    /// <summary>
    /// A fresh source is created for each generate, apply or undo, so the stop and close buttons
    /// cancel only the operation currently running.
    /// </summary>
    private CancellationTokenSource? work;
    private bool busy;
    /// <summary>
    /// Set once any operation is recorded or an undo runs, so the owner can tell after closing
    /// whether files on disk changed.
    /// </summary>
    public bool Changed { get; private set; }

    public AiOrganizationWindow(Window owner, AppServices services, string folder, IReadOnlyList<FileEntry>? selected = null, string prompt = "")
        : this(owner, services, new[] { new AiOrganizationScope(folder, selected) }, prompt) { }

    /// <summary>
    /// scopes must hold at least one entry, because scopes[0] is read before anything else.
    /// </summary>
    internal AiOrganizationWindow(Window owner, AppServices services, IReadOnlyList<AiOrganizationScope> scopes, string prompt)
    {
        this.services = services;
        scope = scopes[0];
        instructions.Text = prompt;
        organizer = new(services, null);
        Owner = owner;
        Title = "AI 자동 정리 · 분류와 이름 변경";
        Width = 1260; Height = 860; MinWidth = 1000; MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = PopupPresentation.TextFont;
        FontSize = 12;
        SetResourceReference(BackgroundProperty, "ExplorerSurface");
        SetResourceReference(ForegroundProperty, "ExplorerText");
        // This local named body hides the body checkbox field inside the constructor, which is why
        // the checkbox list below uses this.body.
        var body = new DockPanel { Margin = new(18) };
        Content = body;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "AI 자동 정리", FontSize = 20, FontWeight = FontWeights.SemiBold });
        // A picker is shown only for several scopes. A single scope gets the read-only label that
        // LoadAsync fills.
        if (scopes.Count > 1)
        {
            var label = new Label { Content = "정리할 범위", Target = scopePicker, Padding = new(0, 5, 0, 0) };
            header.Children.Add(label);
            scopePicker.ItemsSource = scopes;
            scopePicker.SelectedIndex = 0;
            header.Children.Add(scopePicker);
            scopePicker.SelectionChanged += async (_, _) =>
            {
                // Ignored while work is running, and when the current scope is picked again, which
                // also covers the reset made on a declined change.
                if (busy || scopePicker.SelectedItem is not AiOrganizationScope selected || selected == scope) return;
                // Asks only when some selected row's Status differs from the completion text.
                // Declining puts the old scope back, and that re-fires this handler, which then
                // returns early.
                if (plan is not null && plan.Any(row => row.Selected && row.Status != "완료") &&
                    !Dialogs.Confirm(this, "정리 범위 변경", "현재 미적용 정리안을 닫고 다른 범위를 열까요?"))
                { scopePicker.SelectedItem = scope; return; }
                scope = selected;
                await LoadAsync();
            };
        }
        else header.Children.Add(scopeLabel);
        var options = new WrapPanel();
        header.Children.Add(options);
        Item("폴더 분류 기준", category); Item("파일명 규칙", naming); Item("프로젝트 / 고객 코드", project);
        Item("접두어", prefix); Item("날짜 형식", dates); Item("폴더 깊이", depth); Item("이름 언어", language);
        Item("파일명 템플릿", template, 350); Item("AI 분류 기준 / 추가 지시", instructions, 350);
        header.Children.Add(new TextBlock { Text = "템플릿: {name} 원래 이름 · {title} AI 제목 · {project} 프로젝트 · {date} 수정일 · {version} 버전 · {prefix} 접두어", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) });
        var checks = new WrapPanel();
        foreach (var item in new[] { folders, directoryNames, this.body, tags, archiveOld })
        { item.Margin = new(0, 0, 18, 9); checks.Children.Add(item); }
        header.Children.Add(checks);
        header.Children.Add(new TextBlock { Text = "정리안 생성 시 선택 파일·폴더의 이름과 메타데이터, 선택한 경우 본문 일부가 OpenAI로 전송됩니다. 실제 이동·이름 변경은 정리안을 확인하고 적용할 때 실행됩니다.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12), Foreground = (System.Windows.Media.Brush)Application.Current.Resources["ExplorerMuted"] });
        var footer = new DockPanel { Margin = new(0, 14, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom); body.Children.Add(footer);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right); footer.Children.Add(buttons);
        // Safe to press when nothing has started, because work is null until the first operation
        // and Cancel on a finished source has no effect.
        buttons.Children.Add(Dialogs.Button("중단", () => work?.Cancel()));
        undo = Dialogs.Button("파일 변경 되돌리기", async () => await UndoAsync());
        undo.IsEnabled = false;
        undo.ToolTip = "파일 이동·이름 변경을 복원합니다. 추가한 태그는 유지됩니다.";
        buttons.Children.Add(undo);
        generate = Dialogs.Button("AI 정리안 생성", async () => await GenerateAsync());
        buttons.Children.Add(generate);
        apply = Dialogs.Button("선택한 계획 적용", async () => await ApplyAsync(), primary: true);
        apply.IsEnabled = false;
        buttons.Children.Add(apply);
        // While busy, close only cancels the work. The window stays open until the user closes it
        // again.
        buttons.Children.Add(Dialogs.Button("닫기", () => { if (busy) work?.Cancel(); else Close(); }));
        footer.Children.Add(status);
        body.Children.Add(grid);
        // TwoWay binding writes ticks back to OrganizationRow.Selected, which both generating and
        // applying read to choose rows.
        var checkedColumn = new DataGridCheckBoxColumn { Header = "선택", Binding = new Binding(nameof(OrganizationRow.Selected)) { Mode = BindingMode.TwoWay }, Width = 45 };
        grid.Columns.Add(checkedColumn);
        Column("현재 이름", "File.Name", 230);
        Column("분류 폴더 (편집 가능)", nameof(OrganizationRow.Folder), 180, true);
        Column("새 폴더 / 파일명 (편집 가능)", nameof(OrganizationRow.FileName), 250, true);
        Column("판단 근거", nameof(OrganizationRow.Reason), 300);
        Column("상태", nameof(OrganizationRow.Status), 110);
        Loaded += async (_, _) => await LoadAsync();
        // Closing is refused while busy so that no file operation is abandoned halfway.
        // Cancellation is requested and the user must close again once Busy clears.
        Closing += (_, args) => { if (busy) { work?.Cancel(); args.Cancel = true; AiErrorNotice.Show(status, "진행 중인 작업을 중단하고 있습니다…"); } };
        SourceInitialized += (_, _) => ShellInterop.ApplyWindowTheme(this);

        // Wraps a caption and a control in a column and adds it to the captured options panel. A
        // width of 0 keeps the control's natural width.
        void Item(string label, Control control, double width = 0)
        {
            var panel = new StackPanel { Margin = new(0, 0, 12, 10) };
            panel.Children.Add(new TextBlock { Text = label, Margin = new(0, 0, 0, 5) });
            control.Padding = new(7, 5, 7, 5);
            control.MinHeight = 34;
            if (width > 0) control.Width = width;
            panel.Children.Add(control);
            options.Children.Add(panel);
        }
    }

    /// <summary>
    /// Turns the control indexes into option values: for example, category index 3 gives "date",
    /// depth index 1 gives FolderDepth 2, and language index 1 gives "en" while any other gives
    /// "ko".
    /// </summary>
    private OrganizationOptions Options() => new()
    {
        Category = new[] { "topic", "extension", "project", "date", "custom" }[category.SelectedIndex],
        NameRule = new[] { "keep", "ai", "template" }[naming.SelectedIndex],
        Template = template.Text, Prefix = prefix.Text.Trim(), Project = project.Text.Trim(),
        DateFormat = dates.SelectedItem?.ToString() ?? "yyyyMMdd",
        Language = language.SelectedIndex == 1 ? "en" : "ko", FolderDepth = depth.SelectedIndex + 1,
        Instructions = instructions.Text, MakeFolders = folders.IsChecked == true,
        IncludeBody = body.IsChecked == true, AddTags = tags.IsChecked == true,
        ArchiveOld = archiveOld.IsChecked == true, RenameExistingFolders = directoryNames.IsChecked == true
    };

    /// <summary>
    /// Recomputes every enable state from the current data, so callers only flip the flag. For
    /// example, generate stays off after loading an empty folder because files.Count is 0.
    /// </summary>
    private void Busy(bool value)
    {
        busy = value;
        generate.IsEnabled = !value && files.Count > 0;
        apply.IsEnabled = !value && plan is not null;
        undo.IsEnabled = !value && operations.Any(o => !o.Undone);
        grid.IsReadOnly = value;
        scopePicker.IsEnabled = !value;
    }

    /// <summary>
    /// Resets the plan and the grid first so that rows from the previous scope cannot be applied to
    /// the new folder.
    /// </summary>
    private async Task LoadAsync()
    {
        plan = null; files.Clear(); grid.ItemsSource = null;
        scopeLabel.Text = scope.Label;
        Busy(true); AiErrorNotice.Show(status, "정리 범위의 항목을 읽고 있습니다…");
        try
        {
            // Explicit selected files are used as given. Otherwise the folder is listed with no
            // cancellation token, so the stop button cannot interrupt this read.
            var scoped = scope.SelectedFiles ?? (await services.Files.ListAsync(rootPath, default)).Items;
            // Links and any entry named _Archive (in any case) are dropped before the cap of 200,
            // so an archive folder never takes a slot.
            files.AddRange(scoped.Where(file => !file.IsLink && !file.Name.Equals("_Archive", StringComparison.OrdinalIgnoreCase)).Take(200));
            // Entries with a non-empty Meta.Role start unticked and labelled as protected.
            // Everything else starts ticked.
            grid.ItemsSource = files.Where(file => !file.IsDirectory).Select(file => new OrganizationRow
            {
                File = file,
                FileName = file.Name,
                Selected = file.Meta.Role.Length == 0,
                Reason = file.Meta.Role.Length > 0 ? "보호 파일" : "AI 정리안 생성 전"
            }).ToList();
            // The count includes directories, so it can be higher than the number of grid rows.
            status.Text = files.Count == 0 ? "정리할 수 있는 항목이 없습니다." : $"{files.Count:N0}개 항목 · 한 번에 최대 200개";
        }
        catch (Exception error) { AiErrorNotice.Show(status, "", AiErrorNotice.From(error)); }
        finally { Busy(false); }
    }

    private async Task GenerateAsync()
    {
        if (busy) return;
        services.Credentials.Refresh();
        // Credentials are refreshed first, and the connection dialog is shown only when needed. If
        // the user closes it still unconnected, nothing is sent.
        if (!services.Ai.IsConnected)
        {
            AiConnectionDialog.Show(this, services);
            if (!services.Ai.IsConnected) return;
        }
        var options = Options();
        // Once a plan exists, ItemsSource is the plan itself, so regenerating re-plans only the
        // files whose plan rows are still ticked.
        var source = (grid.ItemsSource as IEnumerable<OrganizationRow>)?.Where(row => row.Selected).Select(row => row.File).ToList()
                     ?? files.Where(f => !f.IsDirectory).ToList();
        // Directories join the request only when folder renaming is enabled, and protected ones
        // are always left out.
        if (options.RenameExistingFolders)
            source.AddRange(files.Where(f => f.IsDirectory && f.Meta.Role.Length == 0));
        // Duplicates by path are removed, ignoring case, before the cap: for example, 180 ticked
        // files plus 40 folders gives 200, with the last 20 folders dropped.
        source = source.DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Take(200).ToList();
        if (source.Count == 0) { AiErrorNotice.Show(status, "파일을 선택하세요."); return; }
        work?.Dispose(); work = new();
        Busy(true); AiErrorNotice.Show(status, $"{source.Count:N0}개 AI 정리안 생성 중…");
        try
        {
            // If this fails or is cancelled, plan and the grid keep their previous contents.
            plan = await organizer.PlanAsync(rootPath, source, options, work.Token);
            grid.ItemsSource = plan;
            AiErrorNotice.Show(status, "분류 폴더와 새 이름을 수정할 수 있습니다. 확인 후 적용하세요.");
        }
        catch (OperationCanceledException) { AiErrorNotice.Show(status, "생성을 중단했습니다."); }
        catch (Exception error)
        {
            AiErrorNotice.Show(status, "", AiErrorNotice.From(error));
            // Request errors also open a dialog that offers reconnecting or opening settings.
            if (error is AiRequestException aiError)
                AiErrorDialog.Show(this, aiError, () => AiConnectionDialog.Show(this, services), () => SettingsDialog.Show(this, services));
        }
        finally { Busy(false); }
    }

    private async Task ApplyAsync()
    {
        if (busy || plan is null) return;
        // Pending cell and row edits are committed so that text still being typed in the grid
        // reaches the rows before they are counted and applied.
        grid.CommitEdit(DataGridEditingUnit.Cell, true);
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        if (!Dialogs.Confirm(this, "AI 정리 적용", $"{plan.Count(r => r.Selected)}개 항목에 표시된 이동·이름 변경을 적용할까요?")) return;
        work?.Dispose(); work = new();
        Busy(true); AiErrorNotice.Show(status, "선택한 정리안을 적용하고 있습니다…");
        try
        {
            // Each operation is recorded as soon as it is reported, so a cancel or a failure
            // partway still leaves the completed moves available to undo.
            await organizer.ApplyAsync(rootPath, plan, Options(), operation =>
            {
                operations.Add(operation); Changed = true;
            }, (done, total) => status.Text = $"{done:N0}/{total:N0}개 적용", work.Token);
            status.Text = "파일 정리를 완료했습니다.";
        }
        catch (OperationCanceledException) { status.Text = "적용을 중단했습니다. 완료된 파일은 작업 이력에 남습니다."; }
        catch (Exception error) { Dialogs.Message(this, error.Message, "AI탐색기"); }
        finally { Busy(false); }
    }

    private async Task UndoAsync()
    {
        if (busy) return;
        work?.Dispose(); work = new();
        Busy(true); AiErrorNotice.Show(status, "파일 변경을 복원하고 있습니다…");
        try
        {
            // Runs newest first so that each undo sees the paths its operation left. For example,
            // with a move then a rename, the rename is reverted before the move.
            foreach (var operation in operations.Where(o => !o.Undone).Reverse())
                await services.Files.UndoAsync(operation, work.Token);
            // A cancel leaves the progress message in place, and Busy then enables undo again if
            // any operation is still not Undone.
            Changed = true; status.Text = "파일 변경을 복원했습니다.";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Dialogs.Message(this, error.Message, "AI탐색기"); }
        finally { Busy(false); }
    }

    /// <summary>
    /// Editable columns update the row on every keystroke through PropertyChanged. The other
    /// columns are OneWay and read-only.
    /// </summary>
    private void Column(string title, string binding, double width, bool edit = false) =>
        grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(binding) { Mode = edit ? BindingMode.TwoWay : BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = width, IsReadOnly = !edit });
}
