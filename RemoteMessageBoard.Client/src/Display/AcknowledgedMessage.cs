namespace RemoteMessageBoard.Client.Display;

/// <summary>一条留言在当前本地修订上的确认状态。</summary>
/// <remarks>
/// Records compare by value, so two acknowledgements that differ only in Reported are unequal.
/// </remarks>
public sealed record AcknowledgedMessage(Guid Id, int Revision, DateTimeOffset ExpiresAt, Guid? BindingId = null, bool Reported = false);
