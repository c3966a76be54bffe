/*
 * Builds a WPF panel that drives a ChatGPT plan connection through a `ChatGptPlan` object. It
 * signs in, requests plan consent, switches between saved accounts, logs out and picks the model
 * that later requests use. Every button is created by `Add`, which runs its work as one
 * cancellable operation at a time, disables the other controls, and afterwards calls `Refresh` and
 * the `changed` callback. `Refresh` redraws all labels, visibilities and lists from the plan's
 * current state, with the `rendering` flag silencing selection handlers while it does. Model
 * choice has two modes: immediate save on selection, or an explicit list with an apply button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace LocalChatGpt;

/// <summary>
/// A vertical panel whose children are the connection card, the cancel button, the feedback box,
/// the saved-account list and the model picker, added in that order by the constructor.
/// </summary>
internal sealed class ChatGptPanel : StackPanel
{
    /// <summary>
    /// Display item for the account combo box; `Id` is what `SelectAsync` and sign-in receive, and
    /// `Label` is what the user sees.
    /// </summary>
    private sealed record AccountItem(string Id, string Label);
    /// <summary>
    /// Entry in the explicit model list; an empty `Slug` means automatic choice, and `CanApply`
    /// false marks a saved model the loaded catalog does not offer.
    /// </summary>
    private sealed record ModelChoice(string Slug, string Label, bool CanApply = true);
    private enum FeedbackKind { Progress, Success, Permission, Canceled, Error }

    private const string UsageUrl = "https://chatgpt.com/settings/usage";
    private readonly ChatGptPlan plan;
    /// <summary>
    /// Both combo boxes show items through `DisplayMemberPath`, so each item type must expose a
    /// `Label` property.
    /// </summary>
    private readonly ComboBox accounts = new() { MinHeight = 32, DisplayMemberPath = nameof(AccountItem.Label) };
    private readonly ComboBox models = new() { MinHeight = 32, DisplayMemberPath = nameof(ChatGptPlan.Model.Label) };
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly Border connectionCard = new() { CornerRadius = new(8) };
    private readonly Border connectedBadge = new()
    {
        Background = Brushes.DarkGreen,
        CornerRadius = new(4),
        Padding = new(7, 3, 7, 3),
        Margin = new(0, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = "연결됨",
            Foreground = Brushes.White,
            FontSize = 11,
            FontWeight = FontWeights.Bold
        }
    };
    private readonly TextBlock purposeDescription = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 6) };
    private readonly Border feedback = new()
    {
        BorderThickness = new(1),
        CornerRadius = new(6),
        Padding = new(10, 7, 10, 8),
        Margin = new(0, 5, 0, 5),
        Visibility = Visibility.Collapsed
    };
    private readonly TextBlock feedbackLabel = new() { FontSize = 12, FontWeight = FontWeights.Bold, Margin = new(0, 0, 0, 3) };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock resolution = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 0) };
    private readonly TextBlock modelLabel = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 3) };
    private readonly StackPanel modelPicker = new() { Margin = new(0, 12, 0, 0) };
    private readonly TextBlock selectedModel = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 0) };
    /// <summary>
    /// Assigned only in explicit-selection mode and otherwise left null, which `RefreshApply`
    /// checks for.
    /// </summary>
    private readonly Button applyModel;
    private readonly StackPanel savedAccounts = new() { Margin = new(0, 10, 0, 0) };
    private readonly WrapPanel actions = new();
    private readonly Button addAccount;
    private readonly Button newWorkspace;
    private readonly Button grantPlan;
    private readonly Button useAccount;
    private readonly Button reconnect;
    private readonly Button cancel;
    private readonly Button planUsage;
    private readonly Button logout;
    /// <summary>
    /// Assigned only when `showApiSwitch` is true; `Refresh` checks for null before touching it.
    /// </summary>
    private readonly Button switchToApi;
    /// <summary>
    /// Callback run after any change that the host may need to react to, such as sign-in, account
    /// switch or model save.
    /// </summary>
    private readonly Action changed;
    /// <summary>
    /// Outer token from the host; every button operation links to it, and once it is canceled the
    /// panel stops re-enabling and refreshing itself.
    /// </summary>
    private readonly CancellationToken lifetime;
    private readonly Func<string, string> readModel;
    private readonly Func<string, string, Task> saveModel;
    private readonly Func<CancellationToken, string, Task<IReadOnlyList<ChatGptPlan.Model>>> loadCatalog;
    private readonly Func<string, CancellationToken, bool, Task<ChatGptPlan.SignInResult?>> signIn;
    private readonly Func<CancellationToken, Task<ChatGptPlan.SignInResult?>> newWorkspaceSignIn;
    /// <summary>
    /// True for the constructor taking async delegates. It selects the list-plus-apply model picker
    /// instead of saving on every selection.
    /// </summary>
    private readonly bool explicitModelSelection;
    /// <summary>
    /// Source for the running button operation, or null when idle; it serves as the
    /// single-operation lock and is what the cancel button cancels.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Account whose model list is currently loaded; a selection in immediate mode is saved only
    /// while this equals the active account.
    /// </summary>
    private string? catalogAccount;
    /// <summary>
    /// Account the explicit model choices were built for, or null when not connected; apply is
    /// refused if it no longer matches the active account.
    /// </summary>
    private string? modelChoicesAccount;
    /// <summary>
    /// Loaded model catalog, kept only in explicit mode so `RefreshModelChoices` can rebuild the
    /// choices on each refresh.
    /// </summary>
    private IReadOnlyList<ChatGptPlan.Model>? catalog;
    /// <summary>
    /// Set while the panel changes combo box items or selection itself, so the selection handlers
    /// ignore those programmatic changes.
    /// </summary>
    private bool rendering;
    /// <summary>
    /// Set by the first connection attempt so the other-account button stays visible even when
    /// nothing was saved.
    /// </summary>
    private bool hasTriedConnection;

    /// <summary>
    /// Raised with true when a button operation starts and with false when it ends, including after
    /// failure or cancellation.
    /// </summary>
    internal event Action<bool>? BusyChanged;

    /// <summary>
    /// Immediate-save mode: a synchronous save delegate is wrapped in a completed task, and the
    /// plan's own catalog and sign-in methods are used.
    /// </summary>
    internal ChatGptPanel(ChatGptPlan plan, string purpose, CancellationToken cancellation, Action changed,
        Func<string, string> readModel, Action<string, string> saveModel, bool showApiSwitch = true)
        : this(plan, purpose, cancellation, changed, readModel,
            (account, model) => { saveModel(account, model); return Task.CompletedTask; }, showApiSwitch, false,
            null, null, null)
    {
    }

    /// <summary>
    /// Explicit-selection mode with optional replacements for catalog loading and both sign-in
    /// flows.
    /// </summary>
    internal ChatGptPanel(ChatGptPlan plan, string purpose, CancellationToken cancellation, Action changed,
        Func<string, string> readModel, Func<string, string, Task> saveModel, bool showApiSwitch = true,
        Func<CancellationToken, string, Task<IReadOnlyList<ChatGptPlan.Model>>>? loadCatalog = null,
        Func<string, CancellationToken, bool, Task>? signIn = null,
        Func<CancellationToken, Task>? newWorkspaceSignIn = null)
        : this(plan, purpose, cancellation, changed, readModel, saveModel, showApiSwitch, true, loadCatalog, signIn, newWorkspaceSignIn)
    {
    }

    private ChatGptPanel(ChatGptPlan plan, string purpose, CancellationToken cancellation, Action changed,
        Func<string, string> readModel, Func<string, string, Task> saveModel, bool showApiSwitch,
        bool explicitModelSelection,
        Func<CancellationToken, string, Task<IReadOnlyList<ChatGptPlan.Model>>>? loadCatalog,
        Func<string, CancellationToken, bool, Task>? signIn,
        Func<CancellationToken, Task>? newWorkspaceSignIn)
    {
        this.plan = plan;
        this.changed = changed;
        lifetime = cancellation;
        this.readModel = readModel;
        this.saveModel = saveModel;
        this.explicitModelSelection = explicitModelSelection;
        // Without a supplied loader, the model list comes from the plan for the given account.
        this.loadCatalog = loadCatalog ?? ((token, account) => plan.ModelsAsync(token, account));
        // A supplied sign-in delegate returns no result, so null is passed on and `Connect` falls
        // back to reading the plan's account state.
        this.signIn = async (account, token, consent) =>
        {
            if (signIn is null) return await plan.SignInAsync(account, token, consent, false);
            await signIn(account, token, consent);
            return null;
        };
        // Same wrapping for the flow that lets the user pick another account or workspace; without
        // a delegate the plan sign-in runs with no account and the new-connection flag set.
        this.newWorkspaceSignIn = async token =>
        {
            if (newWorkspaceSignIn is null) return await plan.SignInAsync(null, token, false, true);
            await newWorkspaceSignIn(token);
            return null;
        };
        Margin = new(0, 0, 0, 12);
        AutomationProperties.SetAutomationId(status, "ChatGptLoginStatus");
        AutomationProperties.SetAutomationId(message, "ChatGptLoginMessage");
        AutomationProperties.SetAutomationId(feedbackLabel, "ChatGptLoginFeedbackLabel");
        AutomationProperties.SetAutomationId(resolution, "ChatGptLoginResolution");
        var feedbackBody = new StackPanel();
        feedbackBody.Children.Add(feedbackLabel);
        feedbackBody.Children.Add(message);
        feedbackBody.Children.Add(resolution);
        feedback.Child = feedbackBody;

        var cardBody = new StackPanel();
        var headerRow = new DockPanel();
        DockPanel.SetDock(connectedBadge, Dock.Left);
        headerRow.Children.Add(connectedBadge);
        headerRow.Children.Add(status);
        cardBody.Children.Add(headerRow);
        purposeDescription.Text = purpose;
        cardBody.Children.Add(purposeDescription);
        cardBody.Children.Add(actions);
        connectionCard.Child = cardBody;
        AutomationProperties.SetAutomationId(connectionCard, "ChatGptConnectedCard");
        AutomationProperties.SetAutomationId(connectedBadge, "ChatGptConnectedBadge");
        Children.Add(connectionCard);
        // Starts a fresh sign-in with no chosen account; `true` marks this as a browser step, so
        // the cancel button is shown.
        addAccount = Add(actions, "ChatGPT로 계속", token => Connect(null, token), true);
        AutomationProperties.SetAutomationId(addAccount, "ChatGptSignIn");
        planUsage = Add(actions, "사용량 관리", _ =>
            {
                // Opens the usage page with the shell's default handler; the returned process
                // handle is only disposed.
                Process.Start(new ProcessStartInfo(UsageUrl) { UseShellExecute = true })?.Dispose();
                return Task.CompletedTask;
            }, false);
        AutomationProperties.SetAutomationId(planUsage, "ChatGptPlanUsage");
        newWorkspace = Add(actions, "다른 계정·워크스페이스 연결", token => Connect(null, token, startNewConnection: true), true);
        newWorkspace.ToolTip = "브라우저에서 사용할 ChatGPT 계정이나 워크스페이스를 선택합니다.";
        AutomationProperties.SetAutomationId(newWorkspace, "ChatGptNewWorkspace");
        logout = Add(actions, "로그아웃", async token =>
        {
            // Nothing is disconnected unless the user confirms with Yes; the refresh that follows
            // happens in `Add`'s finally block.
            if (MessageBox.Show(Window.GetWindow(this), "이 앱에서 ChatGPT 계정을 로그아웃할까요?",
                "ChatGPT 로그아웃", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A false result adds advice to check the connection in ChatGPT settings as well.
            var codexCleared = await plan.DisconnectAsync(token);
            ShowFeedback(FeedbackKind.Success, "이 앱에서 ChatGPT를 로그아웃했습니다.",
                codexCleared ? "" : "ChatGPT 설정에서도 이 앱의 연결 상태를 확인해 주세요.");
        }, false);
        AutomationProperties.SetAutomationId(logout, "ChatGptLogout");
        // Same sign-in as the first button, but with the consent flag, for an account that is
        // signed in without plan permission.
        grantPlan = Add(actions, "ChatGPT 플랜 사용 허용", token => Connect(null, token, true), true);
        AutomationProperties.SetAutomationId(grantPlan, "ChatGptPlanConsent");
        if (showApiSwitch)
        {
            switchToApi = Add(actions, "API 키 사용", async _ => await plan.SelectAsync(null), false);
        }
        cancel = CreateButton("로그인 취소");
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Visibility = Visibility.Collapsed;
        // Cancels the linked source of the running operation; `Add` then reports it as canceled.
        cancel.Click += (_, _) => operation?.Cancel();
        Children.Add(cancel);

        Children.Add(feedback);
        Children.Add(savedAccounts);
        savedAccounts.Children.Add(new TextBlock { Text = "저장된 ChatGPT 계정", Margin = new(0, 0, 0, 3) });
        AutomationProperties.SetName(accounts, "저장된 ChatGPT 계정");
        savedAccounts.Children.Add(accounts);
        var accountActions = new WrapPanel();
        savedAccounts.Children.Add(accountActions);
        // Switches to the chosen saved account, redraws and notifies before loading models, so the
        // panel reflects the switch even if loading fails.
        useAccount = Add(accountActions, "이 계정 사용", async token =>
        {
            await plan.SelectAsync(Chosen());
            Refresh();
            changed();
            await LoadModels(token);
        });
        // Signs in again for the chosen saved account; `Chosen` throws when nothing is selected,
        // and `Add` shows that message as an error.
        reconnect = Add(accountActions, "다시 연결", token => Connect(Chosen(), token), true);
        // Only user selection changes update the account buttons; `Refresh` calls
        // `RefreshAccountActions` itself at its end.
        accounts.SelectionChanged += (_, _) =>
        {
            if (!rendering) RefreshAccountActions();
        };
        Children.Add(modelPicker);
        modelPicker.Children.Add(modelLabel);
        AutomationProperties.SetName(models, "사용할 ChatGPT 모델");
        AutomationProperties.SetAutomationId(models, "ChatGptModel");
        modelPicker.Children.Add(models);
        if (explicitModelSelection)
        {
            AutomationProperties.SetAutomationId(selectedModel, "ChatGptModelSelection");
            modelPicker.Children.Add(selectedModel);
            var modelActions = new WrapPanel();
            modelPicker.Children.Add(modelActions);
            var loadModels = Add(modelActions, "모델 목록 불러오기", LoadModels);
            AutomationProperties.SetAutomationId(loadModels, "LoadChatGptModels");
            applyModel = Add(modelActions, "모델 적용", ApplySelectionAsync);
            AutomationProperties.SetAutomationId(applyModel, "ApplyChatGptModel");
        }
        else
        {
            var loadModels = Add(modelPicker, "모델 목록 새로고침", LoadModels);
            loadModels.HorizontalAlignment = HorizontalAlignment.Left;
        }
        // In explicit mode a selection only re-evaluates the apply button. In immediate mode it is
        // saved at once, but only when the list was loaded for the active account.
        models.SelectionChanged += async (_, _) =>
        {
            if (rendering) return;
            if (explicitModelSelection)
            {
                RefreshApply();
                return;
            }
            if (models.SelectedItem is not ChatGptPlan.Model model || catalogAccount != plan.ActiveId ||
                catalogAccount is null) return;
            try
            {
                // `catalogAccount` is passed rather than re-read because the guard above already
                // tied it to the active account.
                await saveModel(catalogAccount, model.Slug);
                modelLabel.Text = "사용 모델 · " + model.Label;
                changed();
            }
            catch (InvalidOperationException exception)
            {
                ShowException(exception);
            }
        };
        Refresh();
    }

    /// <summary>
    /// Returns the id of the selected saved account or throws with a message meant to be shown to
    /// the user.
    /// </summary>
    private string Chosen() => (accounts.SelectedItem as AccountItem)?.Id
        ?? throw new InvalidOperationException("저장된 ChatGPT 계정을 선택해 주세요.");

    /// <summary>
    /// The use button appears for a selected account that is not active, or for the active one when
    /// it has no plan email. The reconnect button appears whenever any account is selected.
    /// </summary>
    private void RefreshAccountActions()
    {
        var selected = accounts.SelectedItem as AccountItem;
        var active = plan.ActiveId;
        useAccount.Visibility = selected is not null && (selected.Id != active || plan.Account is null) ? Visibility.Visible : Visibility.Collapsed;
        reconnect.Visibility = selected is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the whole panel from the plan's current state; `rendering` stays true throughout so
    /// combo box changes made here do not save models or re-run handlers.
    /// </summary>
    private void Refresh()
    {
        rendering = true;
        try
        {
        var selectedAccount = (accounts.SelectedItem as AccountItem)?.Id;
        var active = plan.ActiveId;
        var appEmail = plan.Account;
        var pendingEmail = plan.AccountWithoutPlan;
        var accountItems = plan.Accounts.Select(x => new AccountItem(x.Id, x.Label)).ToArray();
        accounts.ItemsSource = accountItems;
        // Keeps the user's previous pick if it still exists, else the active account, else the
        // first. For example, with saved ids a and b, active a and b previously picked, b stays
        // selected.
        accounts.SelectedItem = accountItems.FirstOrDefault(item => item.Id == selectedAccount)
            ?? accountItems.FirstOrDefault(item => item.Id == active) ?? accountItems.FirstOrDefault();
        savedAccounts.Visibility = accountItems.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A loaded model list is dropped once it belongs to a different account or the plan is not
        // usable, so stale models are never shown or saved.
        if (catalogAccount != active || appEmail is null)
        {
            catalogAccount = null;
            catalog = null;
            models.ItemsSource = null;
        }
        var hasPendingRegistration = plan.HasPendingRegistration;
        // The primary sign-in button shows only when no account is saved or a registration is
        // pending.
        addAccount.Visibility = accountItems.Length == 0 || hasPendingRegistration ? Visibility.Visible : Visibility.Collapsed;
        newWorkspace.Visibility = (accountItems.Length > 0 || hasPendingRegistration ||
            pendingEmail is not null || hasTriedConnection)
            ? Visibility.Visible : Visibility.Collapsed;
        grantPlan.Visibility = pendingEmail is null ? Visibility.Collapsed : Visibility.Visible;
        SetVerifiedConnectionStyle(appEmail is not null);
        if (switchToApi is not null)
            switchToApi.Visibility = active is null ? Visibility.Collapsed : Visibility.Visible;
        // Status priority: plan in use, then signed in without plan permission, then no account,
        // and otherwise an account that needs reconnecting.
        status.Text = appEmail is not null ? "ChatGPT 플랜 사용 중 · " + appEmail :
            pendingEmail is not null ? "ChatGPT 로그인됨 · " + pendingEmail + "\nChatGPT 플랜 사용 권한 필요" :
            active is null ? "ChatGPT 로그인 필요" :
            "ChatGPT 다시 연결 필요";
        if (explicitModelSelection)
        {
            modelPicker.Visibility = Visibility.Visible;
            modelLabel.Text = "ChatGPT 모델";
            RefreshModelChoices(active, appEmail is not null, pendingEmail is not null);
        }
        else
        {
            // The saved slug is shown unless the selected catalog item has that slug, in which
            // case its readable label replaces it.
            var savedModel = active is null ? null : readModel(active);
            if (models.SelectedItem is ChatGptPlan.Model selectedModel && selectedModel.Slug == savedModel)
                savedModel = selectedModel.Label;
            modelLabel.Text = savedModel is null ? "사용 모델 · 연결 후 선택" : "사용 모델 · " + savedModel;
            modelPicker.Visibility = appEmail is not null ? Visibility.Visible : Visibility.Collapsed;
            models.Visibility = models.ItemsSource is not null && appEmail is not null ? Visibility.Visible : Visibility.Collapsed;
        }
        // A permission hint is shown for an account lacking plan permission, but it does not
        // replace feedback already on screen.
        if (pendingEmail is not null && feedback.Visibility == Visibility.Collapsed)
            ShowPlanPermission(pendingEmail);
        RefreshAccountActions();
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or
            UnauthorizedAccessException or JsonException)
        {
            status.Text = "ChatGPT 연결 상태 확인 필요";
            ShowFeedback(FeedbackKind.Error, "저장된 ChatGPT 연결을 읽을 수 없습니다.",
                "기존에 연결한 Windows 계정에서 앱을 다시 실행해 주세요.");
            SetVerifiedConnectionStyle(false);
            savedAccounts.Visibility = modelPicker.Visibility = newWorkspace.Visibility = grantPlan.Visibility = Visibility.Collapsed;
            addAccount.Visibility = Visibility.Visible;
        }
        finally
        {
            rendering = false;
        }
    }

    /// <summary>
    /// Switches the card between the highlighted connected look and a plain look, and shows usage,
    /// logout and badge only when connected.
    /// </summary>
    private void SetVerifiedConnectionStyle(bool connected)
    {
        planUsage.Visibility = logout.Visibility = connectedBadge.Visibility = connected
            ? Visibility.Visible : Visibility.Collapsed;
        connectionCard.Padding = connected ? new(12, 10, 12, 7) : new(0);
        connectionCard.BorderThickness = connected ? new(1) : new(0);
        connectionCard.BorderBrush = connected ? Brushes.DarkSeaGreen : null;
        connectionCard.Background = connected ? Brushes.Honeydew : null;
        if (connected)
        {
            status.Foreground = Brushes.DarkGreen;
            purposeDescription.Foreground = Brushes.DarkSlateGray;
        }
        else
        {
            // Clearing the values restores the inherited foreground instead of fixing a color.
            status.ClearValue(TextBlock.ForegroundProperty);
            purposeDescription.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    /// <summary>
    /// Runs a sign-in, redraws, and then either shows why the plan cannot be used or goes on to
    /// load models within the same operation.
    /// </summary>
    private async Task Connect(string? client, CancellationToken token, bool requestConsent = false,
        bool startNewConnection = false)
    {
        // Set before signing in, so a failed first attempt still reveals the other-account button
        // on the next refresh.
        hasTriedConnection = true;
        ChatGptPlan.SignInResult? result;
        if (startNewConnection)
        {
            ShowFeedback(FeedbackKind.Progress, "브라우저에서 사용할 계정이나 워크스페이스를 선택해 주세요.",
                "계정 선택이 보이지 않으면 브라우저의 ChatGPT에서 사용할 계정으로 전환한 뒤 다시 시도해 주세요.");
            result = await newWorkspaceSignIn(token);
        }
        else
        {
            ShowFeedback(FeedbackKind.Progress, requestConsent
                ? "브라우저에서 ChatGPT 플랜 사용을 허용해 주세요."
                : "브라우저에서 ChatGPT 계정 로그인을 마쳐 주세요.", "");
            result = await signIn(client, token, requestConsent);
        }
        // A sign-in that returned after cancellation stops here, before any redraw, and `Add`
        // reports it as canceled.
        token.ThrowIfCancellationRequested();
        // Clearing the selection makes `Refresh` select the active account, which is normally the
        // one just connected.
        accounts.SelectedItem = null;
        Refresh();
        changed();
        // A result is present only for the plan's own sign-in; otherwise the plan's account fields
        // decide what follows.
        if (result is not null && !result.PlanEnabled)
        {
            ShowPlanPermission(result.Account);
        }
        else if (plan.Account is null)
        {
            var pending = plan.AccountWithoutPlan;
            if (pending is not null)
                ShowPlanPermission(pending);
            else
                ShowFeedback(FeedbackKind.Error, "ChatGPT 연결을 확인하지 못했습니다.",
                    "‘ChatGPT로 계속’을 눌러 브라우저에서 로그인을 다시 시작해 주세요.");
        }
        else
        {
            // The operation continues with model loading, so the still-visible cancel button is
            // relabeled for that step.
            cancel.Content = "모델 확인 취소";
            await LoadModels(token);
        }
    }

    /// <summary>
    /// Loads the active account's models. Explicit mode stores them for the next refresh; immediate
    /// mode fills the combo box and saves a selection.
    /// </summary>
    private async Task LoadModels(CancellationToken token)
    {
        var id = plan.ActiveId;
        // Requires an active account with plan permission; the thrown message is shown by `Add`
        // through `ShowException`.
        if (id is null || plan.Account is null)
            throw new InvalidOperationException("ChatGPT 플랜 사용을 먼저 허용해 주세요.");
        ShowFeedback(FeedbackKind.Progress, "ChatGPT 모델 목록을 불러오고 있어요.", "");
        IReadOnlyList<ChatGptPlan.Model> models;
        try
        {
            models = await loadCatalog(token, id);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException && token.IsCancellationRequested))
        {
            catalogAccount = null;
            catalog = null;
            var failurePrefix = exception is ChatGptPlan.Failure failure ? failure.Message : "";
            var advice = exception is ChatGptPlan.Failure retryable ? retryable.Resolution
                : "인터넷 연결을 확인한 뒤 모델 목록을 다시 불러와 주세요.";
            var title = "ChatGPT 모델 목록을 불러오지 못했습니다.";
            // A `Failure` message is appended unless it is empty or equals the title, so the
            // heading is not repeated.
            if (failurePrefix.Length > 0 && failurePrefix != title) title += " " + failurePrefix;
            ShowFeedback(FeedbackKind.Error, title, advice);
            return;
        }
        // If the active account changed during the await, the loaded list belongs to someone else
        // and is discarded.
        if (plan.ActiveId != id) return;
        catalogAccount = id;
        if (explicitModelSelection)
        {
            // Only stored here; the choices are built when `Add`'s finally block calls `Refresh`,
            // which calls `RefreshModelChoices`.
            catalog = models;
            ShowFeedback(FeedbackKind.Success, "ChatGPT 모델 목록을 확인했습니다.",
                "모델을 바꾸려면 선택한 뒤 ‘모델 적용’을 눌러 주세요.");
            return;
        }
        // Prefers the saved slug and otherwise takes the first model; `First` throws on an empty
        // list, and `Add` then reports that exception.
        var saved = models.FirstOrDefault(m => m.Slug == readModel(id)) ?? models.First();
        // Suppresses the selection handler so the save below is the only one, and it also stores
        // the first-model fallback for an account with no saved model.
        rendering = true;
        try
        {
            this.models.ItemsSource = models;
            this.models.SelectedItem = saved;
            await saveModel(id, saved.Slug);
            ShowFeedback(FeedbackKind.Success, "ChatGPT 플랜으로 AI 작업을 시작할 수 있습니다.", "");
        }
        finally
        {
            rendering = false;
        }
    }

    /// <summary>
    /// Builds the explicit list: an automatic entry, then the catalog, plus the saved model when it
    /// is not among them.
    /// </summary>
    private void RefreshModelChoices(string? active, bool connected, bool identityVerified)
    {
        modelChoicesAccount = connected ? active : null;
        // With no connected account the saved value is empty, so the automatic entry is selected.
        var saved = modelChoicesAccount is null ? "" : readModel(modelChoicesAccount) ?? "";
        var choices = new List<ModelChoice> { new("", "자동 선택", true) };
        if (catalog is not null)
            choices.AddRange(catalog.Select(model => new ModelChoice(
                model.Slug, string.IsNullOrWhiteSpace(model.Label) ? model.Slug : model.Label, true)));
        var selected = choices.FirstOrDefault(choice => choice.Slug == saved);
        if (selected is null)
        {
            // A saved slug missing from the list is kept visible but cannot be applied. For
            // example, saved m1 with a loaded catalog lacking it shows "m1" followed by an
            // unavailable marker; with no catalog it shows just "m1".
            selected = new(saved, catalog is null ? saved : saved + " · 이 계정에서 사용 불가", false);
            choices.Add(selected);
        }
        models.ItemsSource = choices;
        models.SelectedItem = selected;
        // The picker stays disabled during a running operation, even though this is called from
        // refreshes inside one.
        modelPicker.IsEnabled = connected && operation is null;
        selectedModel.Text = connected ? "적용 모델 · " + selected.Label :
            identityVerified ? "ChatGPT 플랜 사용을 허용하면 모델을 선택할 수 있습니다." :
            "ChatGPT 계정 연결 후 사용할 모델을 선택할 수 있습니다.";
        RefreshApply();
    }

    /// <summary>
    /// Apply is enabled only for an applicable choice that differs from the stored one. With
    /// nothing stored (""), selecting the automatic entry leaves it disabled.
    /// </summary>
    private void RefreshApply()
    {
        if (applyModel is null) return;
        applyModel.IsEnabled = modelChoicesAccount is not null &&
            models.SelectedItem is ModelChoice { CanApply: true } choice &&
            choice.Slug != (readModel(modelChoicesAccount) ?? "");
    }

    private async Task ApplySelectionAsync(CancellationToken token)
    {
        var account = plan.ActiveId ?? throw new InvalidOperationException("ChatGPT 계정을 먼저 연결해 주세요.");
        // Rejects applying choices built for a different account or after plan permission was
        // lost.
        if (modelChoicesAccount != account || plan.Account is null)
            throw new InvalidOperationException("사용 중인 ChatGPT 계정이 바뀌었습니다. 모델을 다시 선택해 주세요.");
        // An unavailable or missing choice returns silently without saving.
        if (models.SelectedItem is not ModelChoice choice || !choice.CanApply) return;
        token.ThrowIfCancellationRequested();
        await saveModel(account, choice.Slug);
        ShowFeedback(FeedbackKind.Success, "다음 AI 요청에 적용됩니다 · " + choice.Label, "");
    }

    private void ShowPlanPermission(string account) => ShowFeedback(
        FeedbackKind.Permission, account + " 계정의 ChatGPT 플랜 사용 권한이 필요합니다.", "‘ChatGPT 플랜 사용 허용’을 누르고 브라우저에서 권한을 확인해 주세요.");

    /// <summary>
    /// A `Failure` shows its own message and resolution, except the workspace-scope-denied code,
    /// which gets fixed advice about admin permission and switching accounts.
    /// </summary>
    private void ShowException(Exception error) {
        if (error is ChatGptPlan.Failure failure)
        {
            var advice = failure.Code == "chatgpt_workspace_scope_denied"
                ? "이 워크스페이스를 사용하려면 관리자에게 외부 앱 접근과 ChatGPT 플랜 사용을 허용해 달라고 요청하세요.\n" +
                  "다른 계정은 ‘다른 계정·워크스페이스 연결’로 연결하세요. 계정 선택이 보이지 않으면 브라우저의 ChatGPT에서 사용할 계정으로 전환한 뒤 다시 시도해 주세요."
                : failure.Resolution;
            ShowFeedback(FeedbackKind.Error, failure.Message, advice);
            return;
        }
        // `InvalidOperationException` messages in this panel are user-facing guards, so they are
        // shown as the title; other errors get a generic one.
        var title = error is InvalidOperationException ? error.Message : "ChatGPT 연결을 완료하지 못했습니다.";
        ShowFeedback(FeedbackKind.Error, title, "계정과 인터넷 연결을 확인한 뒤 다시 시도해 주세요.");
    }
    /// <summary>
    /// Shows one feedback message at a time, replacing the previous one; its kind sets the label
    /// and colors.
    /// </summary>
    private void ShowFeedback(FeedbackKind kind, string title, string advice = "")
    {
        var (label, color, background, border) = kind switch
        {
            FeedbackKind.Error => ("오류", Brushes.Maroon, Brushes.MistyRose, Brushes.Firebrick),
            FeedbackKind.Permission => ("권한 필요", Brushes.SaddleBrown, Brushes.Cornsilk, Brushes.DarkGoldenrod),
            FeedbackKind.Progress => ("진행 중", Brushes.DarkSlateGray, Brushes.WhiteSmoke, Brushes.LightGray),
            FeedbackKind.Success => ("완료", Brushes.DarkGreen, Brushes.Honeydew, Brushes.DarkSeaGreen),
            _ => ("취소됨", Brushes.DarkSlateGray, Brushes.WhiteSmoke, Brushes.LightGray),
        };
        feedbackLabel.Text = label;
        feedbackLabel.Foreground = message.Foreground = resolution.Foreground = color;
        message.FontWeight = kind == FeedbackKind.Error ? FontWeights.SemiBold : FontWeights.Normal;
        message.Text = title;
        resolution.Text = advice;
        resolution.Visibility = advice.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        feedback.Background = background;
        feedback.BorderBrush = border;
        feedback.Visibility = Visibility.Visible;
        // The automation name, help text and live setting let screen readers announce the message:
        // errors interrupt, while other kinds wait.
        AutomationProperties.SetName(message, label + ". " + title);
        AutomationProperties.SetHelpText(message, advice);
        AutomationProperties.SetLiveSetting(message, kind == FeedbackKind.Error ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
        // Raising `LiveRegionChanged` after the text changes is what makes the announcement
        // happen.
        UIElementAutomationPeer.CreatePeerForElement(message)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private static Button CreateButton(string label) => new()
    {
        Content = label,
        Padding = new(9, 5, 9, 5),
        Margin = new(0, 5, 6, 4)
    };

    /// <summary>
    /// Creates a button whose click runs `run` as the panel's single operation. The token is linked
    /// to `lifetime`, and `browser` decides whether the cancel button appears.
    /// </summary>
    private Button Add(Panel group, string label, Func<CancellationToken, Task> run, bool browser = false)
    {
        var button = CreateButton(label);
        button.Click += async (_, _) => {
            // Clicks during a running operation are ignored, so operations never overlap.
            if (operation is not null) return;
            // The linked source is disposed when the handler ends, after `operation` has been
            // cleared in the finally block.
            using var current = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            operation = current;
            BusyChanged?.Invoke(true);
            // Old feedback is hidden first, so whatever is visible afterwards comes from this
            // operation.
            feedback.Visibility = Visibility.Collapsed;
            actions.IsEnabled = savedAccounts.IsEnabled = models.IsEnabled = modelPicker.IsEnabled = false;
            cancel.Content = "로그인 취소";
            cancel.Visibility = browser ? Visibility.Visible : Visibility.Collapsed;
            try { await run(current.Token); }
            catch (OperationCanceledException)
            {
                // Cancellation of this operation's source, by the cancel button or `lifetime`,
                // counts as user cancellation; any other cancellation is reported as a connection
                // timeout.
                if (current.IsCancellationRequested)
                    ShowFeedback(FeedbackKind.Canceled, "작업을 취소했습니다.", "");
                else
                    ShowFeedback(FeedbackKind.Error, "ChatGPT 연결 대기 시간이 지났습니다.", "인터넷 연결을 확인하고 방금 진행하던 단계를 다시 시도해 주세요.");
            }
            catch (Exception exception) { ShowException(exception); }
            finally
            {
                operation = null;
                BusyChanged?.Invoke(false);
                // After the host's lifetime is canceled, controls stay disabled and no refresh or
                // callback runs.
                if (!lifetime.IsCancellationRequested)
                {
                    cancel.Visibility = Visibility.Collapsed;
                    actions.IsEnabled = savedAccounts.IsEnabled = models.IsEnabled = modelPicker.IsEnabled = true;
                    Refresh();
                    changed();
                }
            }
        };
        group.Children.Add(button);
        return button;
    }
}
