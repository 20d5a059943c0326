namespace RemoteMessageBoard.Client.Sync;

public enum DeviceDisplayFailure
{
    Unauthorized,
    UpgradeRequired,
    RecoveryRequired,
    ServerUnreachable,
    ServerError
}

/// <summary>A display request that the server refused or that did not reach it.</summary>
public sealed class DeviceDisplayException : Exception
{
    public DeviceDisplayException(DeviceDisplayFailure failure, Exception? innerException = null)
        : base($"展示同步请求失败：{failure}。", innerException)
    {
        Failure = failure;
    }

    public DeviceDisplayFailure Failure { get; }
}
