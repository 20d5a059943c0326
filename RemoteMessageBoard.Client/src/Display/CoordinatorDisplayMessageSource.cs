/*
 * Adapts a sync coordinator into a display message source. The constructor subscribes to the
 * coordinator's state changes and re-raises them as a parameterless StateChanged, and callers then
 * pull a DisplaySnapshot projected from the coordinator's current state. Start, reload and
 * photo-request subscriptions pass straight through to the coordinator. Disposal detaches the
 * handler and then disposes the coordinator, so this class owns it.
 */
using RemoteMessageBoard.Client.Sync;

namespace RemoteMessageBoard.Client.Display;

public sealed class CoordinatorDisplayMessageSource : IDisplayMessageSource, IAsyncDisposable
{
    private readonly IDeviceDisplaySyncCoordinator _coordinator;
    private readonly TimeProvider _timeProvider;
    private bool _disposed;

    public CoordinatorDisplayMessageSource(
        IDeviceDisplaySyncCoordinator coordinator,
        TimeProvider? timeProvider = null)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _coordinator.StateChanged += OnCoordinatorStateChanged;
    }

    public event Action? StateChanged;

    public event Action? PhotoRequested
    {
        // Handlers are attached to the coordinator's own event, not stored here, so removal must
        // also go through this accessor.
        add => _coordinator.PhotoRequested += value;
        remove => _coordinator.PhotoRequested -= value;
    }

    public Task StartAsync(CancellationToken cancellationToken = default) =>
        _coordinator.StartAsync(cancellationToken);

    public Task ReloadBindingAsync(CancellationToken cancellationToken = default) =>
        _coordinator.ReloadBindingAsync(cancellationToken);

    /// <summary>
    /// Completes synchronously. A null current state means nothing is bound yet and yields the
    /// fixed unbound snapshot.
    /// </summary>
    public Task<DisplaySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var state = _coordinator.CurrentState;
        return Task.FromResult(state is null ? UnboundSnapshot() : Project(state));
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Detaching first keeps late coordinator notifications from reaching StateChanged, and the
        // _disposed flag turns a second call into a no-op.
        _coordinator.StateChanged -= OnCoordinatorStateChanged;
        await _coordinator.DisposeAsync();
    }

    private DisplaySnapshot Project(DisplaySyncState state)
    {
        // A revoked binding or a required upgrade shows no messages even when the state still
        // holds some, so only the empty-state text remains.
        var messages = state.Status is DisplaySyncStatus.BindingRevoked or DisplaySyncStatus.UpgradeRequired
            ? []
            : state.Messages.Select(MapMessage).ToArray();
        // Every status other than Online counts as offline, including unlisted ones, which fall to
        // the generic syncing text.
        var (isOffline, emptyStateText) = state.Status switch
        {
            DisplaySyncStatus.Online => (false, "暂无留言"),
            DisplaySyncStatus.Offline => (true, "网络已断开，正在显示本地缓存"),
            DisplaySyncStatus.BindingRevoked => (true, "设备绑定已撤销，请重新绑定"),
            DisplaySyncStatus.UpgradeRequired => (true, "客户端版本过低，请更新后继续使用"),
            _ => (true, "正在同步留言")
        };

        return new DisplaySnapshot(
            state.ClassName,
            messages,
            _timeProvider.GetUtcNow() + state.ServerOffset,
            isOffline,
            emptyStateText);
    }

    private static DisplayMessageDto MapMessage(DisplaySyncMessage message) => new(
        message.Id,
        message.Author,
        message.Content,
        message.DisplayedAt,
        message.DisplayedAt,
        message.ExpiresAt,
        DisplayMessageStatus.Active,
        message.Revision);

    private static DisplaySnapshot UnboundSnapshot() => new(
        "留言板未绑定",
        [],
        null,
        true,
        "设备尚未绑定，请从托盘菜单完成绑定");

    /// <summary>
    /// The state argument is dropped, so listeners re-read it through GetSnapshotAsync.
    /// </summary>
    private void OnCoordinatorStateChanged(DisplaySyncState state)
    {
        StateChanged?.Invoke();
    }
}
