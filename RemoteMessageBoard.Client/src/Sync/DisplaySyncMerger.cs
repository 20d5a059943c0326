/*
 * Builds and advances the client's confirmed display state for one device binding from server
 * snapshots and incremental deltas. FromSnapshot validates a full message list and produces a
 * fresh Online state. ApplyDelta checks a delta against the current binding, class and cursor,
 * then replays only events newer than the current cursor. Both drop messages already expired at
 * the server's reported time and order the rest by DisplayedAt descending, then by Id. Any
 * inconsistency throws InvalidDataException, and because states are immutable records, the
 * caller's previous state stays intact.
 */
namespace RemoteMessageBoard.Client.Sync;

/// <summary>
/// Immutable projection of the latest confirmed display state for one binding.
/// </summary>
public sealed record DisplaySyncState(
    Guid BindingId,
    Guid ClassId,
    string ClassName,
    long Cursor,
    TimeSpan ServerOffset,
    IReadOnlyList<DisplaySyncMessage> Messages,
    DisplaySyncStatus Status);

/// <summary>
/// Synchronization policy shared by SignalR and polling.
/// </summary>
public static class DisplaySyncMerger
{
    /// <summary>Builds the initial state from a complete snapshot.</summary>
    /// <param name="snapshot">Server display snapshot.</param>
    /// <param name="serverOffset">Client-server offset calculated for this response.</param>
    public static DisplaySyncState FromSnapshot(DisplaySnapshot snapshot, TimeSpan serverOffset)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Cursor 0 is accepted; only negative cursors, empty ids and blank class names are
        // rejected.
        ValidateIdentity(snapshot.BindingId, snapshot.ClassId, snapshot.ClassName, snapshot.Cursor);
        ArgumentNullException.ThrowIfNull(snapshot.Messages);

        // Keying by Id makes a duplicate identifier fail the whole snapshot instead of one copy
        // silently overwriting the other.
        var messagesById = new Dictionary<Guid, DisplaySyncMessage>();
        foreach (var message in snapshot.Messages)
        {
            ValidateMessage(message);
            if (!messagesById.TryAdd(message.Id, message))
                throw new InvalidDataException("Snapshot 包含重复的留言标识。");
        }

        // A message stays visible only while ExpiresAt is strictly after the server time. Ties on
        // DisplayedAt are broken by Id, so the order is deterministic.
        var visible = messagesById.Values
            .Where(message => message.ExpiresAt > snapshot.ServerNow)
            .OrderByDescending(message => message.DisplayedAt)
            .ThenBy(message => message.Id)
            .ToArray();

        return new DisplaySyncState(
            snapshot.BindingId,
            snapshot.ClassId,
            snapshot.ClassName,
            snapshot.Cursor,
            serverOffset,
            visible,
            DisplaySyncStatus.Online);
    }

    /// <summary>Applies one validated incremental delta.</summary>
    /// <param name="current">Last confirmed display state.</param>
    /// <param name="delta">Server delta to merge.</param>
    /// <param name="serverOffset">Client-server offset calculated for this response.</param>
    public static DisplaySyncState ApplyDelta(
        DisplaySyncState current,
        DisplayDelta delta,
        TimeSpan serverOffset)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(delta);
        ValidateIdentity(current.BindingId, current.ClassId, current.ClassName, current.Cursor);
        // The delta carries no class name to check, so current.ClassName only fills the shared
        // validator's argument, and the record copy below keeps the current name.
        ValidateIdentity(delta.BindingId, delta.ClassId, current.ClassName, delta.Cursor);
        ArgumentNullException.ThrowIfNull(current.Messages);
        ArgumentNullException.ThrowIfNull(delta.Events);

        if (delta.BindingId != current.BindingId || delta.ClassId != current.ClassId)
            throw new InvalidDataException("Delta 与当前设备绑定或班级不匹配。");

        if (delta.FromCursor < 0)
            throw new InvalidDataException("Delta 起始 cursor 无效。");

        // Example: with current Cursor 10, FromCursor 12 is a gap and throws. FromCursor 8 is an
        // allowed overlap, and events at 9 and 10 are skipped during the merge.
        if (delta.FromCursor > current.Cursor)
            throw new InvalidDataException("Delta 与当前 cursor 之间存在缺口，必须重新获取 Snapshot。");

        // Older or already completed deltas can be received after retry/reconnect.
        // Never allow them to move Cursor backwards or revert messages that this
        // client has already confirmed.
        if (delta.Cursor < delta.FromCursor || delta.Cursor < current.Cursor)
            throw new InvalidDataException("Delta cursor 不得倒退。");

        // An empty response is valid: it may confirm that Cursor has advanced
        // without display-relevant changes.  Its starting cursor must still be
        // contiguous, which was checked above.  When events are present, the
        // returned Cursor must identify the last event in the continuous range.
        var expectedCursor = delta.FromCursor;
        foreach (var change in delta.Events)
        {
            // Example: FromCursor 8 with events 9, 10, 11 and Cursor 11 passes. Events 9 then 11
            // throw at 11, because 10 was expected.
            if (change.Cursor != expectedCursor + 1 || change.Cursor > delta.Cursor)
            {
                throw new InvalidDataException(
                    "Delta 事件 cursor 必须从起始 cursor 逐一连续递增。");
            }

            ValidateEvent(change);
            expectedCursor = change.Cursor;
        }

        // When Cursor equals FromCursor, any event would already have failed the range check
        // above, so such a delta is necessarily empty. A delta that advances must end exactly at
        // its last event.
        if (delta.Cursor > delta.FromCursor
            && (delta.Events.Count == 0 || expectedCursor != delta.Cursor))
        {
            throw new InvalidDataException("Delta 响应 cursor 必须对应最后一个事件。");
        }

        var messagesById = current.Messages.ToDictionary(message => message.Id);
        // Events already covered by current.Cursor are skipped, so a replayed overlap cannot
        // remove or revert messages this state has confirmed.
        foreach (var change in delta.Events.Where(change => change.Cursor > current.Cursor))
        {
            if (change.Operation == DisplayDeltaOperation.Remove)
            {
                // ValidateEvent guarantees MessageId for Remove. Removing an id that is not
                // present changes nothing.
                messagesById.Remove(change.MessageId!.Value);
                continue;
            }

            var incoming = change.Message!;
            // An equal revision replaces the stored message, so a resend of the same revision
            // takes the incoming payload. A lower revision is ignored.
            if (!messagesById.TryGetValue(incoming.Id, out var existing)
                || incoming.Revision >= existing.Revision)
            {
                messagesById[incoming.Id] = incoming;
            }
        }

        var visible = messagesById.Values
            .Where(message => message.ExpiresAt > delta.ServerNow)
            .OrderByDescending(message => message.DisplayedAt)
            .ThenBy(message => message.Id)
            .ToArray();

        // When cursor, offset, status and visible messages are all unchanged, the existing
        // instance is returned. Messages are compared element by element using their default
        // equality.
        if (delta.Cursor == current.Cursor
            && current.ServerOffset == serverOffset
            && current.Status == DisplaySyncStatus.Online
            && current.Messages.SequenceEqual(visible))
        {
            return current;
        }

        return current with
        {
            Cursor = delta.Cursor,
            ServerOffset = serverOffset,
            Messages = visible,
            Status = DisplaySyncStatus.Online
        };
    }

    /// <summary>
    /// Requires a non-empty Id, non-blank Author and Content, a Revision of at least 1, and
    /// ExpiresAt strictly after DisplayedAt.
    /// </summary>
    internal static void ValidateMessage(DisplaySyncMessage message)
    {
        if (message is null
            || message.Id == Guid.Empty
            || string.IsNullOrWhiteSpace(message.Author)
            || string.IsNullOrWhiteSpace(message.Content)
            || message.Revision < 1
            || message.ExpiresAt <= message.DisplayedAt)
        {
            throw new InvalidDataException("展示留言结构无效。");
        }
    }

    /// <summary>
    /// Upsert needs a valid message whose Id matches MessageId. Remove needs a non-empty MessageId
    /// and no message. Any other operation throws.
    /// </summary>
    private static void ValidateEvent(DisplayDeltaEvent change)
    {
        if (change.Cursor < 1)
            throw new InvalidDataException("Delta 事件 cursor 无效。");

        switch (change.Operation)
        {
            case DisplayDeltaOperation.Upsert:
                // ValidateMessage throws on a null message, so the null-forgiving access below is
                // reached only when a message exists.
                ValidateMessage(change.Message!);
                if (change.MessageId is null
                    || change.MessageId == Guid.Empty
                    || change.MessageId != change.Message!.Id)
                {
                    throw new InvalidDataException("Upsert 事件的留言标识不一致。");
                }

                break;
            case DisplayDeltaOperation.Remove:
                if (change.MessageId is null
                    || change.MessageId == Guid.Empty
                    || change.Message is not null)
                {
                    throw new InvalidDataException("Remove 事件结构无效。");
                }

                break;
            default:
                throw new InvalidDataException("Delta 事件操作未知。");
        }
    }

    /// <summary>
    /// Shared by snapshot and delta checks; it rejects empty ids, a blank class name and negative
    /// cursors.
    /// </summary>
    private static void ValidateIdentity(
        Guid bindingId,
        Guid classId,
        string className,
        long cursor)
    {
        if (bindingId == Guid.Empty || classId == Guid.Empty
            || string.IsNullOrWhiteSpace(className) || cursor < 0)
        {
            throw new InvalidDataException("同步状态身份或 cursor 无效。");
        }
    }
}
