/*
 * Holds a one-way closed flag and a cancellation source for window shutdown: Close cancels the
 * token once and ignores repeat calls, and Dispose closes before disposing the source. CanContinue
 * checks both the flag and a token captured earlier.
 */
namespace RemoteMessageBoard.Client.Windowing;

/// <summary>
/// Owns the window shutdown signal used to reject late callbacks without leaking cancellation callbacks.
/// </summary>
public sealed class WindowLifecycleGate : IDisposable {
    private readonly CancellationTokenSource _cancellation = new();
    private int _isClosed;
    private int _isDisposed;

    public bool IsClosed => Volatile.Read(ref _isClosed) != 0;
    public CancellationToken Token => _cancellation.Token;

    public bool CanContinue(CancellationToken capturedToken) =>
        !IsClosed && !capturedToken.IsCancellationRequested;

    public void Close() {
        if (Interlocked.Exchange(ref _isClosed, 1) == 0) {
            _cancellation.Cancel();
        }
    }

    public void Dispose() {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0) {
            return;
        }

        Close();
        _cancellation.Dispose();
    }
}
