namespace RemoteMessageBoard.Client.Settings;

/// <summary>按 Windows 用户保存留言板窗口设置。</summary>
public sealed class JsonClientSettingsStore
{
    private readonly string _filePath;

    public JsonClientSettingsStore(string? filePath = null) => _filePath = filePath
        ?? JsonFileStore.DefaultPath("client-settings.json");

    /// <summary>
    /// A missing or unreadable file, or one with an undefined speed or a width outside 300–800,
    /// gives the default settings, so a damaged file cannot leave the board unusable.
    /// </summary>
    public async Task<ClientSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        var settings = await JsonFileStore.ReadAsync<ClientSettings>(_filePath, cancellationToken);
        return settings is not null && Enum.IsDefined(settings.Speed) && settings.Width is >= 300 and <= 800
            ? settings
            : ClientSettings.Default;
    }

    public Task SaveAsync(ClientSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return JsonFileStore.WriteAsync(_filePath, settings, cancellationToken);
    }
}
