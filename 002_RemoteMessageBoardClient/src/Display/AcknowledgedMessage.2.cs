using System;

namespace RemoteMessageBoard.Client.Display;

/// <summary>一条留言在当前本地修订上的确认状态。</summary>
public sealed record AcknowledgedMessage(Guid Id, int Revision, DateTimeOffset ExpiresAt);
