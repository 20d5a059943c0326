namespace RemoteMessageBoard.Client.Sync;

/// <summary>
/// Keeps the last confirmed board in one JSON file so that a PC that starts offline still shows
/// it, marked as offline.
/// </summary>
public sealed class JsonDisplayCacheStore : IDisplayCacheStore
{
    private readonly string _filePath;

    public JsonDisplayCacheStore(string? filePath = null) => _filePath = filePath
        ?? JsonFileStore.DefaultPath("display-cache.json");

    public async Task<DisplaySyncState?> LoadAsync(Guid bindingId, Guid classId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        DisplaySyncState? cached;
        try
        {
            cached = await JsonFileStore.ReadAsync<DisplaySyncState>(_filePath, cancellationToken);
        }
        // A cache that cannot be read must not keep the sync from starting; the snapshot follows.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // A cache of another binding or class must never show on this board.
        if (cached?.Messages is null || cached.BindingId != bindingId || cached.ClassId != classId)
        {
            return null;
        }

        return cached with { Messages = Unexpired(cached, now), Status = DisplaySyncStatus.Offline };
    }

    public Task SaveAsync(DisplaySyncState state, DateTimeOffset now, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        return JsonFileStore.WriteAsync(_filePath, state with { Messages = Unexpired(state, now) }, cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        File.Delete(_filePath);
        return Task.CompletedTask;
    }

    /// <summary>Expiry is judged in server time, as the coordinator judges it.</summary>
    private static DisplaySyncMessage[] Unexpired(DisplaySyncState state, DateTimeOffset now) =>
        state.Messages.Where(message => message.ExpiresAt > now + state.ServerOffset).ToArray();
}
