/*
 * Tests the window interaction coordinator's rules: closing hides the window until an explicit
 * exit has been requested, protected operations are exclusive, a closed window refuses every
 * request, and the lifecycle gate cancels its token once.
 */
using RemoteMessageBoard.Client.Windowing;

namespace RemoteMessageBoard.Tests.Client;

public class WindowingTests
{
    /// <summary>
    /// xUnit builds a new test class instance for each test, so every test starts from a fresh
    /// coordinator.
    /// </summary>
    private readonly WindowInteractionCoordinator _window = new();

    [Fact]
    public void Close_hides_until_exit_is_requested_once()
    {
        Assert.Equal(WindowCloseDecision.Hide, _window.RequestWindowClose());
        Assert.False(_window.IsVisible);
        Assert.True(_window.TryRequestExplicitExit());
        // Exit can be requested only once; the second request returns false.
        Assert.False(_window.TryRequestExplicitExit());
        Assert.Equal(WindowCloseDecision.Exit, _window.RequestWindowClose());
    }

    [Fact]
    public void One_protected_operation_at_a_time()
    {
        Assert.True(_window.TryBeginProtectedOperation());
        Assert.False(_window.TryBeginProtectedOperation());
        _window.EndProtectedOperation();
        Assert.True(_window.TryBeginProtectedOperation());
    }

    [Fact]
    public void A_closed_window_ignores_every_request()
    {
        Assert.True(_window.TryToggleManualPause(out var paused) && paused);
        _window.MarkClosed();
        // Each call here returns false, so || evaluates all five. paused was true before
        // MarkClosed and must still read true after the refused toggle.
        Assert.False(_window.TryShow() || _window.TryHide() || _window.TryToggleManualPause(out paused)
            || _window.TryBeginProtectedOperation() || _window.TryRequestExplicitExit());
        Assert.True(paused && !_window.IsVisible);
    }

    [Fact]
    public void Gate_cancels_once_and_checks_both()
    {
        var gate = new WindowLifecycleGate();
        var cancels = 0;
        gate.Token.Register(() => cancels++);
        Assert.True(gate.CanContinue(gate.Token));
        Assert.False(gate.CanContinue(new CancellationToken(canceled: true)));
        // Close followed by Dispose must fire the token's callbacks once, not twice.
        gate.Close();
        gate.Dispose();
        Assert.Equal(1, cancels);
        // After Close the gate refuses to continue, even with a token that can never be cancelled.
        Assert.False(gate.CanContinue(CancellationToken.None));
    }
}
