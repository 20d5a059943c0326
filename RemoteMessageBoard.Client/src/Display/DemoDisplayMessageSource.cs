/*
 * Supplies a local-only demo snapshot with one message and no sync or network involved.
 */
namespace RemoteMessageBoard.Client.Display;

public sealed class DemoDisplayMessageSource : IDisplayMessageSource
{
    /// <summary>
    /// A constant id keeps the message's identity stable across snapshots.
    /// </summary>
    private static readonly Guid DemoMessageId = Guid.Parse("0f66ce0b-fc06-4cd3-a72d-907b6c97f42a");
    private readonly DateTimeOffset _publishedAt;
    private readonly TimeProvider _timeProvider;

    public DemoDisplayMessageSource(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;

        // Publication time is fixed at construction, two minutes back, so every snapshot reports
        // the same value.
        _publishedAt = _timeProvider.GetLocalNow().AddMinutes(-2);
    }

    public Task<DisplaySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var presentationTime = _timeProvider.GetLocalNow();
        var message = new DisplayMessageDto(
            DemoMessageId,
            "小黑板演示",
            "欢迎体验小黑板！这是一条仅显示在本机的演示留言。",
            _publishedAt,
            _publishedAt,
            presentationTime.AddHours(8),
            DisplayMessageStatus.Active,
            1);

        return Task.FromResult(new DisplaySnapshot(
            "小黑板演示班",
            new[] { message },
            presentationTime,
            false,
            "暂无演示留言"));
    }
}
