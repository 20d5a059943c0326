namespace RemoteMessageBoard.Client.Security;

/// <summary>
/// Guards settings and exit: asks for the stored PIN until it matches or the user cancels, or,
/// when none is stored yet, has the user set one.
/// </summary>
public sealed class ManagementPinAuthorizer
{
    private readonly IManagementPinVerifier _verifier;
    private readonly IManagementPinCredentialStore _credentialStore;
    private readonly ManagementPinHasher _hasher;
    private readonly IManagementPinPrompt _prompt;

    public ManagementPinAuthorizer(
        IManagementPinVerifier verifier,
        IManagementPinCredentialStore credentialStore,
        ManagementPinHasher hasher,
        IManagementPinPrompt prompt)
    {
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _prompt = prompt ?? throw new ArgumentNullException(nameof(prompt));
    }

    public async Task<bool> AuthorizeAsync(CancellationToken cancellationToken = default)
    {
        // A PC in demo mode or not yet bound has no PIN; the first one guarded action sets it.
        if (await _credentialStore.LoadAsync(cancellationToken) is null)
            return await SetFirstPinAsync(cancellationToken);

        string? error = null;
        while (_prompt.RequestPin(error) is { } pin)
        {
            if (await _verifier.VerifyAsync(pin, cancellationToken)) return true;
            error = "PIN 不正确，请重试。";
        }
        return false;
    }

    private async Task<bool> SetFirstPinAsync(CancellationToken cancellationToken)
    {
        string? error = null;
        while (_prompt.RequestNewPin(error) is { } entry)
        {
            var credential = string.Equals(entry.Pin, entry.Confirmation, StringComparison.Ordinal)
                ? TryHash(entry.Pin)
                : null;
            if (credential is not null)
            {
                await _credentialStore.ReplaceAsync(credential, cancellationToken);
                return true;
            }
            error = "PIN 必须为 6 位数字且两次输入一致。";
        }
        return false;
    }

    private ManagementPinCredential? TryHash(string pin)
    {
        try
        {
            return _hasher.Hash(pin);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
