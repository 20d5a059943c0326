namespace RemoteMessageBoard.Client.Device;

/// <summary>一次设备绑定请求的明确结果。</summary>
/// <remarks>Holds either a credential with no failure, or a failure with no credential.</remarks>
public sealed class DeviceBindingResult
{
    private DeviceBindingResult(DeviceBindingCredential? credential, DeviceBindingFailure failure)
    {
        Credential = credential;
        Failure = failure;
    }

    /// <summary>获取请求是否确认成功。</summary>
    /// <remarks>
    /// Both conditions are checked, so success requires a credential and a None failure together.
    /// </remarks>
    public bool IsSuccess => Credential is not null && Failure == DeviceBindingFailure.None;

    /// <summary>获取成功时的设备凭证。</summary>
    public DeviceBindingCredential? Credential { get; }

    /// <summary>获取失败时的具体原因。</summary>
    public DeviceBindingFailure Failure { get; }

    /// <summary>创建成功结果。</summary>
    /// <param name="credential">绑定成功后返回的令牌信封。</param>
    public static DeviceBindingResult Success(DeviceBindingCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        return new DeviceBindingResult(credential, DeviceBindingFailure.None);
    }

    /// <summary>创建失败结果。</summary>
    /// <param name="failure">具体失败原因；不得为零值。</param>
    public static DeviceBindingResult Rejected(DeviceBindingFailure failure)
    {
        // None is rejected so every failed result carries a real reason and never looks like
        // success.
        if (failure == DeviceBindingFailure.None)
        {
            throw new ArgumentOutOfRangeException(nameof(failure));
        }
        return new DeviceBindingResult(null, failure);
    }

    /// <summary>返回不会包含设备令牌的诊断文本。</summary>
    /// <remarks>Prints only whether a credential is present, never its contents.</remarks>
    public override string ToString()
        => nameof(DeviceBindingResult)
            + " { IsSuccess = " + IsSuccess
            + ", Failure = " + Failure
            + ", Credential = " + (Credential is null ? "null" : "***") + " }";
}
