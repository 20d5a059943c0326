namespace RemoteMessageBoard.Client.Display;

/// <summary>Where the board's messages come from: the demo, the unconfigured placeholder or the sync.</summary>
public interface IDisplayMessageSource
{
    Task<DisplaySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}

public enum DisplayMessageStatus
{
    Active
}

/// <summary>One message as a source hands it to the board.</summary>
public sealed record DisplayMessageDto(
    Guid Id,
    string Author,
    string Content,
    DateTimeOffset PublishedAt,
    DateTimeOffset DisplayedAt,
    DateTimeOffset ExpiresAt,
    DisplayMessageStatus Status,
    int Revision);
