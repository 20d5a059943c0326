using RemoteMessageBoard.Client.Display;

namespace RemoteMessageBoard.Client.Sync;

/// <summary>
/// Ties the sync source to the window: each state change asks for a refresh through the window's
/// dispatcher, since the source raises it on whatever thread the sync runs on.
/// </summary>
public sealed class DisplaySyncWindowSession : IAsyncDisposable
{
    private readonly CoordinatorDisplayMessageSource _source;
    private readonly Action _onStateChanged;

    public DisplaySyncWindowSession(
        CoordinatorDisplayMessageSource source,
        Action<Action> dispatch,
        Action requestSynchronization)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(dispatch);
        ArgumentNullException.ThrowIfNull(requestSynchronization);
        _source = source;
        _onStateChanged = () => dispatch(requestSynchronization);
        _source.StateChanged += _onStateChanged;
    }

    public Task StartAsync(CancellationToken cancellationToken = default) =>
        _source.StartAsync(cancellationToken);

    /// <summary>Only a binding or PIN reset that succeeded has new credentials to load.</summary>
    public Task ReloadBindingAfterSuccessAsync(bool succeeded, CancellationToken cancellationToken = default) =>
        succeeded ? _source.ReloadBindingAsync(cancellationToken) : Task.CompletedTask;

    public ValueTask DisposeAsync()
    {
        _source.StateChanged -= _onStateChanged;
        return _source.DisposeAsync();
    }
}
