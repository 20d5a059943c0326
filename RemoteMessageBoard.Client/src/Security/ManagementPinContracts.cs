namespace RemoteMessageBoard.Client.Security;

public interface IManagementPinVerifier
{
    /// <summary>False when no PIN is stored or the PIN does not match.</summary>
    Task<bool> VerifyAsync(string pin, CancellationToken cancellationToken = default);
}

/// <summary>Asks the user for the management PIN; the WPF dialog implements it.</summary>
public interface IManagementPinPrompt
{
    /// <summary>The PIN as typed, or null on cancel; the error text, when given, shows above it.</summary>
    string? RequestPin(string? errorMessage);

    /// <summary>A new PIN and its confirmation as typed, or null on cancel.</summary>
    (string Pin, string Confirmation)? RequestNewPin(string? errorMessage);
}

/// <summary>Redeems a teacher's one-time PIN reset code with the board server.</summary>
public interface IManagementPinResetCodeService
{
    Task<PinResetCodeResult> RedeemAsync(string resetCode, CancellationToken cancellationToken = default);
}

/// <summary>
/// Constructed only via Authorized or Rejected, so a failed result always carries an error code.
/// </summary>
public sealed class PinResetCodeResult
{
    private PinResetCodeResult(string? errorCode) => ErrorCode = errorCode;

    public bool IsAuthorized => ErrorCode is null;

    /// <summary>Null when authorized; otherwise the code MainWindow turns into a message.</summary>
    public string? ErrorCode { get; }

    public static PinResetCodeResult Authorized() => new(null);

    public static PinResetCodeResult Rejected(string errorCode)
    {
        // A rejection without a code would read as authorized.
        ArgumentException.ThrowIfNullOrWhiteSpace(errorCode);
        return new(errorCode);
    }
}
