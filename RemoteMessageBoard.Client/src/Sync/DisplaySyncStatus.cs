namespace RemoteMessageBoard.Client.Sync;

public enum DisplayDeltaOperation
{
    Upsert,
    Remove
}

/// <summary>
/// BindingRevoked and UpgradeRequired are terminal: the session stops and no message is shown.
/// </summary>
public enum DisplaySyncStatus
{
    Online,
    Offline,
    BindingRevoked,
    UpgradeRequired
}

/// <summary>The step of the sync that failed, as DeviceDisplaySyncCoordinator reports it.</summary>
public enum DisplaySyncOperation
{
    InitialSynchronization,
    Snapshot,
    Changes,
    Poll,
    QueuedSynchronization,
    RealtimeStart,
    RealtimeStop,
    RealtimeDispose,
    SessionCancellation,
    CredentialClear,
    CacheClear,
    StateSubscriber
}
