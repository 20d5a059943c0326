namespace RemoteMessageBoard.Client.Windowing;

/// <summary>
/// Coordinates the user-visible window state with close, tray restore, pause, and explicit exit.
/// </summary>
public sealed class WindowInteractionCoordinator {
    /// <summary>
    /// Nonzero while a protected operation holds the slot; only one can hold it at a time.
    /// </summary>
    private int _protectedOperationInProgress;
    private int _explicitExitRequested;
    private int _isClosed;
    private bool _isVisible = true;
    private bool _isManuallyPaused;

    public bool IsVisible => _isVisible;
    public bool IsManuallyPaused => _isManuallyPaused;
    public bool IsExplicitExitRequested => Volatile.Read(ref _explicitExitRequested) != 0;

    /// <summary>
    /// Converts a normal close request into hide unless the process is explicitly exiting.
    /// </summary>
    public WindowCloseDecision RequestWindowClose() {
        // Once an explicit exit is requested, close really closes; otherwise the window is only
        // hidden so the process stays alive.
        if (IsExplicitExitRequested) {
            return WindowCloseDecision.Exit;
        }

        TryHide();
        return WindowCloseDecision.Hide;
    }

    public bool TryHide() {
        if (Volatile.Read(ref _isClosed) != 0) {
            return false;
        }

        _isVisible = false;
        return true;
    }

    public bool TryShow() {
        if (Volatile.Read(ref _isClosed) != 0) {
            return false;
        }

        _isVisible = true;
        return true;
    }

    /// <summary>
    /// Returns false and reports the unchanged pause flag after close, so callers can still show
    /// the current state.
    /// </summary>
    public bool TryToggleManualPause(out bool isPaused) {
        if (Volatile.Read(ref _isClosed) != 0) {
            isPaused = _isManuallyPaused;
            return false;
        }

        _isManuallyPaused = !_isManuallyPaused;
        isPaused = _isManuallyPaused;
        return true;
    }

    /// <summary>
    /// Fails when closed or when another protected operation already holds the slot; callers that
    /// get true must call EndProtectedOperation.
    /// </summary>
    public bool TryBeginProtectedOperation() =>
        Volatile.Read(ref _isClosed) == 0
        && Interlocked.CompareExchange(ref _protectedOperationInProgress, 1, 0) == 0;

    public void EndProtectedOperation() =>
        Interlocked.Exchange(ref _protectedOperationInProgress, 0);

    /// <summary>
    /// Succeeds at most once, and never after close, so exit handling runs a single time.
    /// </summary>
    public bool TryRequestExplicitExit() =>
        Volatile.Read(ref _isClosed) == 0
        && Interlocked.CompareExchange(ref _explicitExitRequested, 1, 0) == 0;

    /// <summary>
    /// Starts shutdown and makes later hide, show, and pause requests inert.
    /// </summary>
    public void MarkClosed() {
        // Set before clearing visibility so concurrent Try* calls see the closed flag and stay
        // inert.
        Interlocked.Exchange(ref _isClosed, 1);
        _isVisible = false;
    }
}
