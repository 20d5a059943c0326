/*
 * Holds a device binding's identifiers and token, and ToString prints the token as ***.
 */
namespace RemoteMessageBoard.Client.Device;

public sealed record DeviceBindingCredential(Guid BindingId, Guid ClassId, string DeviceToken)
{
    public override string ToString()
        => $"DeviceBindingCredential {{ BindingId = {BindingId}, ClassId = {ClassId}, DeviceToken = *** }}";
}
