/*
 * Keeps the device id and the current binding in one JSON record through JsonFileStore. Saving,
 * clearing and id creation each read the whole record, then write it back with one field replaced,
 * so the other field is carried over. Calls are not serialised here, so two overlapping writes can
 * each start from the same old record.
 */
namespace RemoteMessageBoard.Client.Device;

/// <summary>
/// Keeps the machine's device id and its current binding in one JSON file, so clearing a binding
/// never changes the id the server knows this PC by.
/// </summary>
public sealed class JsonDeviceCredentialStore : IDeviceCredentialStore
{
    private readonly string _filePath;

    /// <summary>
    /// With no path given, the file is device.json under JsonFileStore's default location.
    /// </summary>
    public JsonDeviceCredentialStore(string? filePath = null) => _filePath = filePath
        ?? JsonFileStore.DefaultPath("device.json");

    public async Task<DeviceBindingCredential?> LoadBindingAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync(cancellationToken)).Binding;

    public async Task SaveBindingAsync(DeviceBindingCredential credential, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credential);
        var file = await ReadAsync(cancellationToken);
        await JsonFileStore.WriteAsync(_filePath, file with { Binding = credential }, cancellationToken);
    }

    public async Task ClearBindingAsync(CancellationToken cancellationToken = default)
    {
        var file = await ReadAsync(cancellationToken);
        await JsonFileStore.WriteAsync(_filePath, file with { Binding = null }, cancellationToken);
    }

    public async Task<Guid> GetOrCreateDeviceIdAsync(CancellationToken cancellationToken = default)
    {
        var file = await ReadAsync(cancellationToken);
        // Guid.Empty means no id has been created yet. Once one is written, later calls return
        // that same id.
        if (file.DeviceId != Guid.Empty)
        {
            return file.DeviceId;
        }

        var deviceId = Guid.NewGuid();
        await JsonFileStore.WriteAsync(_filePath, file with { DeviceId = deviceId }, cancellationToken);
        return deviceId;
    }

    private async Task<DeviceFile> ReadAsync(CancellationToken cancellationToken) =>
        await JsonFileStore.ReadAsync<DeviceFile>(_filePath, cancellationToken) ?? new DeviceFile(Guid.Empty, null);

    private sealed record DeviceFile(Guid DeviceId, DeviceBindingCredential? Binding);
}
