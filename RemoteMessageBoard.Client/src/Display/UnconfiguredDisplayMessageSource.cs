/*
 * Supplies a fixed offline snapshot with no messages and no server time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteMessageBoard.Client.Display;

public sealed class UnconfiguredDisplayMessageSource : IDisplayMessageSource
{
    public Task<DisplaySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // Throws if already cancelled; otherwise returns an already-completed task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new DisplaySnapshot("留言板未绑定", Array.Empty<DisplayMessageDto>(), null, true, "设备同步尚未配置"));
    }
}
