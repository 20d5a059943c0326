using RemoteMessageBoard.Client.Device;

namespace RemoteMessageBoard.Client.Sync;

/// <summary>
/// The device's display sync as the board sees it. A null CurrentState means no binding.
/// </summary>
public interface IDeviceDisplaySyncCoordinator : IAsyncDisposable
{
    event Action<DisplaySyncState>? StateChanged;

    event Action? PhotoRequested;

    DisplaySyncState? CurrentState { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task ReloadBindingAsync(CancellationToken cancellationToken = default);
}

/// <summary>The last confirmed state of a binding, kept so that a restart offline still shows it.</summary>
public interface IDisplayCacheStore
{
    Task<DisplaySyncState?> LoadAsync(Guid bindingId, Guid classId, DateTimeOffset now, CancellationToken cancellationToken);

    Task SaveAsync(DisplaySyncState state, DateTimeOffset now, CancellationToken cancellationToken);

    Task ClearAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The board server's display routes. Failures come as DeviceDisplayException, unreadable data as
/// InvalidDataException.
/// </summary>
public interface IDeviceDisplayApi
{
    Task<DisplaySnapshot> GetSnapshotAsync(DeviceBindingCredential credential, CancellationToken cancellationToken);

    Task<DisplayDelta> GetChangesAsync(
        DeviceBindingCredential credential,
        long cursor,
        int pageSize,
        CancellationToken cancellationToken);
}

public interface IDeviceDisplayRealtimeClientFactory
{
    IDeviceDisplayRealtimeClient Create(DeviceBindingCredential credential);
}

/// <summary>The server's push channel: it only says that something changed; the data comes over HTTP.</summary>
public interface IDeviceDisplayRealtimeClient : IAsyncDisposable
{
    event Action<long>? DisplayChanged;

    event Action<Guid>? DeviceRevoked;

    event Action? Reconnecting;

    event Action? Reconnected;

    event Action? Closed;

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync();
}
