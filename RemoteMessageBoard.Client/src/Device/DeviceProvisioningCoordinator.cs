/*
 * Sets up a device by binding it to the server and saving its management PIN. GetStartupStateAsync
 * reports whether a binding is already stored. BindAsync checks the input and hashes the PIN
 * before any store or network call. It then refuses if a binding already exists, gets the device
 * id, and asks the binding service for a credential. Last, it saves the binding and then the PIN
 * credential, in that order. Every failure becomes a DeviceProvisioningResult reason instead of an
 * exception, except cancellation before the final saves.
 */
using RemoteMessageBoard.Client.Security;

namespace RemoteMessageBoard.Client.Device;

public sealed class DeviceProvisioningCoordinator
{
    private readonly IDeviceBindingService _bindingService;
    private readonly IDeviceCredentialStore _deviceCredentialStore;
    private readonly IManagementPinCredentialStore _pinCredentialStore;
    private readonly ManagementPinHasher _pinHasher;

    public DeviceProvisioningCoordinator(
        IDeviceBindingService bindingService,
        IDeviceCredentialStore deviceCredentialStore,
        IManagementPinCredentialStore pinCredentialStore,
        ManagementPinHasher pinHasher)
    {
        _bindingService = bindingService ?? throw new ArgumentNullException(nameof(bindingService));
        _deviceCredentialStore = deviceCredentialStore ?? throw new ArgumentNullException(nameof(deviceCredentialStore));
        _pinCredentialStore = pinCredentialStore ?? throw new ArgumentNullException(nameof(pinCredentialStore));
        _pinHasher = pinHasher ?? throw new ArgumentNullException(nameof(pinHasher));
    }

    public async Task<DeviceProvisioningStartupState> GetStartupStateAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Whether setup is needed depends only on a stored binding being loadable; the PIN store
        // is not read here.
        return await _deviceCredentialStore.LoadBindingAsync(cancellationToken) is null
            ? DeviceProvisioningStartupState.RequiresSetup
            : DeviceProvisioningStartupState.Ready;
    }

    public async Task<DeviceProvisioningResult> BindAsync(
        string bindingCode,
        string newPin,
        string pinConfirmation,
        CancellationToken cancellationToken = default)
    {
        // The binding code must have non-whitespace content and be at most 128 characters after
        // trimming, so "  ABC  " counts as 3. The PIN and its confirmation must match exactly,
        // case included.
        if (string.IsNullOrWhiteSpace(bindingCode) ||
            bindingCode.Trim().Length > 128 ||
            !string.Equals(newPin, pinConfirmation, StringComparison.Ordinal))
        {
            return DeviceProvisioningResult.Rejected(DeviceProvisioningFailure.InvalidInput);
        }

        ManagementPinCredential pinCredential;
        try
        {
            // Hashing before any I/O means a PIN the hasher refuses with ArgumentException is
            // reported as InvalidInput with nothing stored or sent.
            pinCredential = _pinHasher.Hash(newPin);
        }
        catch (ArgumentException)
        {
            return DeviceProvisioningResult.Rejected(DeviceProvisioningFailure.InvalidInput);
        }

        // Cancellation is honoured only from here, after local validation and before the store and
        // service calls.
        cancellationToken.ThrowIfCancellationRequested();
        // An existing binding blocks a second bind, so the stored credential is never overwritten
        // here.
        if (await _deviceCredentialStore.LoadBindingAsync(cancellationToken) is not null)
            return DeviceProvisioningResult.Rejected(DeviceProvisioningFailure.AlreadyBound);

        var deviceId = await _deviceCredentialStore.GetOrCreateDeviceIdAsync(cancellationToken);
        // The trimmed code is sent, matching what the length check measured.
        var bindingResult = await _bindingService.BindAsync(bindingCode.Trim(), deviceId, cancellationToken);
        if (!bindingResult.IsSuccess || bindingResult.Credential is null)
            return DeviceProvisioningResult.Rejected(MapFailure(bindingResult.Failure));

        // After credential validation there is no user cancellation point. Final state commit is
        // intentionally uninterruptible.
        try
        {
            // Any exception from this save ends the method with BindingPersistenceFailed, and the
            // PIN is then not saved.
            await _deviceCredentialStore.SaveBindingAsync(bindingResult.Credential, CancellationToken.None);
        }
        catch
        {
            return DeviceProvisioningResult.Rejected(DeviceProvisioningFailure.BindingPersistenceFailed);
        }

        try
        {
            // This runs only after the binding save has completed. A failure here reports
            // PinPersistenceFailed even though that earlier save already finished.
            await _pinCredentialStore.ReplaceAsync(pinCredential, CancellationToken.None);
        }
        catch
        {
            return DeviceProvisioningResult.Rejected(DeviceProvisioningFailure.PinPersistenceFailed);
        }

        return DeviceProvisioningResult.Success();
    }

    /// <summary>
    /// Each listed binding failure maps to the provisioning failure with the same name; any other
    /// value falls through to ServerUnavailable.
    /// </summary>
    private static DeviceProvisioningFailure MapFailure(DeviceBindingFailure failure)
    {
        return failure switch
        {
            DeviceBindingFailure.InvalidCode => DeviceProvisioningFailure.InvalidCode,
            DeviceBindingFailure.Unauthorized => DeviceProvisioningFailure.Unauthorized,
            DeviceBindingFailure.Conflict => DeviceProvisioningFailure.Conflict,
            DeviceBindingFailure.UpgradeRequired => DeviceProvisioningFailure.UpgradeRequired,
            DeviceBindingFailure.RateLimited => DeviceProvisioningFailure.RateLimited,
            DeviceBindingFailure.OutcomeUnknown => DeviceProvisioningFailure.OutcomeUnknown,
            _ => DeviceProvisioningFailure.ServerUnavailable
        };
    }
}
