/*
 * Keeps the management PIN's hash in a file through JsonFileStore, and checks a typed PIN by
 * reloading that file and comparing hashes.
 */
namespace RemoteMessageBoard.Client.Security;

/// <summary>Keeps the management PIN's hash in one JSON file and checks PINs against it.</summary>
public sealed class JsonManagementPinCredentialStore : IManagementPinCredentialStore, IManagementPinVerifier
{
    private readonly string _filePath;
    private readonly ManagementPinHasher _hasher;

    public JsonManagementPinCredentialStore(string? filePath = null, ManagementPinHasher? hasher = null)
    {
        _filePath = filePath ?? JsonFileStore.DefaultPath("management-pin.json");
        _hasher = hasher ?? new ManagementPinHasher();
    }

    /// <summary>
    /// A missing or unreadable file gives null, which ManagementPinAuthorizer takes to mean no PIN
    /// has been set yet.
    /// </summary>
    public Task<ManagementPinCredential?> LoadAsync(CancellationToken cancellationToken = default) =>
        JsonFileStore.ReadAsync<ManagementPinCredential>(_filePath, cancellationToken);

    public Task ReplaceAsync(ManagementPinCredential credential, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credential);
        return JsonFileStore.WriteAsync(_filePath, credential, cancellationToken);
    }

    public async Task<bool> VerifyAsync(string pin, CancellationToken cancellationToken = default)
    {
        // The file is read again on each call, so a PIN saved by a reset applies at once.
        var credential = await LoadAsync(cancellationToken);
        // With no stored credential, every PIN fails.
        return credential is not null && _hasher.Verify(pin, credential);
    }
}
