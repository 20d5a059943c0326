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
	public static DisplayDeltaEvent Upsert(long cursor, DisplaySyncMessage message, DateTimeOffset occurredAt)
	{
		// Upsert also fills MessageId from message.Id, so consumers can key on MessageId for both
		// operations.
		return new DisplayDeltaEvent(cursor, DisplayDeltaOperation.Upsert, message.Id, message, occurredAt);
	}

	public static DisplayDeltaEvent Remove(long cursor, Guid messageId, DateTimeOffset occurredAt)
	{
		// A removal carries only the id; Message is always null here, so appliers must not
		// dereference it for Remove events.
		return new DisplayDeltaEvent(cursor, DisplayDeltaOperation.Remove, messageId, null, occurredAt);
	}
}

public sealed record DisplayDelta(
    Guid BindingId,
    Guid ClassId,
    long FromCursor,
    long Cursor,
    DateTimeOffset ServerNow,
    bool HasMore,
    IReadOnlyList<DisplayDeltaEvent> Events);
