/*
 * Describes how a provisioning attempt ended and is built only through Success or Rejected. A
 * failed result therefore always carries a reason other than None.
 */
namespace RemoteMessageBoard.Client.Device;

public sealed class DeviceProvisioningResult
{
    private DeviceProvisioningResult(bool isSuccess, DeviceProvisioningFailure failure)
    {
        IsSuccess = isSuccess;
        Failure = failure;
    }

    public bool IsSuccess { get; }
    public DeviceProvisioningFailure Failure { get; }

    public static DeviceProvisioningResult Success()
        => new(true, DeviceProvisioningFailure.None);

    public static DeviceProvisioningResult Rejected(DeviceProvisioningFailure failure)
    {
        // Refusing None keeps IsSuccess false from ever pairing with an empty reason.
        if (failure == DeviceProvisioningFailure.None) throw new ArgumentOutOfRangeException(nameof(failure));
        return new(false, failure);
    }
}
