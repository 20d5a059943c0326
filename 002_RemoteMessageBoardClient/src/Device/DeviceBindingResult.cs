namespace RemoteMessageBoard.Client.Device;

/// <summary>
/// Holds either a credential with no failure, or a failure with no credential.
/// </summary>
public sealed class DeviceBindingResult
{
    private DeviceBindingResult(DeviceBindingCredential? credential, DeviceBindingFailure failure)
    {
        Credential = credential;
        Failure = failure;
    }

    /// <summary>
    /// Both conditions are checked, so success requires a credential and a None failure together.
    /// </summary>
    public bool IsSuccess => Credential is not null && Failure == DeviceBindingFailure.None;
    public DeviceBindingCredential? Credential { get; }
    public DeviceBindingFailure Failure { get; }

    public static DeviceBindingResult Success(DeviceBindingCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        return new DeviceBindingResult(credential, DeviceBindingFailure.None);
    }

    public static DeviceBindingResult Rejected(DeviceBindingFailure failure)
    {
        if (failure == DeviceBindingFailure.None) throw new ArgumentOutOfRangeException(nameof(failure));
        return new DeviceBindingResult(null, failure);
    }

    /// <summary>
    /// Prints only whether a credential is present, never its contents.
    /// </summary>
    public override string ToString()
        => $"DeviceBindingResult {{ IsSuccess = {IsSuccess}, Failure = {Failure}, Credential = {(Credential is null ? "null" : "***")} }}";
}
