/*
 * Shared doubles and data for the sync tests. `SyncData` builds messages and delta events around
 * one fixed instant. The memory cache, scripted API and fake realtime record what the coordinator
 * did with them. `SyncRig` wires them into a real coordinator whose poll delay is replaced by a
 * semaphore handshake, so each poll round runs only when a test calls `PollOnceAsync`.
 */
using RemoteMessageBoard.Client.Device;
using RemoteMessageBoard.Client.Sync;

namespace RemoteMessageBoard.Tests.Client.Sync;

internal static class SyncData
{
    /// <summary>
    /// A fixed UTC instant makes expiry and offset arithmetic exact in every test.
    /// </summary>
    public static readonly DateTimeOffset T0 = new(2025, 3, 3, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each message gets a new id and starts at T0. It ends `minutes` later, with a default of 60,
    /// so a message ends before T0 only if a test overrides it.
    /// </summary>
    public static DisplaySyncMessage Msg(string content = "按时交作业", int revision = 1, double minutes = 60) =>
        new(Guid.NewGuid(), "王老师", content, T0, T0.AddMinutes(minutes), revision);

    public static DisplayDeltaEvent Up(long cursor, DisplaySyncMessage message) => DisplayDeltaEvent.Upsert(cursor, message, T0);

    /// <summary>
    /// A removal carries only the message's id.
    /// </summary>
    public static DisplayDeltaEvent Gone(long cursor, DisplaySyncMessage message) => DisplayDeltaEvent.Remove(cursor, message.Id, T0);
}

internal sealed class ManualClock : TimeProvider
{
    public DateTimeOffset Now = SyncData.T0;

    public override DateTimeOffset GetUtcNow() => Now;
}

internal sealed class MemoryCacheStore : IDisplayCacheStore
{
    public DisplaySyncState? Stored;
    public int Clears;

    /// <summary>
    /// Loading ignores the binding id, class id and time, and returns whatever was last stored.
    /// </summary>
    public Task<DisplaySyncState?> LoadAsync(Guid bindingId, Guid classId, DateTimeOffset now, CancellationToken cancellationToken) => Task.FromResult(Stored);

    /// <summary>
    /// The assignment stores the state and also becomes the completed task's result.
    /// </summary>
    public Task SaveAsync(DisplaySyncState state, DateTimeOffset now, CancellationToken cancellationToken) => Task.FromResult(Stored = state);

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        Clears++;
        Stored = null;
        return Task.CompletedTask;
    }
}

/// <summary>Answers with what the test sets; a throwing answer stands for a failed request.</summary>
internal sealed class ScriptedDisplayApi : IDeviceDisplayApi
{
    /// <summary>
    /// Both delegates stay null until a test sets them. Calling an unset one throws inside the
    /// method instead of returning a faulted task.
    /// </summary>
    public Func<DisplaySnapshot> Snapshot = null!;
    public Func<long, DisplayDelta> Changes = null!;
    public int Snapshots;
    public List<long> ChangeCursors = [];

    public Task<DisplaySnapshot> GetSnapshotAsync(DeviceBindingCredential credential, CancellationToken cancellationToken)
    {
        // The count goes up before the delegate runs, so a throwing snapshot still counts as a
        // request.
        Snapshots++;
        return Task.FromResult(Snapshot());
    }

    public Task<DisplayDelta> GetChangesAsync(DeviceBindingCredential credential, long cursor, int pageSize, CancellationToken cancellationToken)
    {
        ChangeCursors.Add(cursor);
        return Task.FromResult(Changes(cursor));
    }
}

/// <summary>Factory and client in one: it hands out itself.</summary>
internal sealed class FakeRealtime : IDeviceDisplayRealtimeClientFactory, IDeviceDisplayRealtimeClient
{
    public bool Started, Stopped;

    /// <summary>
    /// Only `DeviceRevoked` keeps its handlers; the other events drop subscriptions, so they never
    /// fire.
    /// </summary>
    public event Action<long>? DisplayChanged { add { } remove { } }
    public event Action<Guid>? DeviceRevoked;
    public event Action? Reconnecting { add { } remove { } }
    public event Action? Reconnected { add { } remove { } }
    public event Action? Closed { add { } remove { } }

    /// <summary>
    /// Every credential gets this same instance, so `Started`, `Stopped` and `Revoke` all act on
    /// the one client the coordinator holds.
    /// </summary>
    public IDeviceDisplayRealtimeClient Create(DeviceBindingCredential credential) => this;

    public void Revoke(Guid bindingId) => DeviceRevoked?.Invoke(bindingId);

    public Task StartAsync(CancellationToken cancellationToken) => Task.FromResult(Started = true);

    public Task StopAsync() => Task.FromResult(Stopped = true);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>A coordinator over the doubles whose poll waits until the test lets one round run.</summary>
internal sealed class SyncRig : IAsyncDisposable
{
    public readonly DeviceBindingCredential Binding = new(Guid.NewGuid(), Guid.NewGuid(), "device-token");
    /// <summary>
    /// The credential store starts empty; `StartAsync` below puts `Binding` in before starting.
    /// </summary>
    public readonly InMemoryDeviceCredentialStore Credentials = new();
    public readonly MemoryCacheStore Cache = new();
    public readonly ScriptedDisplayApi Api = new();
    public readonly FakeRealtime Realtime = new();
    public readonly ManualClock Clock = new();
    /// <summary>
    /// Every `StateChanged` is appended, so tests can index the sequence of published states.
    /// </summary>
    public readonly List<DisplaySyncState?> States = [];
    public readonly DeviceDisplaySyncCoordinator Coordinator;
    /// <summary>
    /// `_parked` is released each time the poll loop reaches its delay, and `_go` lets one delay
    /// finish.
    /// </summary>
    private readonly SemaphoreSlim _parked = new(0), _go = new(0);

    public SyncRig(IDisplayCacheStore? cache = null)
    {
        Coordinator = new(Credentials, cache ?? Cache, Api, Realtime, Clock, PollDelay, TimeSpan.FromSeconds(5));
        Coordinator.StateChanged += States.Add;
    }

    /// <summary>
    /// The state is asserted non-null, so reading it before anything is published throws.
    /// </summary>
    public DisplaySyncState State => Coordinator.CurrentState!;

    public Task StartAsync()
    {
        Credentials.Binding = Binding;
        return Coordinator.StartAsync();
    }

    public DisplaySnapshot Snapshot(long cursor, params DisplaySyncMessage[] messages) =>
        new(Binding.BindingId, Binding.ClassId, "三年二班", cursor, SyncData.T0, messages);

    public DisplayDelta Delta(long from, long to, bool hasMore, params DisplayDeltaEvent[] events) =>
        new(Binding.BindingId, Binding.ClassId, from, to, SyncData.T0, hasMore, events);

    /// <summary>Lets one poll round run and waits until the poll is parked again.</summary>
    public async Task PollOnceAsync()
    {
        // The first wait makes sure the loop is parked before it is let go. The second wait blocks
        // until the round ends and the loop parks again. The final release puts that signal back
        // so the next call's first wait succeeds.
        Assert.True(await _parked.WaitAsync(5000));
        _go.Release();
        Assert.True(await _parked.WaitAsync(5000));
        _parked.Release();
    }

    public ValueTask DisposeAsync() => Coordinator.DisposeAsync();

    /// <summary>
    /// The interval is ignored. The cancellation token lets disposing the coordinator end a parked
    /// wait.
    /// </summary>
    private async Task PollDelay(TimeSpan interval, CancellationToken cancellationToken)
    {
        _parked.Release();
        await _go.WaitAsync(cancellationToken);
    }
}
