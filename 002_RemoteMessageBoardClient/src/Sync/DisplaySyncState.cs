using System.IO;

namespace RemoteMessageBoard.Client.Sync;

public sealed record DisplaySyncState(
  Guid BindingId,
  Guid ClassId,
  string ClassName,
  long Cursor,
  TimeSpan ServerOffset,
  IReadOnlyList<DisplaySyncMessage> Messages,
  DisplaySyncStatus Status);

public static class DisplaySyncMerger
{
  public static DisplaySyncState FromSnapshot(DisplaySnapshot snapshot, TimeSpan serverOffset)
  {
    ArgumentNullException.ThrowIfNull(snapshot);
    ValidateIdentity(snapshot.BindingId, snapshot.ClassId, snapshot.ClassName, snapshot.Cursor);
    ArgumentNullException.ThrowIfNull(snapshot.Messages);

    var messages = new Dictionary<Guid, DisplaySyncMessage>();
    foreach (var message in snapshot.Messages)
    {
      ValidateMessage(message);
      if (!messages.TryAdd(message.Id, message)) throw new InvalidDataException("Snapshot 包含重复的留言标识。");
    }
    // Expiry is judged by server time. Ties on DisplayedAt are ordered by Id to keep the order
    // stable.
    var values = messages.Values
      .Where(message => message.ExpiresAt > snapshot.ServerNow)
      .OrderByDescending(message => message.DisplayedAt)
      .ThenBy(message => message.Id)
      .ToArray();
    return new DisplaySyncState(snapshot.BindingId, snapshot.ClassId, snapshot.ClassName, snapshot.Cursor,
      serverOffset, values, DisplaySyncStatus.Online);
  }

  public static DisplaySyncState ApplyDelta(DisplaySyncState current, DisplayDelta delta, TimeSpan serverOffset)
  {
    ArgumentNullException.ThrowIfNull(current);
    ArgumentNullException.ThrowIfNull(delta);
    ValidateIdentity(current.BindingId, current.ClassId, current.ClassName, current.Cursor);
    ValidateIdentity(delta.BindingId, delta.ClassId, current.ClassName, delta.Cursor);
    ArgumentNullException.ThrowIfNull(current.Messages);
    ArgumentNullException.ThrowIfNull(delta.Events);

    if (delta.BindingId != current.BindingId || delta.ClassId != current.ClassId) throw new InvalidDataException("Delta 与当前设备绑定或班级不匹配。");
    if (delta.FromCursor < 0) throw new InvalidDataException("Delta 起始 cursor 无效。");
    // A FromCursor past our cursor would skip events we never saw, so the caller must fetch a
    // fresh snapshot.
    if (delta.FromCursor > current.Cursor) throw new InvalidDataException("Delta 与当前 cursor 之间存在缺口，必须重新获取 Snapshot。");
    // The cursor never moves backward. A delta may still start before our cursor and overlap it.
    if (delta.Cursor < delta.FromCursor || delta.Cursor < current.Cursor) throw new InvalidDataException("Delta cursor 不得倒退。");

    var expected = delta.FromCursor;
    foreach (var change in delta.Events)
    {
      // Events must run one by one from FromCursor + 1. For example, FromCursor 5 needs events 6,
      // 7, 8 and no more than delta.Cursor.
      if (change.Cursor != expected + 1 || change.Cursor > delta.Cursor) throw new InvalidDataException("Delta 事件 cursor 必须从起始 cursor 逐一连续递增。");
      ValidateEvent(change);
      expected = change.Cursor;
    }
    // An empty delta is accepted only when Cursor equals FromCursor. Otherwise the last event must
    // land exactly on delta.Cursor.
    if (delta.Cursor > delta.FromCursor && (delta.Events.Count == 0 || expected != delta.Cursor))
      throw new InvalidDataException("Delta 响应 cursor 必须对应最后一个事件。");

    var messages = current.Messages.ToDictionary(message => message.Id);
    foreach (var change in delta.Events)
    {
      // Overlapping events were already applied. With cursor 10 and a delta from 8 to 12, events 9
      // and 10 are skipped and 11 and 12 are applied.
      if (change.Cursor <= current.Cursor) continue;
      // Removing an id that is not present does nothing.
      if (change.Operation == DisplayDeltaOperation.Remove) messages.Remove(change.MessageId!.Value);
      else
      {
        var message = change.Message!;
        // An older revision never replaces a newer one. An equal revision does overwrite.
        if (!messages.TryGetValue(message.Id, out var existing) || message.Revision >= existing.Revision)
          messages[message.Id] = message;
      }
    }

    var values = messages.Values
      .Where(message => message.ExpiresAt > delta.ServerNow)
      .OrderByDescending(message => message.DisplayedAt)
      .ThenBy(message => message.Id)
      .ToArray();
    // If nothing changed, the same instance is returned, so callers can detect a no-op by
    // reference.
    if (delta.Cursor == current.Cursor && current.ServerOffset == serverOffset
      && current.Status == DisplaySyncStatus.Online && current.Messages.SequenceEqual(values))
      return current;
    return current with { Cursor = delta.Cursor, ServerOffset = serverOffset, Messages = values, Status = DisplaySyncStatus.Online };
  }

  internal static void ValidateMessage(DisplaySyncMessage message)
  {
    if (message is null || message.Id == Guid.Empty || string.IsNullOrWhiteSpace(message.Author)
      || string.IsNullOrWhiteSpace(message.Content) || message.Revision < 1 || message.ExpiresAt <= message.DisplayedAt)
      throw new InvalidDataException("展示留言结构无效。");
  }

  private static void ValidateEvent(DisplayDeltaEvent change)
  {
    if (change.Cursor < 1) throw new InvalidDataException("Delta 事件 cursor 无效。");
    switch (change.Operation)
    {
      case DisplayDeltaOperation.Upsert:
        ValidateMessage(change.Message!);
        if (change.MessageId is not { } value || value == Guid.Empty || value != change.Message!.Id)
          throw new InvalidDataException("Upsert 事件的留言标识不一致。");
        break;
      case DisplayDeltaOperation.Remove:
        if (change.MessageId is not { } id || id == Guid.Empty || change.Message is not null)
          throw new InvalidDataException("Remove 事件结构无效。");
        break;
      default: throw new InvalidDataException("Delta 事件操作未知。");
    }
  }

  private static void ValidateIdentity(Guid bindingId, Guid classId, string className, long cursor)
  {
    if (bindingId == Guid.Empty || classId == Guid.Empty || string.IsNullOrWhiteSpace(className) || cursor < 0)
      throw new InvalidDataException("同步状态身份或 cursor 无效。");
  }
}
