/*
 * Holds an immutable message snapshot, with its versions, review rounds and audit entries, plus
 * two exceptions that report a revision mismatch or a reused command ID.
 */
namespace RemoteMessageBoard.Domain;

/// <summary>
/// Record equality compares the three lists by reference, so two snapshots with equal contents but
/// separate lists are not equal.
/// </summary>
public sealed record MessageSnapshot(
    Guid Id,
    Guid ParentId,
    string Content,
    DateTimeOffset SubmittedAt,
    MessageStatus Status,
    DateTimeOffset? ApprovedAt,
    DateTimeOffset? ExpiresAt,
    bool IsAnonymous,
    MessageRejectionReason? RejectionReason,
    string RejectionDetails,
    DateTimeOffset? ReviewedAt,
    DateTimeOffset? WithdrawnAt,
    int Revision,
    IReadOnlyList<MessageVersion> Versions,
    IReadOnlyList<MessageReviewRound> ReviewRounds,
    IReadOnlyList<MessageAuditEntry> AuditEntries);

/// <summary>
/// Because it derives from InvalidOperationException, handlers catching that base type also catch
/// this; the message text embeds both revision numbers.
/// </summary>
public sealed class MessageConcurrencyException : InvalidOperationException
{
    public MessageConcurrencyException(int expectedRevision, int actualRevision)
        : base($"留言已被修改：期望修订 {expectedRevision}，当前修订 {actualRevision}。")
    {
        ExpectedRevision = expectedRevision;
        ActualRevision = actualRevision;
    }

    public int ExpectedRevision { get; }
    public int ActualRevision { get; }
}

/// <summary>
/// Exposes the reused command ID, which also appears in the message text.
/// </summary>
public sealed class MessageIdempotencyConflictException : InvalidOperationException
{
    public MessageIdempotencyConflictException(Guid commandId)
        : base($"命令 ID {commandId} 已用于其他操作或内容。")
    {
        CommandId = commandId;
    }

    public Guid CommandId { get; }
}
