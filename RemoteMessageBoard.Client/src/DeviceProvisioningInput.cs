namespace RemoteMessageBoard.Client;

/// <summary>
/// In-memory administrator input for local device first-use provisioning.
/// Do not log instances of this type because the properties contain secrets.
/// </summary>
internal sealed class DeviceProvisioningInput
{
    /// <summary>
    /// Initializes a provisioning input snapshot.
    /// </summary>
    /// <param name="bindingCode">One-time binding code.</param>
    /// <param name="pin">Requested local administrator PIN.</param>
    /// <param name="pinConfirmation">PIN confirmation value.</param>
    public DeviceProvisioningInput(
        string bindingCode,
        string pin,
        string pinConfirmation)
    {
        // Values are stored exactly as given, with no null, length or match check. Pin and
        // PinConfirmation may be empty or differ, so consumers must compare them. The get-only
        // properties keep the snapshot fixed after construction, and only ToString masks the
        // secrets.
        this.BindingCode = bindingCode;
        this.Pin = pin;
        this.PinConfirmation = pinConfirmation;
    }

    /// <summary>
    /// Gets the one-time binding code in memory.
    /// </summary>
    public string BindingCode { get; }

    /// <summary>
    /// Gets the requested local administrator PIN in memory.
    /// </summary>
    public string Pin { get; }

    /// <summary>
    /// Gets the local administrator PIN confirmation in memory.
    /// </summary>
    public string PinConfirmation { get; }

    /// <summary>
    /// Suppresses secret values in diagnostics and exception messages.
    /// </summary>
    public override string ToString() =>
        "DeviceProvisioningInput { BindingCode = ***, Pin = ***, PinConfirmation = *** }";
}
