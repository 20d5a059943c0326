namespace RemoteMessageBoard.Client.Security;

/// <summary>
/// Validates input, hashes the new PIN, redeems the teacher's one-time code, then replaces the
/// stored PIN.
/// </summary>
public sealed class ManagementPinResetCoordinator
{
    private const int MaximumResetCodeLength = 128;
    private readonly IManagementPinResetCodeService _resetCodeService;
    private readonly IManagementPinCredentialStore _pinCredentialStore;
    private readonly ManagementPinHasher _pinHasher;

    public ManagementPinResetCoordinator(
        IManagementPinResetCodeService resetCodeService,
        IManagementPinCredentialStore pinCredentialStore,
        ManagementPinHasher pinHasher)
    {
        _resetCodeService = resetCodeService ?? throw new ArgumentNullException(nameof(resetCodeService));
        _pinCredentialStore = pinCredentialStore ?? throw new ArgumentNullException(nameof(pinCredentialStore));
        _pinHasher = pinHasher ?? throw new ArgumentNullException(nameof(pinHasher));
    }

    /// <summary>Malformed input throws ArgumentException, which MainWindow reports as invalid format.</summary>
    public async Task<PinResetCodeResult> ResetAsync(
        string resetCode,
        string newPin,
        CancellationToken cancellationToken = default)
    {
        // The limit applies to the trimmed code, which is what the server receives.
        if (string.IsNullOrWhiteSpace(resetCode) || resetCode.Trim().Length > MaximumResetCodeLength)
        {
            throw new ArgumentException("重置码格式无效。", nameof(resetCode));
        }
        // Hashed before any server call, so a PIN the hasher refuses never consumes the one-time
        // code.
        var credential = _pinHasher.Hash(newPin);

        var result = await _resetCodeService.RedeemAsync(resetCode.Trim(), cancellationToken);
        if (!result.IsAuthorized) return result;

        // The code is already spent, so the save is not cancelled part-way.
        try
        {
            await _pinCredentialStore.ReplaceAsync(credential, CancellationToken.None);
        }
        catch
        {
            return PinResetCodeResult.Rejected("pin_persistence_failed");
        }
        return result;
    }
}
