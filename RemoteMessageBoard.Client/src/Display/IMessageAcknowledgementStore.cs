namespace RemoteMessageBoard.Client.Display;

/// <summary>Keeps which message revisions the class has confirmed as received.</summary>
public interface IMessageAcknowledgementStore
{
    Task<IReadOnlyList<AcknowledgedMessage>> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(IReadOnlyList<AcknowledgedMessage> messages, CancellationToken cancellationToken = default);
}
