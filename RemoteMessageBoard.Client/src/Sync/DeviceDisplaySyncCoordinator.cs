/*
 * Keeps a device's displayed messages in step with the server: it loads the stored binding, shows
 * cached state, fetches a full snapshot, then applies paged changes on realtime events and on each
 * poll. Each session carries a generation number; callbacks keep the number they started with, and
 * work whose number is stale or whose session has stopped publishes nothing. One semaphore
 * serializes start and dispose, one lets a single synchronization run at a time, and one keeps
 * cache saves and clears apart. Revocation, unauthorized and upgrade failures end the session with
 * a terminal status; transient failures show offline and drop expired messages.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using RemoteMessageBoard.Client.Device;

namespace RemoteMessageBoard.Client.Sync;

/// <summary>
/// Coordinates credential loading, cached recovery, HTTP reconciliation, SignalR triggers, polling, and expiry.
/// </summary>
public sealed class DeviceDisplaySyncCoordinator : IDeviceDisplaySyncCoordinator, IAsyncDisposable {
    /// <summary>
    /// Also the upper bound for any injected poll interval; the constructor rejects anything
    /// longer.
    /// </summary>
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Maximum number of changes requested per page; SynchronizeChangesAsync keeps fetching pages
    /// while the server reports more.
    /// </summary>
    private const int ChangesPageSize = 200;

    private readonly IDeviceCredentialStore _credentialStore;
    private readonly IDisplayCacheStore _cacheStore;
    private readonly IDeviceDisplayApi _api;
    private readonly IDeviceDisplayRealtimeClientFactory _realtimeFactory;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Delay used between polls, injected so the wait can be replaced; the public constructor
    /// passes Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _pollInterval;
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// Held while saving to or clearing the cache, so a terminal transition's clear cannot
    /// interleave with a save from a synchronization in progress.
    /// </summary>
    private readonly SemaphoreSlim _cacheMutationGate = new(1, 1);
    private readonly object _stateLock = new();
    /// <summary>
    /// Realtime-triggered and revocation tasks still running; each is removed on completion, and
    /// the set is waited on until empty before a new session loads and during dispose.
    /// </summary>
    private readonly HashSet<Task> _backgroundTasks = [];

    private CancellationTokenSource? _sessionCancellation;
    private IDeviceDisplayRealtimeClient? _realtime;
    private Task? _pollTask;
    private DisplaySyncState? _currentState;
    private DeviceBindingCredential? _credential;
    /// <summary>
    /// Incremented by each start and by dispose; a captured value that no longer matches marks that
    /// work as stale.
    /// </summary>
    private long _generation;
    /// <summary>
    /// True while a binding is loading, after a terminal transition and after a stop; while true,
    /// network work is refused and only publishes with allowStopped take effect.
    /// </summary>
    private bool _networkStopped;
    private bool _disposed;

    public DeviceDisplaySyncCoordinator(
        IDeviceCredentialStore credentialStore,
        IDisplayCacheStore cacheStore,
        IDeviceDisplayApi api,
        IDeviceDisplayRealtimeClientFactory realtimeFactory,
        TimeProvider? timeProvider = null)
        : this(
            credentialStore,
            cacheStore,
            api,
            realtimeFactory,
            timeProvider ?? TimeProvider.System,
            static (delay, cancellationToken) => Task.Delay(delay, cancellationToken),
            DefaultPollInterval) {
    }

    internal DeviceDisplaySyncCoordinator(
        IDeviceCredentialStore credentialStore,
        IDisplayCacheStore cacheStore,
        IDeviceDisplayApi api,
        IDeviceDisplayRealtimeClientFactory realtimeFactory,
        TimeProvider timeProvider,
        Func<TimeSpan, CancellationToken, Task> delay,
        TimeSpan pollInterval) {
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _realtimeFactory = realtimeFactory ?? throw new ArgumentNullException(nameof(realtimeFactory));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _delay = delay ?? throw new ArgumentNullException(nameof(delay));
        // Accepts only intervals above zero and no longer than five seconds; for example 0 or 6
        // seconds throws.
        if (pollInterval <= TimeSpan.Zero || pollInterval > DefaultPollInterval) {
            throw new ArgumentOutOfRangeException(nameof(pollInterval), "展示同步补偿周期必须在 5 秒以内。");
        }
        _pollInterval = pollInterval;
    }

    public event Action<DisplaySyncState>? StateChanged;
    public event Action<DisplaySyncError>? ErrorOccurred;

    /// <summary>
    /// Part of the coordinator's contract; classroom photos belong to another version, and this
    /// one never raises it.
    /// </summary>
    public event Action? PhotoRequested { add { } remove { } }

    public DisplaySyncState? CurrentState {
        get {
            lock (_stateLock) {
                return _currentState;
            }
        }
    }

    /// <summary>
    /// Loads the current binding and starts one complete synchronization session.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default) {
        await _lifecycleGate.WaitAsync(cancellationToken);
        try {
            // Checked after taking the lifecycle gate, so a start that waited behind DisposeAsync
            // throws instead of starting.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Any previous session is detached, cancelled and stopped before the generation
            // changes.
            await StopSessionAsync();

            long loadingGeneration;
            lock (_stateLock) {
                // The new generation invalidates every callback of the old session; the network
                // stays marked stopped until a credential is found.
                loadingGeneration = ++_generation;
                _networkStopped = true;
            }

            // Clears the published state for the new generation; allowStopped is required because
            // the network is still marked stopped.
            Publish(null, loadingGeneration, allowStopped: true);
            // Old background tasks, and any synchronization or cache write still holding a gate,
            // finish before the binding is read, so none of them is still running when the new
            // session begins.
            await AwaitBackgroundTasksAsync();
            await DrainSynchronizationAsync();

            var credential = await _credentialStore.LoadBindingAsync(cancellationToken);
            // Without a stored binding the coordinator stays idle with a null state until started
            // again.
            if (credential is null) {
                return;
            }

            var sessionCancellation = new CancellationTokenSource();
            long generation;
            lock (_stateLock) {
                // The session keeps the generation created for loading, so the cleared state and
                // later publishes share one number.
                generation = loadingGeneration;
                _sessionCancellation = sessionCancellation;
                _credential = credential;
                _networkStopped = false;
            }

            var failureOperation = DisplaySyncOperation.InitialSynchronization;
            try {
                var cached = await _cacheStore.LoadAsync(
                    credential.BindingId,
                    credential.ClassId,
                    GetUtcNow(),
                    cancellationToken);
                // Cached state, if any, is published before the network request so the display has
                // content while the snapshot loads.
                if (cached is not null) {
                    Publish(cached, generation);
                }

                // preferChanges is false, so the first synchronization of a session always takes a
                // full snapshot.
                await SynchronizeSingleFlightAsync(generation, preferChanges: false, cancellationToken);
                // A terminal failure during the snapshot stops the session; then no realtime
                // client or poll loop is created.
                if (!IsNetworkActive(generation)) {
                    return;
                }

                // From here on a failure is reported as a realtime start failure rather than as
                // the initial synchronization.
                failureOperation = DisplaySyncOperation.RealtimeStart;
                var realtime = _realtimeFactory.Create(credential);
                lock (_stateLock) {
                    _realtime = realtime;
                }

                // Handlers are attached before the client is started, so anything it raises while
                // starting already reaches them.
                Subscribe(realtime, generation, credential.BindingId);
                await realtime.StartAsync(cancellationToken);
                // A revocation or failure can stop the session while the realtime client starts;
                // polling begins only if the session is still active.
                if (IsNetworkActive(generation)) {
                    var poll = PollAsync(generation, sessionCancellation.Token);
                    lock (_stateLock) {
                        _pollTask = poll;
                    }

                    TrackBackground(poll);
                }
            }
            catch (Exception exception) {
                // Cancellation is not reported as an error, but the session is still torn down and
                // the exception rethrown.
                if (exception is not OperationCanceledException) {
                    ReportError(failureOperation, exception);
                }

                await AbortInitializationAsync(generation);
                throw;
            }
        }
        finally {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Reloading is a full restart: the old session stops and the stored binding is read again.
    /// </summary>
    public Task ReloadBindingAsync(CancellationToken cancellationToken = default) =>
        StartAsync(cancellationToken);

    public async ValueTask DisposeAsync() {
        await _lifecycleGate.WaitAsync();
        try {
            // A second dispose returns without doing anything.
            if (_disposed) {
                return;
            }

            lock (_stateLock) {
                _disposed = true;
                // Bumping the generation makes every in-flight callback stale before resources are
                // stopped.
                _generation++;
                _networkStopped = true;
            }

            await StopSessionAsync();
            await AwaitBackgroundTasksAsync();
            // Taking and releasing each gate waits for a synchronization or cache write still
            // inside it to leave before dispose completes.
            await _syncGate.WaitAsync();
            _syncGate.Release();
            await _cacheMutationGate.WaitAsync();
            _cacheMutationGate.Release();
        }
        finally {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Runs until the session token is cancelled: each round waits the poll interval, then
    /// synchronizes with changes preferred. Other failures are reported, the state is marked
    /// offline, and the loop keeps going.
    /// </summary>
    private async Task PollAsync(long generation, CancellationToken cancellationToken) {
        while (true) {
            try {
                await _delay(_pollInterval, cancellationToken);
                await SynchronizeSingleFlightAsync(generation, preferChanges: true, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                break;
            }
            catch (Exception exception) {
                ReportError(DisplaySyncOperation.Poll, exception);
                MarkOfflineAndExpire(generation);
            }
        }
    }

    private void Subscribe(
        IDeviceDisplayRealtimeClient realtime,
        long generation,
        Guid bindingId) {
        // The change payload is not used; each notification just queues an incremental
        // synchronization. Every handler captures the session generation, so events from a stopped
        // client are ignored.
        realtime.DisplayChanged += _ => QueueSynchronization(generation);
        // Only a revocation for this session's binding id ends the session; others are ignored.
        realtime.DeviceRevoked += revokedBindingId => {
            if (revokedBindingId == bindingId) {
                TrackBackground(HandleBindingRevokedAsync(generation));
            }
        };
        // While reconnecting or after the connection closes, the display shows offline and drops
        // messages already expired by server time; a reconnect queues a synchronization to catch
        // up.
        realtime.Reconnecting += () => MarkOfflineAndExpire(generation);
        realtime.Reconnected += () => QueueSynchronization(generation);
        realtime.Closed += () => MarkOfflineAndExpire(generation);
    }

    private void QueueSynchronization(long generation) {
        if (!IsNetworkActive(generation)) {
            return;
        }

        CancellationToken cancellationToken;
        lock (_stateLock) {
            // The token is read under the lock because a stop may be replacing the session at the
            // same moment; with no session, CancellationToken.None is used.
            cancellationToken = _sessionCancellation?.Token ?? CancellationToken.None;
        }

        TrackBackground(RunQueuedSynchronizationAsync(generation, cancellationToken));
    }

    /// <summary>
    /// Background form of a synchronization: cancellation of the session is silent, other failures
    /// are reported and the state marked offline.
    /// </summary>
    private async Task RunQueuedSynchronizationAsync(
        long generation,
        CancellationToken cancellationToken) {
        try {
            await SynchronizeSingleFlightAsync(generation, preferChanges: true, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        }
        catch (Exception exception) {
            ReportError(DisplaySyncOperation.QueuedSynchronization, exception);
            MarkOfflineAndExpire(generation);
        }
    }

    private async Task SynchronizeSingleFlightAsync(
        long generation,
        bool preferChanges,
        CancellationToken cancellationToken) {
        // Only one synchronization runs at a time; queued callers run one after another, each
        // reading the latest CurrentState.
        await _syncGate.WaitAsync(cancellationToken);
        try {
            var state = CurrentState;
            // Changes are used only when requested and a cursor exists; a state with cursor 0, or
            // no state at all, falls through to a full snapshot.
            var shouldUseChanges = preferChanges && state is not null && state.Cursor > 0;
            if (shouldUseChanges) {
                try {
                    await SynchronizeChangesAsync(generation, cancellationToken);
                    return;
                }
                catch (Exception exception) when (exception is not OperationCanceledException) {
                    await HandleSyncFailureAsync(generation, exception, DisplaySyncOperation.Changes);
                    // After a failed changes request only RecoveryRequired or InvalidDataException
                    // fall through to a snapshot; a server outage or terminal failure ends this
                    // run, and other exceptions were already rethrown by HandleSyncFailureAsync.
                    if (exception is not (DeviceDisplayException { Failure: DeviceDisplayFailure.RecoveryRequired }
                        or InvalidDataException)) {
                        return;
                    }
                }
            }

            try {
                await SynchronizeSnapshotAsync(generation, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException) {
                await HandleSyncFailureAsync(generation, exception, DisplaySyncOperation.Snapshot);
            }
        }
        finally {
            _syncGate.Release();
        }
    }

    private async Task SynchronizeSnapshotAsync(long generation, CancellationToken cancellationToken) {
        var credential = GetCurrentCredential(generation);
        var startedAt = GetUtcNow();
        var snapshot = await _api.GetSnapshotAsync(credential, cancellationToken);
        var receivedAt = GetUtcNow();
        // A new clock is calibrated from the server time and this request's send and receive
        // times, and its offset goes into the state built from the snapshot.
        ServerClock clock = new();
        clock.Calibrate(snapshot.ServerNow, startedAt, receivedAt);
        var state = DisplaySyncMerger.FromSnapshot(snapshot, clock.Offset);
        await SaveAndPublishAsync(state, generation, cancellationToken);
    }

    private async Task SynchronizeChangesAsync(long generation, CancellationToken cancellationToken) {
        // Thrown as InvalidDataException so the failure handling treats it as bad data and falls
        // back to a snapshot.
        var state = CurrentState
            ?? throw new InvalidDataException("当前同步状态缺失。");

        DisplayDelta delta;
        // Each page is requested from the cursor of the state produced by the previous page, then
        // merged, saved and published before the next request.
        do {
            var credential = GetCurrentCredential(generation);
            var requestedCursor = state.Cursor;
            var startedAt = GetUtcNow();
            delta = await _api.GetChangesAsync(
                credential,
                requestedCursor,
                ChangesPageSize,
                cancellationToken);
            var receivedAt = GetUtcNow();
            // The clock starts from the offset already stored in the state and is recalibrated
            // with this response's timing.
            ServerClock clock = ServerClock.FromCachedOffset(state.ServerOffset);
            clock.Calibrate(delta.ServerNow, startedAt, receivedAt);
            // A page that claims more data without advancing the cursor would loop forever;
            // requesting cursor 40 and getting 40 back with HasMore throws, which leads to a
            // snapshot fallback.
            if (delta.HasMore && delta.Cursor <= requestedCursor) {
                throw new InvalidDataException("分页增量 cursor 未前进。");
            }

            state = DisplaySyncMerger.ApplyDelta(state, delta, clock.Offset);
            await SaveAndPublishAsync(state, generation, cancellationToken);
        }
        while (delta.HasMore);
    }

    private async Task SaveAndPublishAsync(
        DisplaySyncState state,
        long generation,
        CancellationToken cancellationToken) {
        await _cacheMutationGate.WaitAsync(cancellationToken);
        try {
            // The session is checked again after the save, so a stop that happens during the write
            // still prevents the publish, though the written state stays in the cache.
            if (!IsNetworkActive(generation)) {
                return;
            }

            await _cacheStore.SaveAsync(state, GetUtcNow(), cancellationToken);
            if (IsNetworkActive(generation)) {
                Publish(state, generation);
            }
        }
        finally {
            _cacheMutationGate.Release();
        }
    }

    private void MarkOfflineAndExpire(long generation) {
        // Works from the state already shown; nothing happens when no state exists or the
        // generation is stale.
        var current = CurrentState;
        if (current is null || !IsCurrent(generation)) {
            return;
        }

        // Server time is estimated as local UTC plus the stored offset; with an offset of +30 s, a
        // message expiring 20 s after local now is already 10 s past expiry and is dropped.
        var serverNow = GetUtcNow() + current.ServerOffset;
        var unexpired = current.Messages
            .Where(message => message.ExpiresAt > serverNow)
            .ToArray();
        var offline = current with {
            Messages = unexpired,
            Status = DisplaySyncStatus.Offline
        };
        Publish(offline, generation);
    }

    private Task HandleBindingRevokedAsync(long generation) =>
        TransitionToTerminalAsync(
            generation,
            DisplaySyncStatus.BindingRevoked,
            clearBinding: true);

    /// <summary>
    /// Ends the session with a terminal status. Only the first caller for a generation gets past
    /// TryDetachSession, so a revocation event and an unauthorized response arriving together run
    /// this once.
    /// </summary>
    private async Task TransitionToTerminalAsync(
        long generation,
        DisplaySyncStatus status,
        bool clearBinding) {
        if (!TryDetachSession(
                generation,
                out var resources,
                out var credential)) {
            return;
        }

        var current = CurrentState;
        if (current is not null) {
            // Messages are cleared but ids and other fields kept; allowStopped is needed because
            // the detach already marked the network stopped.
            Publish(
                current with {
                    Messages = [],
                    Status = status
                },
                generation,
                allowStopped: true);
        }
        else if (credential is not null) {
            // With no current state, a placeholder with an empty class name, zero cursor and no
            // messages still carries the binding ids and status.
            Publish(
                new DisplaySyncState(
                    credential.BindingId,
                    credential.ClassId,
                    string.Empty,
                    0,
                    TimeSpan.Zero,
                    [],
                    status),
                generation,
                allowStopped: true);
        }
        else {
            Publish(null, generation, allowStopped: true);
        }

        // Cancelling stops the poll loop and queued synchronizations; the clears below use
        // CancellationToken.None so they still run afterwards.
        CancelSession(resources.Cancellation);

        if (clearBinding) {
            try {
                await _credentialStore.ClearBindingAsync(CancellationToken.None);
            }
            catch (Exception exception) {
                ReportError(DisplaySyncOperation.CredentialClear, exception);
            }
        }

        // The gate waits for any save already in progress, and later saves see the stopped session
        // and skip, so nothing is written back after the clear.
        await _cacheMutationGate.WaitAsync();
        try {
            try {
                await _cacheStore.ClearAsync(CancellationToken.None);
            }
            catch (Exception exception) {
                ReportError(DisplaySyncOperation.CacheClear, exception);
            }
        }
        finally {
            _cacheMutationGate.Release();
        }

        // The poll task is not awaited because this method can run inside that task, through a
        // failed poll synchronization, and awaiting it there would never complete.
        await StopResourcesAsync(resources, awaitPoll: false);
    }

    private bool TryDetachSession(
        long generation,
        out SessionResources resources,
        out DeviceBindingCredential? credential) {
        lock (_stateLock) {
            // Refuses when disposed, stale or already stopped; setting _networkStopped under the
            // same lock lets only one caller per generation detach.
            if (_disposed || generation != _generation || _networkStopped) {
                resources = default;
                credential = null;
                return false;
            }

            _networkStopped = true;
            // DetachSessionUnsafe is called only while _stateLock is held; it hands over the
            // session's resources and clears the fields so no other caller stops them again.
            resources = DetachSessionUnsafe();
            credential = _credential;
            _credential = null;
            return true;
        }
    }

    /// <summary>
    /// Stops whatever session exists, unconditionally, unlike TryDetachSession; used when starting
    /// and disposing.
    /// </summary>
    private async Task StopSessionAsync() {
        SessionResources resources;
        lock (_stateLock) {
            resources = DetachSessionUnsafe();
            _credential = null;
            _networkStopped = true;
        }

        CancelSession(resources.Cancellation);
        await StopResourcesAsync(resources, awaitPoll: true);
    }

    private SessionResources DetachSessionUnsafe() {
        var resources = new SessionResources(
            _sessionCancellation,
            _realtime,
            _pollTask);
        _sessionCancellation = null;
        _realtime = null;
        _pollTask = null;
        return resources;
    }

    /// <summary>
    /// Cancel can throw from registered callbacks; that failure is reported rather than
    /// interrupting the teardown.
    /// </summary>
    private void CancelSession(CancellationTokenSource? cancellation) {
        if (cancellation is null) {
            return;
        }

        try {
            cancellation.Cancel();
        }
        catch (Exception exception) {
            ReportError(DisplaySyncOperation.SessionCancellation, exception);
        }
    }

    /// <summary>
    /// Detaches a session whose initialization failed.
    /// </summary>
    private async Task AbortInitializationAsync(long generation) {
        if (!TryDetachSession(generation, out var resources, out _)) {
            return;
        }

        Publish(null, generation, allowStopped: true);
        CancelSession(resources.Cancellation);
        await StopResourcesAsync(resources, awaitPoll: true);
    }

    private async Task StopResourcesAsync(
        SessionResources resources,
        bool awaitPoll) {
        // Stop and dispose are attempted separately, so a failed stop still lets dispose run.
        if (resources.Realtime is not null) {
            try {
                await resources.Realtime.StopAsync();
            }
            catch (Exception exception) {
                ReportError(DisplaySyncOperation.RealtimeStop, exception);
            }

            try {
                await resources.Realtime.DisposeAsync();
            }
            catch (Exception exception) {
                ReportError(DisplaySyncOperation.RealtimeDispose, exception);
            }
        }

        if (awaitPoll && resources.PollTask is not null) {
            try {
                await resources.PollTask;
            }
            catch (OperationCanceledException) {
            }
            catch (Exception exception) {
                ReportError(DisplaySyncOperation.Poll, exception);
            }
        }

        // The token source is disposed last, after the poll task that used its token has been
        // awaited when requested.
        resources.Cancellation?.Dispose();
    }

    private DeviceBindingCredential GetCurrentCredential(long generation) {
        lock (_stateLock) {
            if (_disposed || _networkStopped || generation != _generation || _credential is null) {
                // An ended session surfaces as OperationCanceledException, which
                // SynchronizeSingleFlightAsync's failure handling lets pass without treating it as
                // a sync failure.
                throw new OperationCanceledException("展示同步会话已结束。");
            }

            return _credential;
        }
    }

    private bool IsNetworkActive(long generation) {
        lock (_stateLock) {
            return !_disposed && !_networkStopped && generation == _generation;
        }
    }

    /// <summary>
    /// Unlike IsNetworkActive, this ignores _networkStopped.
    /// </summary>
    private bool IsCurrent(long generation) {
        lock (_stateLock) {
            return !_disposed && generation == _generation;
        }
    }

    private void Publish(
        DisplaySyncState? state,
        long generation,
        bool allowStopped = false) {
        Action<DisplaySyncState>? stateChanged;
        lock (_stateLock) {
            // Updates from a disposed coordinator or an older generation are dropped; a stopped
            // session may publish only with allowStopped, as the clearing and terminal transitions
            // do.
            if (_disposed || generation != _generation || (!allowStopped && _networkStopped)) {
                return;
            }

            _currentState = state;
            stateChanged = StateChanged;
        }

        if (stateChanged is null) {
            return;
        }

        // The delegate was read under the lock and is invoked outside it; each subscriber runs
        // separately so one throwing does not stop the rest, and a null state is passed on to
        // clear the display.
        foreach (var subscriber in stateChanged.GetInvocationList().Cast<Action<DisplaySyncState>>()) {
            try {
                subscriber(state!);
            }
            catch (Exception exception) {
                ReportError(DisplaySyncOperation.StateSubscriber, exception);
            }
        }
    }

    private async Task HandleSyncFailureAsync(
        long generation,
        Exception exception,
        DisplaySyncOperation operation) {
        // Unauthorized clears the stored binding; UpgradeRequired stops the session but keeps the
        // binding.
        if (exception is DeviceDisplayException { Failure: DeviceDisplayFailure.Unauthorized }) {
            await TransitionToTerminalAsync(
                generation,
                DisplaySyncStatus.BindingRevoked,
                clearBinding: true);
            return;
        }

        if (exception is DeviceDisplayException { Failure: DeviceDisplayFailure.UpgradeRequired }) {
            await TransitionToTerminalAsync(
                generation,
                DisplaySyncStatus.UpgradeRequired,
                clearBinding: false);
            return;
        }

        // Transient server, recovery or data failures keep the binding and show offline (the caller
        // then falls back to a snapshot for recovery and bad data); other exceptions are rethrown
        // with their original stack.
        if (exception is DeviceDisplayException
                { Failure: DeviceDisplayFailure.ServerUnreachable or DeviceDisplayFailure.ServerError
                    or DeviceDisplayFailure.RecoveryRequired }
            or InvalidDataException) {
            ReportError(operation, exception);
            MarkOfflineAndExpire(generation);
            return;
        }

        ExceptionDispatchInfo.Capture(exception).Throw();
    }

    /// <summary>
    /// The continuation removes the task from the set whatever its outcome, running synchronously
    /// on the default scheduler.
    /// </summary>
    private void TrackBackground(Task task) {
        lock (_stateLock) {
            _backgroundTasks.Add(task);
        }

        _ = task.ContinueWith(
            completed => {
                lock (_stateLock) {
                    _backgroundTasks.Remove(completed);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task AwaitBackgroundTasksAsync() {
        // Loops because new tasks can be added while waiting; returns only once a copy of the set
        // is empty.
        while (true) {
            Task[] tasks;
            lock (_stateLock) {
                tasks = _backgroundTasks.ToArray();
            }

            if (tasks.Length == 0) {
                return;
            }

            try {
                await Task.WhenAll(tasks);
            }
            catch {
                // Each completed task has already reported its own failure.
            }
        }
    }

    /// <summary>
    /// Acquiring and releasing each gate waits until any synchronization or cache write inside it
    /// has left.
    /// </summary>
    private async Task DrainSynchronizationAsync() {
        await _syncGate.WaitAsync();
        _syncGate.Release();
        await _cacheMutationGate.WaitAsync();
        _cacheMutationGate.Release();
    }

    private readonly record struct SessionResources(
        CancellationTokenSource? Cancellation,
        IDeviceDisplayRealtimeClient? Realtime,
        Task? PollTask);

    private void ReportError(DisplaySyncOperation operation, Exception exception) {
        // Only the exception type name is passed on, not its message.
        var error = new DisplaySyncError(operation, exception.GetType().Name);
        Trace.TraceError(
            "展示同步操作失败：{0}，异常类型：{1}",
            operation,
            error.ExceptionType);
        var subscribers = ErrorOccurred;
        if (subscribers is null) {
            return;
        }

        foreach (var subscriber in
                 subscribers.GetInvocationList().Cast<Action<DisplaySyncError>>()) {
            try {
                subscriber(error);
            }
            catch (Exception subscriberException) {
                Trace.TraceError(
                    "展示同步错误订阅者执行失败：{0}",
                    subscriberException.GetType().Name);
            }
        }
    }

    /// <summary>
    /// All timestamps come from the injected TimeProvider, so expiry and clock calibration follow
    /// the supplied time.
    /// </summary>
    private DateTimeOffset GetUtcNow() => _timeProvider.GetUtcNow();
}
