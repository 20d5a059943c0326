namespace RemoteMessageBoard.Client.Display;

/// <summary>
/// Records compare by value, so two acknowledgements that differ only in Reported are unequal.
/// </summary>
public sealed record AcknowledgedMessage(Guid Id, int Revision, DateTimeOffset ExpiresAt, Guid? BindingId = null, bool Reported = false);
