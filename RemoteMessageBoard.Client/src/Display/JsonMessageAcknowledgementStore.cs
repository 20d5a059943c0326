/*
 * Loads and saves acknowledged message revisions as a JSON file through JsonFileStore, filtering
 * out invalid or duplicate entries on load.
 */
namespace RemoteMessageBoard.Client.Display;

/// <summary>按 Windows 用户保存确认状态，进程重启后仍能隐藏已确认修订。</summary>
public sealed class JsonMessageAcknowledgementStore : IMessageAcknowledgementStore
{
    private readonly string _filePath;

    /// <summary>
    /// With no path given, the file name is resolved through JsonFileStore.DefaultPath.
    /// </summary>
    public JsonMessageAcknowledgementStore(string? filePath = null) => _filePath = filePath
        ?? JsonFileStore.DefaultPath("acknowledged-messages.json");

    public async Task<IReadOnlyList<AcknowledgedMessage>> LoadAsync(CancellationToken cancellationToken = default)
    {
        var loaded = await JsonFileStore.ReadAsync<AcknowledgedMessage[]>(_filePath, cancellationToken);
        // Drops entries with an empty id, a revision of zero or less, or a default expiry, and
        // keeps the first entry per id-revision pair; a null read gives an empty array.
        return loaded?.Where(message => message.Id != Guid.Empty && message.Revision > 0 && message.ExpiresAt != default)
            .DistinctBy(message => (message.Id, message.Revision))
            .ToArray() ?? Array.Empty<AcknowledgedMessage>();
    }

    public Task SaveAsync(IReadOnlyList<AcknowledgedMessage> messages, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(messages);
        return JsonFileStore.WriteAsync(_filePath, messages, cancellationToken);
    }
}
