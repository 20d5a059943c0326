/*
 * Data records for display sync: a snapshot carries the whole message list at one cursor value,
 * while a delta carries cursor-tagged events that add, update or remove single messages, and both
 * carry the binding and class ids.
 */
namespace RemoteMessageBoard.Client.Sync;

public sealed record DisplaySyncError(
    DisplaySyncOperation Operation,
    string ExceptionType);

public sealed record DisplaySyncMessage(
    Guid Id,
    string Author,
    string Content,
    DateTimeOffset DisplayedAt,
    DateTimeOffset ExpiresAt,
    int Revision);

public sealed record DisplaySnapshot(
    Guid BindingId,
    Guid ClassId,
    string ClassName,
    long Cursor,
    DateTimeOffset ServerNow,
    IReadOnlyList<DisplaySyncMessage> Messages);

/// <summary>
/// Exactly one of the factory shapes is expected: Upsert with both fields set, Remove with Message
/// null.
/// </summary>
public sealed record DisplayDeltaEvent(
    long Cursor,
    DisplayDeltaOperation Operation,
    Guid? MessageId,
    DisplaySyncMessage? Message,
    DateTimeOffset OccurredAt)
{
    /// <summary>
    /// Upsert takes MessageId from the message itself, so the two ids always match and consumers
    /// can key on MessageId for both operations.
    /// </summary>
    public static DisplayDeltaEvent Upsert(long cursor, DisplaySyncMessage message, DateTimeOffset occurredAt)
        => new(cursor, DisplayDeltaOperation.Upsert, message.Id, message, occurredAt);

    /// <summary>
    /// Remove carries only the id and leaves Message null, so readers must check Operation before
    /// using Message.
    /// </summary>
    public static DisplayDeltaEvent Remove(long cursor, Guid messageId, DateTimeOffset occurredAt)
        => new(cursor, DisplayDeltaOperation.Remove, messageId, null, occurredAt);
}

public sealed record DisplayDelta(
    Guid BindingId,
    Guid ClassId,
    long FromCursor,
    long Cursor,
    DateTimeOffset ServerNow,
    bool HasMore,
    IReadOnlyList<DisplayDeltaEvent> Events);
