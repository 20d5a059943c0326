namespace RemoteMessageBoard.Client.Device;

/// <summary>None is reserved for success; DeviceBindingResult refuses a rejection without a reason.</summary>
public enum DeviceBindingFailure
{
    None,
    InvalidCode,
    Unauthorized,
    Conflict,
    UpgradeRequired,
    RateLimited,
    OutcomeUnknown
}

public enum DeviceProvisioningFailure
{
    None,
    InvalidInput,
    InvalidCode,
    Unauthorized,
    Conflict,
    UpgradeRequired,
    RateLimited,
    OutcomeUnknown,
    ServerUnavailable,
    AlreadyBound,
    BindingPersistenceFailed,
    PinPersistenceFailed
}

public enum DeviceProvisioningStartupState
{
    RequiresSetup,
    Ready
}

/// <summary>Redeems a one-time binding code with the board server.</summary>
public interface IDeviceBindingService
{
    Task<DeviceBindingResult> BindAsync(string bindingCode, Guid deviceId, CancellationToken cancellationToken = default);
}

/// <summary>
/// The machine's own device id, which outlives bindings, and the current binding, if any.
/// </summary>
public interface IDeviceCredentialStore
{
    Task<DeviceBindingCredential?> LoadBindingAsync(CancellationToken cancellationToken = default);

    Task SaveBindingAsync(DeviceBindingCredential credential, CancellationToken cancellationToken = default);

    Task ClearBindingAsync(CancellationToken cancellationToken = default);

    Task<Guid> GetOrCreateDeviceIdAsync(CancellationToken cancellationToken = default);
}
