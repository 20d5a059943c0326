/*
 * Shows a board of message cards docked to the right edge of the primary work area, or centered
 * and topmost when the break presentation is active, and hosts a tray menu for showing, pausing,
 * settings, device binding, PIN reset and exit. Cards flow from DisplayBoardController through
 * RefreshView into _renderedCards. A deferred UpdatePageLayout measures each card and hands the
 * heights to DisplayPageEngine, and ShowCurrentPage binds the slice for the current page. A
 * 1-second clock timer advances paging and redraws, and a 5-second timer requests single-flight
 * syncs. After every await, _lifecycle decides whether the work may still touch the window. Each
 * protected tray operation asks _interaction for permission first and releases it in a finally
 * block.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolStripItem = System.Windows.Forms.ToolStripItem;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using RemoteMessageBoard.Client.Device;
using RemoteMessageBoard.Client.Display;
using RemoteMessageBoard.Client.Net;
using RemoteMessageBoard.Client.Security;
using RemoteMessageBoard.Client.Settings;
using RemoteMessageBoard.Client.Sync;
using RemoteMessageBoard.Client.Windowing;

namespace RemoteMessageBoard.Client;

public partial class MainWindow
{
    /// <summary>
    /// Supplies the settings, cards, clock, offline state and empty-state text that the view reads,
    /// and records every failure caught here.
    /// </summary>
    private readonly DisplayBoardController _controller;
    /// <summary>
    /// Starts at Standard speed; ApplySettings replaces this with the saved speed once
    /// initialization has loaded the settings.
    /// </summary>
    private readonly DisplayPageEngine _pages = new(DisplaySpeed.Standard);
    /// <summary>
    /// Each tick advances paging by the real elapsed time, ticks the controller and redraws; it is
    /// started only after initialization succeeds.
    /// </summary>
    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Each tick only requests a sync; overlapping requests are merged through _syncInProgress and
    /// _syncRefreshPending.
    /// </summary>
    private readonly DispatcherTimer _syncTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly IWindowExtendedStyleAccessor _windowStyleAccessor;
    private readonly IUserStartupRegistration _startupRegistration;
    private readonly ManagementPinAuthorizer _pinAuthorizer;
    /// <summary>
    /// Null when the runtime services carry no provisioning, as in demo mode; the bind menu item is
    /// then disabled and BindDeviceAsync returns at once.
    /// </summary>
    private readonly DeviceProvisioningCoordinator? _deviceProvisioning;
    private readonly ManagementPinResetCoordinator? _pinReset;
    private readonly DisplaySyncWindowSession? _displaySyncSession;
    /// <summary>
    /// Kept so ToggleManualPause can switch its text between pause and continue.
    /// </summary>
    private readonly ToolStripMenuItem _pauseMenuItem;
    /// <summary>
    /// Supplies the token for async work and is checked after awaits, so continuations stop once
    /// the window has closed.
    /// </summary>
    private readonly WindowLifecycleGate _lifecycle = new();
    private readonly WindowInteractionCoordinator _interaction = new();
    private readonly TrayIconLifetime _trayLifetime;
    /// <summary>
    /// Cards last taken from the controller; RefreshView compares the new list with SequenceEqual
    /// so that an unchanged list does not trigger a relayout.
    /// </summary>
    private IReadOnlyList<DisplayCardPresentation> _renderedCards = [];
    /// <summary>
    /// One measured layout per rendered card, in the same order as the card ids given to the page
    /// engine, so page start indexes can slice it directly.
    /// </summary>
    private IReadOnlyList<MessageCardLayout> _layoutCards = [];
    /// <summary>
    /// Stopwatch timestamp of the previous clock tick; it is reset when loading finishes so the
    /// first tick does not count the loading time.
    /// </summary>
    private long _lastPageTick;
    /// <summary>
    /// False before initialization completes and again after close; ScheduleLayoutUpdate does
    /// nothing while it is false.
    /// </summary>
    private bool _isLoaded;
    private bool _syncInProgress;
    private bool _syncRefreshPending;
    /// <summary>
    /// Set while a layout callback is queued, so bursts of size or card changes produce one
    /// UpdatePageLayout.
    /// </summary>
    private bool _layoutUpdatePending;
    /// <summary>
    /// True while the centered break layout is shown; it also selects the larger font-size ladder
    /// in UpdatePageLayout.
    /// </summary>
    private bool _isBreakPresentation;
    /// <summary>
    /// Index of the page last bound to PageCards; -1 means nothing is bound, so the next non-forced
    /// ShowCurrentPage rebinds.
    /// </summary>
    private int _shownPageIndex = -1;
    /// <summary>
    /// These tasks are kept so OnClosed can wait for initialization and the latest sync before
    /// disposing shared state.
    /// </summary>
    private Task _initializationTask = Task.CompletedTask;
    private Task _synchronizationTask = Task.CompletedTask;
    private Task _shutdownTask = Task.CompletedTask;

    /// <summary>
    /// Builds the runtime services from the command line and environment, then chains to the wiring
    /// constructor.
    /// </summary>
    public MainWindow()
        : this(CreateDefaultRuntimeServices())
    {
    }

    /// <summary>
    /// The same JSON PIN store object is passed twice because it serves as both the verifier and
    /// the credential store.
    /// </summary>
    private MainWindow(ClientRuntimeServices runtimeServices)
        : this(
            new DisplayBoardController(runtimeServices.DisplaySource, new JsonClientSettingsStore()),
            new WindowsWindowExtendedStyleAccessor(),
            new WindowsUserStartupRegistration(),
            (runtimeServices.PinStore, runtimeServices.PinStore, runtimeServices.PinHasher),
            CreateDeviceServices(runtimeServices),
            runtimeServices.DisplaySync)
    {
    }

    /// <summary>
    /// Lets callers inject every collaborator; omitted startup registration and PIN services fall
    /// back to the Windows and JSON defaults, and omitted device or sync services leave those
    /// features off.
    /// </summary>
    internal MainWindow(
        DisplayBoardController controller,
        IWindowExtendedStyleAccessor windowStyleAccessor,
        IUserStartupRegistration? startupRegistration = null,
        (
            IManagementPinVerifier Verifier,
            IManagementPinCredentialStore CredentialStore,
            ManagementPinHasher Hasher)?
            pinServices = null,
        (
            DeviceProvisioningCoordinator Provisioning,
            ManagementPinResetCoordinator PinReset)?
            deviceServices = null,
        CoordinatorDisplayMessageSource? displaySync = null)
    {
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(windowStyleAccessor);

        _controller = controller;
        _windowStyleAccessor = windowStyleAccessor;
        _startupRegistration =
            startupRegistration ?? new WindowsUserStartupRegistration();
        // Runs before any event is subscribed and before any handler can read named elements such
        // as MessageViewport or PageCards.
        InitializeComponent();
        var selectedPinServices = pinServices ?? CreateDefaultPinServices();
        _pinAuthorizer = new ManagementPinAuthorizer(
            selectedPinServices.Verifier,
            selectedPinServices.CredentialStore,
            selectedPinServices.Hasher,
            new ManagementPinDialog(this));
        _deviceProvisioning = deviceServices?.Provisioning;
        _pinReset = deviceServices?.PinReset;
        // The session receives a way to post work to this window's dispatcher, and
        // RequestSynchronization as its callback.
        _displaySyncSession = displaySync is null
            ? null
            : new DisplaySyncWindowSession(
                displaySync,
                action => Dispatcher.BeginInvoke(action),
                RequestSynchronization);
        (_pauseMenuItem, _trayLifetime) = CreateTrayIcon();
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Closed += OnClosed;
        Closing += OnClosing;
        // Card heights depend on the viewport width, so any size change must remeasure the pages.
        SizeChanged += (_, _) => ScheduleLayoutUpdate();
        _clockTimer.Tick += OnClockTick;
        _syncTimer.Tick += OnSyncTick;
    }

    private void OnSourceInitialized(object? sender, EventArgs eventArgs)
    {
        // The window handle only exists from SourceInitialized onward, so the no-activate style
        // and docking are applied here rather than in the constructor.
        NoActivateWindowStyle.Apply(new WindowInteropHelper(this).Handle, _windowStyleAccessor);
        DockToPrimaryScreenRight();
    }

    private void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        // Loaded can still arrive after the window has closed; starting initialization then would
        // use a closed lifecycle.
        if (_lifecycle.IsClosed)
        {
            return;
        }

        // The task is stored so that WaitForInitializationAsync and the shutdown path can await
        // it.
        _initializationTask = InitializeWindowAsync();
    }

    private async Task InitializeWindowAsync()
    {
        var cancellationToken = _lifecycle.Token;
        try
        {
            await ClientWindowInitializer.InitializeAsync(
                _controller,
                _startupRegistration,
                DateTimeOffset.Now,
                cancellationToken);
            // Initialization can finish after the window has closed; this check keeps settings and
            // timers from being applied to a dead window.
            if (!_lifecycle.CanContinue(cancellationToken))
            {
                return;
            }

            ApplySettings();
            RefreshView();
            _isLoaded = true;
            // Starts the elapsed-time baseline now, so the first clock tick advances paging by
            // about one second rather than by the whole loading time.
            _lastPageTick = Stopwatch.GetTimestamp();
            _clockTimer.Start();
            _syncTimer.Start();
            ScheduleLayoutUpdate();
            if (_displaySyncSession is not null)
            {
                await _displaySyncSession.StartAsync(cancellationToken);
            }

            // The setup dialog opens only when provisioning reports RequiresSetup and the window
            // is still alive after that awaited check.
            if (_deviceProvisioning is not null
                && await _deviceProvisioning.GetStartupStateAsync(cancellationToken)
                    == DeviceProvisioningStartupState.RequiresSetup
                && _lifecycle.CanContinue(cancellationToken))
            {
                await BindDeviceAsync();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            if (_lifecycle.CanContinue(cancellationToken))
            {
                _controller.RecordClientFailure(exception, DateTimeOffset.Now);
            }
        }
    }

    internal Task WaitForInitializationAsync() => _initializationTask;

    /// <summary>
    /// Marking the exit as explicit first makes OnClosing let the close go through instead of
    /// cancelling it and hiding to the tray.
    /// </summary>
    internal async Task CloseAndWaitAsync()
    {
        if (!_lifecycle.IsClosed && !_interaction.IsExplicitExitRequested)
        {
            _interaction.TryRequestExplicitExit();
        }
        if (!_lifecycle.IsClosed)
        {
            Close();
        }
        // OnClosed replaces _shutdownTask during Close, so this awaits the disposal that waits for
        // pending initialization and sync work.
        await _shutdownTask;
    }

    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        // The lifecycle is closed first, so running continuations see IsClosed before the timers
        // stop and the tray icon is disposed.
        _lifecycle.Close();
        _interaction.MarkClosed();
        _isLoaded = false;
        _clockTimer.Stop();
        _syncTimer.Stop();
        _trayLifetime.Dispose();
        // Captures the current sync task; RequestSynchronization refuses new syncs once the
        // lifecycle is closed, so no later sync is missed.
        _shutdownTask = DisposeLifecycleAfterOperationsAsync(
            _initializationTask,
            _synchronizationTask);
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs eventArgs)
    {
        // Only an Exit decision lets the window close; every other case cancels the close and
        // hides the window, keeping the app alive in the tray.
        if (_interaction.RequestWindowClose() == WindowCloseDecision.Exit)
        {
            return;
        }

        eventArgs.Cancel = true;
        Hide();
    }

    private void OnClockTick(object? sender, EventArgs eventArgs)
    {
        var now = Stopwatch.GetTimestamp();
        // Paging is advanced by the measured time since the last tick instead of a fixed second,
        // because dispatcher timer ticks can arrive late.
        _pages.Advance(Stopwatch.GetElapsedTime(_lastPageTick, now));
        _lastPageTick = now;
        _controller.Tick(DateTimeOffset.Now);
        RefreshView();
        // Without force, the page is rebound only when the page index has changed since the last
        // bind.
        ShowCurrentPage();
    }

    private void OnSyncTick(object? sender, EventArgs eventArgs)
    {
        RequestSynchronization();
    }

    /// <summary>
    /// Single-flight entry point for the timer, the sync session callback and the loop in
    /// SynchronizeAsync's finally block. For example, three ticks during one slow refresh set the
    /// pending flag three times and cause only one follow-up sync.
    /// </summary>
    private void RequestSynchronization()
    {
        if (_lifecycle.IsClosed)
        {
            return;
        }

        if (_syncInProgress)
        {
            _syncRefreshPending = true;
            return;
        }

        // The flag is set before SynchronizeAsync starts, so a request arriving during its first
        // await is recorded as pending.
        _syncInProgress = true;
        _synchronizationTask = SynchronizeAsync();
    }

    private async Task SynchronizeAsync()
    {
        var cancellationToken = _lifecycle.Token;
        try
        {
            await _controller.RefreshAsync(DateTimeOffset.Now, cancellationToken);
            if (!_lifecycle.CanContinue(cancellationToken))
            {
                return;
            }

            // Redraws only when the refresh finished while the window can still continue.
            RefreshView();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            if (_lifecycle.CanContinue(cancellationToken))
            {
                _controller.RecordClientFailure(exception, DateTimeOffset.Now);
                // After a failure is recorded, the view is redrawn so it reflects the controller
                // state left by that failure.
                RefreshView();
            }
        }
        finally
        {
            // Cleared in finally so a failed or cancelled sync never blocks later ones; the
            // pending follow-up is started at most once per completed sync.
            _syncInProgress = false;
            if (_syncRefreshPending && !_lifecycle.IsClosed)
            {
                _syncRefreshPending = false;
                RequestSynchronization();
            }
        }
    }

    /// <summary>
    /// Waits for the given operations, records any failure, then disposes the sync session and
    /// finally the lifecycle, whatever fails before. Because of ConfigureAwait(false), this code
    /// and the failure recording may run off the UI thread, so none of it touches window elements.
    /// </summary>
    private async Task DisposeLifecycleAfterOperationsAsync(
        params Task[] operations)
    {
        try
        {
            await Task.WhenAll(operations).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _controller.RecordClientFailure(exception, DateTimeOffset.Now);
        }
        finally
        {
            try
            {
                if (_displaySyncSession is not null)
                {
                    await _displaySyncSession.DisposeAsync().ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                _controller.RecordClientFailure(exception, DateTimeOffset.Now);
            }
            finally
            {
                _lifecycle.Dispose();
            }
        }
    }

    /// <summary>
    /// Pushes the saved speed into the paging engine and forces the window size and position to be
    /// recomputed from the current settings.
    /// </summary>
    private void ApplySettings()
    {
        _pages.SetSpeed(_controller.Settings.Speed);
        UpdateWindowPresentation(force: true);
    }

    /// <summary>
    /// Builds the tray menu. Each click handler goes through the WPF Dispatcher; async operations
    /// use InvokeOnDispatcherAsync, so the handler awaits the whole operation and not just the
    /// dispatch. Returns the pause item for later text changes and a lifetime object that hides and
    /// disposes the icon.
    /// </summary>
    private (ToolStripMenuItem PauseMenuItem, TrayIconLifetime Lifetime) CreateTrayIcon()
    {
        var menu = new ContextMenuStrip();
        var showItem = new ToolStripMenuItem("显示");
        var pauseItem = new ToolStripMenuItem("暂停");
        var settingsItem = new ToolStripMenuItem("设置");
        var bindItem = new ToolStripMenuItem("绑定设备");
        var resetPinItem = new ToolStripMenuItem("重置管理 PIN");
        var exitItem = new ToolStripMenuItem("彻底退出");
        showItem.Click += (_, _) => Dispatcher.Invoke(ShowFromTray);
        pauseItem.Click += (_, _) => Dispatcher.Invoke(ToggleManualPause);
        settingsItem.Click += async (_, _) => await InvokeOnDispatcherAsync(OpenSettingsAsync);
        bindItem.Click += async (_, _) => await InvokeOnDispatcherAsync(BindDeviceAsync);
        resetPinItem.Click += async (_, _) => await InvokeOnDispatcherAsync(ResetManagementPinAsync);
        // Bind and reset stay disabled when their coordinators are missing, which matches the
        // early returns in BindDeviceAsync and ResetManagementPinAsync.
        bindItem.Enabled = _deviceProvisioning is not null;
        resetPinItem.Enabled = _pinReset is not null;
        exitItem.Click += async (_, _) => await InvokeOnDispatcherAsync(ExitApplicationAsync);
        menu.Items.AddRange(new ToolStripItem[]
        {
            showItem, pauseItem, settingsItem, bindItem, resetPinItem,
            new ToolStripSeparator(), exitItem
        });
        var applicationIcon = LoadApplicationIcon();
        var icon = new NotifyIcon
        {
            Text = "班级留言板",
            Icon = applicationIcon,
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowFromTray);
        // The first action hides the icon; the second disposes the menu, the NotifyIcon and the
        // loaded application icon, which this method owns.
        var lifetime = new TrayIconLifetime(
            () => icon.Visible = false,
            () =>
            {
                icon.ContextMenuStrip?.Dispose();
                icon.Dispose();
                applicationIcon.Dispose();
            });
        return (pauseItem, lifetime);
    }

    /// <summary>
    /// Loads the embedded icon through a pack URI and falls back to a clone of the system
    /// application icon when the resource is missing or unreadable. Every path returns a fresh
    /// clone, so the caller can dispose it without affecting the shared system icon or the disposed
    /// stream.
    /// </summary>
    private static System.Drawing.Icon LoadApplicationIcon()
    {
        StreamResourceInfo? resource;
        try
        {
            resource = Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/app-icon.ico", UriKind.Absolute));
        }
        catch (IOException)
        {
            return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
        }

        if (resource is null)
        {
            return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
        }

        using var stream = resource.Stream;
        using var icon = new System.Drawing.Icon(stream);
        return (System.Drawing.Icon)icon.Clone();
    }

    private void OnHideButtonClick(object sender, RoutedEventArgs eventArgs)
    {
        HideToTray();
    }

    private void HideToTray()
    {
        // TryHide may refuse, for example while the window is already hidden, so Hide is called
        // only when the coordinator agrees.
        if (!_lifecycle.IsClosed && _interaction.TryHide())
        {
            Hide();
        }
    }

    private void ShowFromTray()
    {
        if (_lifecycle.IsClosed || !_interaction.TryShow())
        {
            return;
        }

        Show();
        // Visibility is an input to the break-centering policy, so presentation is recomputed
        // after showing.
        UpdateWindowPresentation(force: true);
    }

    private void ToggleManualPause()
    {
        // The coordinator owns the pause state and reports the new value; the engine and menu text
        // are only updated when the toggle is accepted.
        if (!_interaction.TryToggleManualPause(out var isPaused))
        {
            return;
        }

        _pages.SetManuallyPaused(isPaused);
        _pauseMenuItem.Text = isPaused ? "继续" : "暂停";
    }

    /// <summary>
    /// Opens the settings dialog under the protected-operation guard. Cancelled or unchanged
    /// settings return without saving. The PIN is asked only when the change policy requires it. A
    /// changed startup registration is rolled back to its captured state if applying it or saving
    /// the settings throws.
    /// </summary>
    private async Task OpenSettingsAsync()
    {
        if (_lifecycle.IsClosed || !_interaction.TryBeginProtectedOperation())
        {
            return;
        }

        try
        {
            var settingsDialog = new SettingsDialog(this, _controller.Settings);
            if (settingsDialog.ShowDialog() != true)
            {
                return;
            }
            var proposed = settingsDialog.SelectedSettings;
            if (proposed == _controller.Settings)
            {
                return;
            }

            if (ClientSettingsChangePolicy.RequiresPin(_controller.Settings, proposed)
                && !await _pinAuthorizer.AuthorizeAsync(_lifecycle.Token))
            {
                return;
            }

            var startupChanged = proposed.StartWithWindows
                != _controller.Settings.StartWithWindows;
            // The previous registration is captured before changing it, so the catch block below
            // can restore it exactly.
            var previousStartup = startupChanged ? _startupRegistration.Capture() : null;
            try
            {
                if (startupChanged)
                {
                    _startupRegistration.SetEnabled(proposed.StartWithWindows);
                }
                // Settings are saved after the registration change; if saving throws, the
                // registration is restored and the exception reaches the outer catch, which shows
                // the error.
                await _controller.UpdateSettingsAsync(proposed, _lifecycle.Token);
            }
            catch
            {
                if (startupChanged && previousStartup is not null)
                {
                    _startupRegistration.Restore(previousStartup);
                }
                throw;
            }
            // The new settings are applied to the window only after the save succeeded.
            ApplySettings();
            ScheduleLayoutUpdate();
        }
        catch (OperationCanceledException) when (_lifecycle.IsClosed)
        {
            return;
        }
        catch (Exception exception)
        {
            _controller.RecordNonSyncFailure(exception);
            MessageBox.Show(this, "设置保存失败，请稍后重试。", "班级留言板", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _interaction.EndProtectedOperation();
        }
    }

    /// <summary>
    /// Exits only after PIN authorization. The explicit-exit request lets OnClosing allow the
    /// close; the tray icon is removed first; CloseAndWaitAsync waits for shutdown cleanup before
    /// the application shuts down.
    /// </summary>
    private async Task ExitApplicationAsync()
    {
        if (_interaction.IsExplicitExitRequested || _lifecycle.IsClosed
            || !_interaction.TryBeginProtectedOperation())
        {
            return;
        }

        try
        {
            if (!await _pinAuthorizer.AuthorizeAsync(_lifecycle.Token))
            {
                return;
            }
            // Rechecked after the PIN await, because the window may have closed or another exit
            // may have been requested while the dialog was open.
            if (_lifecycle.IsClosed || !_interaction.TryRequestExplicitExit())
            {
                return;
            }

            _trayLifetime.Dispose();
            await CloseAndWaitAsync();
            System.Windows.Application.Current.Shutdown();
        }
        catch (OperationCanceledException) when (_lifecycle.IsClosed)
        {
            return;
        }
        catch (Exception exception)
        {
            _controller.RecordNonSyncFailure(exception);
            MessageBox.Show(this, "无法完成退出，请重试。", "班级留言板",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _interaction.EndProtectedOperation();
        }
    }

    /// <summary>
    /// Prompts for a binding code and PIN, binds through the provisioning coordinator and shows the
    /// mapped result message. Then the sync session is told whether the binding succeeded, so it
    /// can reload the stored binding.
    /// </summary>
    private async Task BindDeviceAsync()
    {
        if (_deviceProvisioning is null || _lifecycle.IsClosed
            || !_interaction.TryBeginProtectedOperation())
        {
            return;
        }

        try
        {
            // A null result means the dialog was cancelled, which ends the operation without any
            // message.
            var input = new DeviceProvisioningDialog(this).Prompt();
            if (input is null)
            {
                return;
            }
            var result = await _deviceProvisioning.BindAsync(
                input.BindingCode, input.Pin, input.PinConfirmation, _lifecycle.Token);
            ShowProvisioningResult(result);
            if (_displaySyncSession is not null)
            {
                await _displaySyncSession.ReloadBindingAfterSuccessAsync(
                    result.IsSuccess,
                    _lifecycle.Token);
            }
        }
        catch (OperationCanceledException) when (_lifecycle.IsClosed)
        {
            return;
        }
        catch (Exception exception)
        {
            _controller.RecordNonSyncFailure(exception);
            ShowOperationMessage("绑定未完成，请稍后重试。", MessageBoxImage.Error);
        }
        finally
        {
            _interaction.EndProtectedOperation();
        }
    }

    /// <summary>
    /// Prompts for a reset code and new PIN, rejects mismatched confirmations before any network
    /// call, and resets through the reset coordinator. The sync session is then told whether the
    /// reset was authorized.
    /// </summary>
    private async Task ResetManagementPinAsync()
    {
        if (_pinReset is null || _lifecycle.IsClosed
            || !_interaction.TryBeginProtectedOperation())
        {
            return;
        }

        try
        {
            var input = new ManagementPinResetDialog(this).Prompt();
            if (input is null)
            {
                return;
            }
            // The two entries are compared ordinally, so they must match character for character.
            if (!string.Equals(
                    input.NewPin,
                    input.PinConfirmation,
                    StringComparison.Ordinal))
            {
                ShowOperationMessage("PIN 必须为 6 位数字且两次输入一致。",
                    MessageBoxImage.Warning);
                return;
            }

            var result = await _pinReset.ResetAsync(input.ResetCode, input.NewPin, _lifecycle.Token);
            ShowPinResetResult(result);
            if (_displaySyncSession is not null)
            {
                await _displaySyncSession.ReloadBindingAfterSuccessAsync(
                    result.IsAuthorized,
                    _lifecycle.Token);
            }
        }
        catch (ArgumentException)
        {
            ShowOperationMessage("重置码或新 PIN 格式无效。", MessageBoxImage.Warning);
        }
        catch (OperationCanceledException) when (_lifecycle.IsClosed)
        {
            return;
        }
        catch (Exception exception)
        {
            _controller.RecordNonSyncFailure(exception);
            ShowOperationMessage("PIN 重置未完成，请稍后重试。", MessageBoxImage.Error);
        }
        finally
        {
            _interaction.EndProtectedOperation();
        }
    }

    /// <summary>
    /// Maps each provisioning failure kind to its message; unknown kinds get a generic retry
    /// message, and only success uses the information icon.
    /// </summary>
    private void ShowProvisioningResult(DeviceProvisioningResult result)
    {
        var message = result.Failure switch
        {
            DeviceProvisioningFailure.None => "设备绑定成功。",
            DeviceProvisioningFailure.InvalidInput => "绑定码或 PIN 格式无效。",
            DeviceProvisioningFailure.AlreadyBound => "本机已经绑定，无需重复操作。",
            DeviceProvisioningFailure.UpgradeRequired => "客户端版本过低，请先更新。",
            DeviceProvisioningFailure.RateLimited => "操作过于频繁，请稍后再试。",
            DeviceProvisioningFailure.OutcomeUnknown =>
                "服务端可能已完成绑定，结果不确定。请勿重复使用绑定码，联系老师重置绑定后再试。",
            DeviceProvisioningFailure.BindingPersistenceFailed =>
                "服务端可能已完成绑定，但本机保存失败。请联系老师重置绑定后再试。",
            DeviceProvisioningFailure.PinPersistenceFailed =>
                "设备已绑定，但 PIN 保存失败。请使用老师生成的重置码恢复 PIN。",
            _ => "绑定失败，请确认一次性绑定码有效后再试。"
        };
        ShowOperationMessage(message, result.IsSuccess
            ? MessageBoxImage.Information
            : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Authorized results always get the success text; failures are matched on the server
    /// error-code string, and unknown codes get the generic message.
    /// </summary>
    private void ShowPinResetResult(PinResetCodeResult result)
    {
        var message = result.IsAuthorized
            ? "管理 PIN 已重置。"
            : result.ErrorCode switch
            {
                "device_not_bound" => "本机尚未绑定设备，不能重置 PIN。",
                "upgrade_required" => "客户端版本过低，请先更新。",
                "rate_limited" => "操作过于频繁，请稍后再试。",
                "outcome_unknown" => "服务端重置码状态不确定。请向老师申请新的重置码后再试。",
                "pin_persistence_failed" =>
                    "服务端已消费重置码，但本机 PIN 保存失败。请向老师申请新的重置码后再试。",
                _ => "PIN 重置失败，请确认一次性重置码有效后再试。"
            };
        ShowOperationMessage(message, result.IsAuthorized
            ? MessageBoxImage.Information
            : MessageBoxImage.Warning);
    }

    private void ShowOperationMessage(string message, MessageBoxImage image)
    {
        MessageBox.Show(this, message, "班级留言板", MessageBoxButton.OK, image);
    }

    /// <summary>
    /// Dispatcher.InvokeAsync with a Func&lt;Task&gt; yields an operation whose result is the inner
    /// task. The first await gets that task, and the second waits for the async work itself to
    /// finish.
    /// </summary>
    private async Task InvokeOnDispatcherAsync(Func<Task> operation)
    {
        await await Dispatcher.InvokeAsync(operation);
    }

    /// <summary>
    /// One JSON store object acts as both verifier and credential store, and it shares the hasher
    /// that created it.
    /// </summary>
    private static (
        IManagementPinVerifier Verifier,
        IManagementPinCredentialStore CredentialStore,
        ManagementPinHasher Hasher) CreateDefaultPinServices()
    {
        var hasher = new ManagementPinHasher();
        var store = new JsonManagementPinCredentialStore(hasher: hasher);
        return (store, store, hasher);
    }

    /// <summary>
    /// Reads launch options from the process command line. Demo mode uses a local demo message
    /// source and no provisioning, PIN reset or sync. Otherwise it builds the HTTP, credential,
    /// cache and realtime services around one shared HttpClient.
    /// </summary>
    private static ClientRuntimeServices CreateDefaultRuntimeServices()
    {
        ClientLaunchOptions options =
            ClientLaunchOptions.Parse(Environment.GetCommandLineArgs());
        var hasher = new ManagementPinHasher();
        JsonManagementPinCredentialStore pinStore = new(hasher: hasher);
        if (options.DemoMode)
        {
            return new ClientRuntimeServices(
                pinStore,
                hasher,
                new DemoDisplayMessageSource(),
                null,
                null,
                null);
        }

        // Uses the first three parts of the assembly version as the protocol version sent to the
        // server, with a fixed fallback when the assembly has no version.
        var protocolVersion = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3) ?? "1.0.8";
        HttpClient httpClient = new()
        {
            // REMOTE_MESSAGE_BOARD_SERVER points the client at another board server, such as
            // stubs/BoardServer; without it the client talks to the school's own.
            BaseAddress = new(Environment.GetEnvironmentVariable("REMOTE_MESSAGE_BOARD_SERVER") ?? "https://board.example"),
            Timeout = TimeSpan.FromSeconds(20),
        };
        // The device credential store is shared by the reset-code service and the sync
        // coordinator, so both use the same stored binding.
        JsonDeviceCredentialStore credentialStore = new();
        DeviceProvisioningCoordinator provisioning = new(
            new HttpDeviceBindingService(httpClient, protocolVersion),
            credentialStore,
            pinStore,
            hasher);
        ManagementPinResetCoordinator pinReset = new(
            new HttpManagementPinResetCodeService(
                httpClient,
                credentialStore,
                protocolVersion),
            pinStore,
            hasher);
        JsonDisplayCacheStore cacheStore = new();
        // This one object is returned both as the display source for the controller and as the
        // sync source that drives the window's sync session.
        CoordinatorDisplayMessageSource displaySync = new(
            new DeviceDisplaySyncCoordinator(
                credentialStore,
                cacheStore,
                new HttpDeviceDisplayApi(httpClient, protocolVersion),
                new SignalRDeviceDisplayRealtimeClientFactory(
                    httpClient.BaseAddress!,
                    protocolVersion)));
        return new ClientRuntimeServices(
            pinStore,
            hasher,
            displaySync,
            provisioning,
            pinReset,
            displaySync);
    }

    /// <summary>
    /// Device services exist only as a pair; if either coordinator is null, the window gets none,
    /// and binding and PIN reset are disabled together.
    /// </summary>
    private static (
        DeviceProvisioningCoordinator Provisioning,
        ManagementPinResetCoordinator PinReset)? CreateDeviceServices(
        ClientRuntimeServices runtimeServices) =>
        runtimeServices.Provisioning is null || runtimeServices.PinReset is null
            ? null
            : (runtimeServices.Provisioning, runtimeServices.PinReset);

    /// <summary>
    /// Copies the controller state into the header and empty-state elements and recomputes the
    /// presentation. With no cards, it clears all paging state and may show the daily quote;
    /// otherwise it schedules a relayout only when the card list changed.
    /// </summary>
    private void RefreshView()
    {
        if (_lifecycle.IsClosed)
        {
            return;
        }

        ClassNameText.Text = _controller.ClassName;
        ClockText.Text = _controller.ServerNow.ToString("HH:mm:ss");
        OfflineText.Visibility = _controller.IsOffline
            ? Visibility.Visible
            : Visibility.Collapsed;
        EmptyStateText.Text = _controller.EmptyStateText;

        var hasCards = _controller.Cards.Count > 0;
        UpdateWindowPresentation();
        EmptyPanel.Visibility = hasCards ? Visibility.Collapsed : Visibility.Visible;
        MessageViewport.Visibility = hasCards ? Visibility.Visible : Visibility.Collapsed;
        if (!hasCards)
        {
            // The quote shows only while online and when the empty-state text is one of the two
            // no-message texts, not an error or loading text.
            var showQuote = !_controller.IsOffline
                && _controller.EmptyStateText is "暂无留言" or "暂无演示留言";
            QuoteText.Visibility = showQuote ? Visibility.Visible : Visibility.Collapsed;
            QuoteTranslationText.Visibility = Visibility.Collapsed;
            QuoteCaption.Visibility = showQuote ? Visibility.Visible : Visibility.Collapsed;
            if (showQuote)
            {
                // The quote is picked by the server day, so every window showing the same server
                // date gets the same quote.
                var quote = DailyQuoteCatalog.ForDay(_controller.ServerNow);
                QuoteText.Text = quote.Text;
                QuoteTranslationText.Text = quote.Translation ?? string.Empty;
                QuoteCaption.Text = $"今日一句 · {quote.Source}";
                QuoteTranslationText.Visibility = quote.Translation is null
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
            _renderedCards = [];
            _layoutCards = [];
            _pages.SetCards([], [], 1);
            PageCards.ItemsSource = null;
            PageFooter.Visibility = Visibility.Collapsed;
            // Resetting the shown index makes the next ShowCurrentPage rebind once cards appear
            // again.
            _shownPageIndex = -1;
            return;
        }

        if (!_renderedCards.SequenceEqual(_controller.Cards))
        {
            _renderedCards = [.. _controller.Cards];
            ScheduleLayoutUpdate();
        }
    }

    /// <summary>
    /// Queued at Loaded priority, so it runs after WPF's pending layout pass and the viewport sizes
    /// it reads are current. Requests before loading, or while there are no cards, are dropped.
    /// </summary>
    private void ScheduleLayoutUpdate()
    {
        if (_layoutUpdatePending || !_isLoaded || _renderedCards.Count == 0)
        {
            return;
        }

        _layoutUpdatePending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _layoutUpdatePending = false;
            if (!_lifecycle.IsClosed)
            {
                UpdatePageLayout();
            }
        });
    }

    /// <summary>
    /// Measures every card with the item template at the viewport width minus 24, trying font sizes
    /// from largest to smallest and keeping the first one whose height fits the viewport height
    /// minus 12. A card that never fits keeps the smallest size and its full height. The layouts
    /// and heights then go to the page engine.
    /// </summary>
    private void UpdatePageLayout()
    {
        if (_lifecycle.IsClosed || _renderedCards.Count == 0
            || MessageViewport.ActualHeight <= 12 || MessageViewport.ActualWidth <= 24)
        {
            return;
        }

        var template = PageCards.ItemTemplate;
        var width = MessageViewport.ActualWidth - 24;
        var availableHeight = MessageViewport.ActualHeight - 12;
        var layoutCards = new List<MessageCardLayout>(_renderedCards.Count);
        var heights = new List<double>(_renderedCards.Count);
        double[] fontSizes = _isBreakPresentation
            ? [34, 30, 27, 24, 21, 18]
            : [23, 21, 19, 17, 15, 13];
        foreach (var card in _renderedCards)
        {
            MessageCardLayout? layout = null;
            var height = 0d;
            foreach (var fontSize in fontSizes)
            {
                var candidateLayout = new MessageCardLayout(
                    card,
                    fontSize,
                    Math.Ceiling(fontSize * 1.38));
                var presenter = new ContentPresenter
                {
                    Content = candidateLayout,
                    ContentTemplate = template
                };
                // Measuring against infinite height gives the height the card needs at this width,
                // not a height clipped to the viewport.
                presenter.Measure(new Size(width, double.PositiveInfinity));
                layout = candidateLayout;
                height = presenter.DesiredSize.Height;
                if (height <= availableHeight)
                {
                    break;
                }
            }

            layoutCards.Add(layout!);
            // Heights are at least 1, so an empty measurement never hands a zero height to the
            // page engine.
            heights.Add(Math.Max(1, height));
        }

        _layoutCards = layoutCards;
        _pages.SetCards([.. _renderedCards.Select(static card => card.Id)], heights, availableHeight);
        // Forced, because the layouts may have changed even when the page index did not.
        ShowCurrentPage(force: true);
    }

    /// <summary>
    /// Binds the engine's current page to PageCards and updates the footer. Returns without binding
    /// when the engine has no page; without force, it also returns when that page index is already
    /// shown.
    /// </summary>
    private void ShowCurrentPage(bool force = false)
    {
        var page = _pages.CurrentPage;
        if (page is null)
        {
            return;
        }
        if (!force && _shownPageIndex == _pages.PageIndex)
        {
            return;
        }

        _shownPageIndex = _pages.PageIndex;
        // The page's start index and count address _layoutCards directly, because both lists were
        // built in the same card order.
        PageCards.ItemsSource = _layoutCards.Skip(page.StartIndex).Take(page.Count).ToArray();
        PageFooter.Visibility = Visibility.Visible;
        // The status text shows a one-based page number: index 0 of 3 pages with 7 cards displays
        // page 1 of 3 and 7 items.
        PageStatusText.Text = $"第 {_pages.PageIndex + 1} / {_pages.PageCount} 页 · {_layoutCards.Count} 条";
        PreviousPageButton.Visibility = _pages.PageCount > 1
            ? Visibility.Visible
            : Visibility.Collapsed;
        NextPageButton.Visibility = _pages.PageCount > 1
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void DockToPrimaryScreenRight()
    {
        // The work area excludes the taskbar, so the window fills its full height flush against
        // the right edge.
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Right - Width;
        Top = workArea.Top;
        Height = workArea.Height;
    }

    /// <summary>
    /// Switches between the centered break layout and the docked layout when the policy result
    /// changes, or always when forced. Centered size is capped at 820 by 760 or 88% by 82% of the
    /// work area; for a 1920 by 1040 area that gives 820 by 760 at left 550 and top 140.
    /// </summary>
    private void UpdateWindowPresentation(bool force = false)
    {
        var enableBreakCenter = BreakTimeDisplayPolicy.ShouldCenter(
            _controller.ServerNow,
            _controller.Cards.Count > 0,
            IsVisible);
        if (!force && enableBreakCenter == _isBreakPresentation)
        {
            return;
        }

        _isBreakPresentation = enableBreakCenter;
        if (enableBreakCenter)
        {
            var workArea = SystemParameters.WorkArea;
            Width = Math.Min(820, workArea.Width * 0.88);
            Height = Math.Min(760, workArea.Height * 0.82);
            Left = workArea.Left + ((workArea.Width - Width) / 2);
            Top = workArea.Top + ((workArea.Height - Height) / 2);
            Topmost = true;
        }
        else
        {
            // The saved width is truncated to a whole number before docking recomputes the left
            // edge from it.
            Width = (int)_controller.Settings.Width;
            DockToPrimaryScreenRight();
            Topmost = _controller.Settings.IsTopmost;
        }

        // Width changes alter how each card wraps, so the pages are remeasured after every
        // presentation switch.
        ScheduleLayoutUpdate();
    }

    /// <summary>
    /// Paging pauses while the pointer is over the messages and resumes when it leaves.
    /// </summary>
    private void OnMessageViewportMouseEnter(object sender, MouseEventArgs eventArgs) =>
        _pages.SetHoverPaused(true);

    private void OnMessageViewportMouseLeave(object sender, MouseEventArgs eventArgs) =>
        _pages.SetHoverPaused(false);

    private void OnPreviousPageClick(object sender, RoutedEventArgs eventArgs)
    {
        _pages.ChangePage(-1);
        ShowCurrentPage();
    }

    private void OnNextPageClick(object sender, RoutedEventArgs eventArgs)
    {
        _pages.ChangePage(1);
        ShowCurrentPage();
    }

    /// <summary>
    /// The card id comes from the button's CommandParameter; clicks from anything else are ignored.
    /// The button is disabled during the acknowledgement so repeated clicks cannot send it twice,
    /// and finally re-enables it. The view refreshes only when the controller reports success.
    /// </summary>
    private async void OnConfirmReceivedClick(object sender, RoutedEventArgs eventArgs)
    {
        if (sender is not Button { CommandParameter: Guid id } button)
        {
            return;
        }
        if (_lifecycle.IsClosed)
        {
            return;
        }

        button.IsEnabled = false;
        try
        {
            if (await _controller.AcknowledgeAsync(id, DateTimeOffset.Now, _lifecycle.Token))
            {
                RefreshView();
            }
        }
        catch (OperationCanceledException) when (_lifecycle.IsClosed)
        {
            return;
        }
        catch (Exception exception)
        {
            _controller.RecordNonSyncFailure(exception);
            ShowOperationMessage("确认未保存，留言仍会显示，请稍后重试。", MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Carries the services built at startup into the wiring constructor; the three device entries
    /// are null in demo mode.
    /// </summary>
    private sealed record ClientRuntimeServices(
        JsonManagementPinCredentialStore PinStore,
        ManagementPinHasher PinHasher,
        IDisplayMessageSource DisplaySource,
        DeviceProvisioningCoordinator? Provisioning,
        ManagementPinResetCoordinator? PinReset,
        CoordinatorDisplayMessageSource? DisplaySync);

    /// <summary>
    /// A card plus the font size and line height chosen for it; it is the content that the item
    /// template renders for each card on a page.
    /// </summary>
    private sealed record MessageCardLayout(
        DisplayCardPresentation Card,
        double ContentFontSize,
        double ContentLineHeight);
}
