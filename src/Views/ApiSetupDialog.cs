/*
 * Builds a WPF window where the user either works through a subscription plan panel or connects an
 * OpenAI API key, then saves the chosen connection and analysis model. The constructor lays out
 * the controls and wires the buttons. SetEditing, RefreshApi and RefreshActive keep visibility,
 * the model list and the status text in step with the stored credential state. Every key action
 * goes through RunApiAsync, which holds a single busy flag, disables both cards and turns any
 * exception into a message. A token source that is cancelled on close stops pending calls, and
 * Skip marks onboarding done before closing.
 */
using System.Windows;
using System.Windows.Controls;
using AIExplorer.Interop;
using AIExplorer.Services;
using LocalChatGpt;

namespace AIExplorer.Views;

public sealed class ApiSetupDialog : Window
{
    internal const string WindowTitle = "AI 연결 설정";
    private readonly AppServices services;
    private readonly ChatGptPanel? chatGpt;
    /// <summary>
    /// Cancelled in the Closed handler; its token goes to the plan panel and to every probe and
    /// refresh call.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock chatGptHeader = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock apiHeader = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock apiStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) };
    private readonly TextBlock apiMessage = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox alias = new() { MinHeight = 34, Padding = new Thickness(8) };
    private readonly StackPanel keyEditor = new();
    private readonly Expander apiCard;
    private readonly Button replaceKey, verifyKey, removeKey;
    /// <summary>
    /// Set only while RunApiAsync awaits an action, so a second click is ignored; RefreshActive
    /// also reads it to hold back the resolution hint.
    /// </summary>
    private bool busy;

    public PasswordBox KeyBox { get; } = new() { MinHeight = 36, Padding = new Thickness(8) };
    public ComboBox ModelChoice { get; } = new() { IsEditable = true, MinHeight = 36 };
    public Button SaveButton { get; }
    public Button SkipButton { get; }
    public bool Registered => services.Ai.IsConnected;

    public ApiSetupDialog(Window owner, AppServices services)
    {
        this.services = services;
        Owner = owner;
        Title = WindowTitle;
        Width = 650;
        // Caps the height at 700 but keeps it 30 below the work area, e.g. a 600 work area gives
        // 570.
        Height = Math.Min(700, SystemParameters.WorkArea.Height - 30);
        MinWidth = 460;
        MinHeight = 350;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = PopupPresentation.TextFont;
        FontSize = 14;
        SetResourceReference(BackgroundProperty, "ExplorerSurface");
        SetResourceReference(ForegroundProperty, "ExplorerText");

        var root = new DockPanel { Margin = new Thickness(22) };
        Content = root;
        // SkipButton is docked at the bottom and added before the scroll viewer, so the scroll
        // viewer, as the DockPanel's last child, fills the remaining space.
        SkipButton = Dialogs.Button("닫기", Skip);
        SkipButton.HorizontalAlignment = HorizontalAlignment.Right;
        SkipButton.Margin = new Thickness(0, 12, 0, 0);
        DockPanel.SetDock(SkipButton, Dock.Bottom);
        root.Children.Add(SkipButton);

        var panel = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(new TextBlock { Text = WindowTitle, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        // The plan panel exists only when the service exposes a plan; otherwise chatGpt stays null
        // and each use of it checks for null.
        var plan = services.Ai.Plan;
        if (plan is not null)
        {
            chatGpt = new ChatGptPanel(plan, "선택한 문서의 본문을 OpenAI로 보내 ChatGPT 플랜으로 분석합니다.", lifetime.Token,
                RefreshActive, services.Ai.ReadPlanModel, services.Ai.SavePlanModel);
            // apiCard is read when the event fires, so the API card is disabled while the plan
            // panel reports it is running.
            chatGpt.BusyChanged += running => apiCard.IsEnabled = !running;
            panel.Children.Add(new GroupBox { Header = chatGptHeader, Content = chatGpt, Padding = new Thickness(10) });
        }
        var apiPanel = new StackPanel { Margin = new Thickness(10, 0, 10, 10) };
        apiCard = new() { Header = apiHeader, Content = apiPanel, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(apiCard);
        apiPanel.Children.Add(apiStatus);
        apiPanel.Children.Add(new TextBlock { Text = "선택한 문서를 OpenAI로 보내며 API 계정에 사용량이 청구될 수 있습니다.", TextWrapping = TextWrapping.Wrap });
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        apiPanel.Children.Add(actions);
        replaceKey = Dialogs.Button("API 키 변경", () => { SetEditing(true); KeyBox.Focus(); });
        verifyKey = Dialogs.Button("연결 확인", async () => await RunApiAsync(VerifyAsync));
        // After confirmation, deletes the stored key, clears both inputs, reopens the key editor
        // and refreshes buttons, models and status.
        removeKey = Dialogs.Button("저장한 키 제거", () =>
        {
            if (!Dialogs.Confirm(this, "API 키 연결 해제", "이 PC에서 저장한 OpenAI API 키를 제거할까요?")) return;
            services.Credentials.Remove();
            KeyBox.Clear();
            alias.Clear();
            SetEditing(true);
            RefreshApi();
            // Empties the message area, because RefreshActive adds its hint only while apiMessage
            // has no text.
            AiErrorNotice.Show(apiMessage, "", null);
            RefreshActive();
        });
        foreach (var button in new[] { replaceKey, verifyKey, removeKey })
        {
            button.Margin = new Thickness(0, 0, 6, 5);
            actions.Children.Add(button);
        }
        apiPanel.Children.Add(keyEditor);
        Field(keyEditor, "OpenAI API 키", KeyBox);
        Field(apiPanel, "연결 이름 (선택)", alias);
        Field(apiPanel, "문서 분석 모델", ModelChoice);
        SaveButton = Dialogs.Button("이 API 연결 사용", async () => await RunApiAsync(UseApiAsync));
        SaveButton.HorizontalAlignment = HorizontalAlignment.Left;
        SaveButton.Margin = new Thickness(0, 10, 0, 0);
        apiPanel.Children.Add(SaveButton);
        apiPanel.Children.Add(apiMessage);
        alias.Text = ReadApiConnection()?.Alias ?? "";
        // The card opens for any credential state other than Missing, not only a fully configured
        // key.
        apiCard.IsExpanded = services.Credentials.State != CredentialState.Missing;
        SetEditing(!services.Credentials.IsConfigured);
        RefreshApi();
        RefreshActive();
        SourceInitialized += (_, _) => ShellInterop.ApplyWindowTheme(this);
        Closed += (_, _) => lifetime.Cancel();
    }

    /// <summary>
    /// The label text also becomes the control's automation name, so assistive tools announce the
    /// same words.
    /// </summary>
    private static void Field(Panel target, string label, System.Windows.Controls.Control control)
    {
        target.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 9, 0, 4) });
        System.Windows.Automation.AutomationProperties.SetName(control, label);
        target.Children.Add(control);
    }

    private void SetEditing(bool editing)
    {
        keyEditor.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Content = editing ? "API 키 연결하고 사용" : "저장하고 이 API 연결 사용";
    }

    /// <summary>
    /// Item1 of the service's API status becomes the header, and a non-null Item2 is an issue that
    /// switches the header and status to the error tone.
    /// </summary>
    private void RefreshActive()
    {
        chatGptHeader.Text = services.Ai.ChatGptStatusText;
        var api = services.Ai.ApiStatus;
        apiHeader.Text = api.Item1;
        AiErrorNotice.SetTone(apiHeader, api.Item2 is not null);
        // Shows the last check time only when a default-valued CheckedUtc is not stored.
        apiStatus.Text = ReadApiConnection()?.CheckedUtc is { } checkedAt && checkedAt != default
            ? "마지막으로 연결을 확인한 시간 · " + checkedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "";
        // The hint is added only when no action is running and no message is shown, so it never
        // repeats a fresh error; with both a check time and an issue the status has two lines.
        if (api.Item2 is { } issue && !busy && apiMessage.Text.Length == 0)
            apiStatus.Text = (apiStatus.Text.Length > 0 ? apiStatus.Text + "\n" : "") + "해결 방법 · " + issue;
        AiErrorNotice.SetTone(apiStatus, api.Item2 is not null);
        apiStatus.Visibility = apiStatus.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Returns no connection once the key is gone, so leftover alias or model data is not shown
    /// after removal.
    /// </summary>
    private AiConnection? ReadApiConnection() =>
        services.Credentials.IsConfigured ? services.Ai.Connection211 : null;

    private void RefreshApi()
    {
        var connection = ReadApiConnection();
        var configured = services.Credentials.IsConfigured ? Visibility.Visible : Visibility.Collapsed;
        replaceKey.Visibility = verifyKey.Visibility = configured;
        removeKey.Visibility = services.Credentials.State == CredentialState.Missing ? Visibility.Collapsed : Visibility.Visible;
        var current = services.Settings.Model;
        // Appends the saved model and removes duplicates, so the current setting is always
        // offered: models a,b with setting b give a,b; no connection with setting c gives c.
        ModelChoice.ItemsSource = (connection?.Models ?? new List<string>()).Append(current).Distinct().ToArray();
        ModelChoice.Text = current;
    }

    private async Task RunApiAsync(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        apiCard.IsEnabled = false;
        if (chatGpt is not null) chatGpt.IsEnabled = false;
        AiErrorNotice.Show(apiMessage, "OpenAI API 연결을 확인하고 있습니다…", null);
        // Cancellation gets its own text, any other failure, including input checks, becomes an
        // error notice, and the finally block re-enables both cards and refreshes.
        try { await action(); }
        catch (OperationCanceledException) { AiErrorNotice.Show(apiMessage, "API 연결 확인을 취소했습니다.", null); }
        catch (Exception ex) { AiErrorNotice.Show(apiMessage, "", AiErrorNotice.From(ex)); }
        finally { busy = false; apiCard.IsEnabled = true; if (chatGpt is not null) chatGpt.IsEnabled = true; RefreshActive(); }
    }

    private async Task VerifyAsync()
    {
        // RefreshApi resets the text to the saved setting, so the user's choice is kept here
        // first.
        var previous = ModelChoice.Text;
        var connection = await services.Ai.RefreshConnectionAsync(lifetime.Token);
        RefreshApi();
        // Keeps the previous choice if the key still offers it, else the first offered model, else
        // the previous text when the list is empty.
        ModelChoice.Text = connection.Models.Contains(previous) ? previous : connection.Models.FirstOrDefault() ?? previous;
        AiErrorNotice.Show(apiMessage, connection.Models.Count > 0
            ? $"API 키 연결을 확인했습니다. 사용할 수 있는 문서 모델 {connection.Models.Count}개를 불러왔습니다."
            : "API 키 연결을 확인했습니다. 사용할 수 있는 문서 모델은 프로젝트에서 확인해 주세요.", null);
    }

    private async Task UseApiAsync()
    {
        // A visible key editor means a new key is being entered.
        var replacing = keyEditor.Visibility == Visibility.Visible;
        string? candidate = replacing ? KeyBox.Password.Trim() : null;
        // The trimmed key must start with sk- and have at least 20 characters; a shorter one fails
        // before any network call.
        if (candidate is not null && (!candidate.StartsWith("sk-", StringComparison.Ordinal) || candidate.Length < 20))
            throw new AiWorkInputException("OpenAI API 키 형식이 올바르지 않습니다.", "OpenAI Platform에서 발급한 sk-로 시작하는 전체 키를 입력해 주세요.");
        var model = ModelChoice.Text.Trim();
        // A new key is probed; otherwise the stored connection is reused unless it needs
        // verification, in which case it is refreshed.
        var connection = candidate is not null
            ? await services.Ai.ProbeConnectionAsync(candidate, lifetime.Token)
            : ReadApiConnection() is { NeedsVerification: false } stored
                ? stored : await services.Ai.RefreshConnectionAsync(lifetime.Token);
        if (!connection.Models.Contains(model, StringComparer.Ordinal))
        {
            // An unoffered model is rejected unless a new key is being connected, the model is the
            // saved setting and models exist; then the first is used, e.g. saved x with y,z gives
            // y.
            if (!replacing || model != services.Settings.Model || connection.Models.Count == 0)
            {
                ModelChoice.ItemsSource = connection.Models;
                ModelChoice.Text = model;
                throw new AiWorkInputException("이 API 키로 선택한 모델을 사용할 수 없습니다.", "문서 분석 모델 목록에서 이 API 키로 사용할 수 있는 모델을 선택해 주세요.");
            }
            model = connection.Models[0];
        }
        // Closing during the probe cancels here, before anything is saved.
        lifetime.Token.ThrowIfCancellationRequested();
        // The key is stored only after the probe succeeded and a model was accepted.
        if (candidate is not null) services.Credentials.Save(candidate);
        connection.Alias = alias.Text.Trim();
        services.Ai.SaveConnection(connection);
        // Settings are written only when the model changed.
        if (services.Settings.Model != model)
        {
            var settings = services.Settings;
            settings.Model = model;
            services.SaveSettings(settings);
        }
        var plan = services.Ai.Plan;
        if (plan is not null) await plan.SelectAsync(null);
        KeyBox.Clear();
        SetEditing(false);
        RefreshApi();
        AiErrorNotice.Show(apiMessage, "선택한 OpenAI API 연결을 사용합니다.", null);
        Skip();
    }

    /// <summary>
    /// Used by the close button and after a successful save; closing also cancels the lifetime
    /// token.
    /// </summary>
    public void Skip()
    {
        services.Store.Set("onboarded", true);
        Close();
    }
}
