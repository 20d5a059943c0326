namespace RemoteMessageBoard.Client.Windowing;

/// <summary>
/// Removes the tray icon exactly once, however often it is disposed: the explicit exit disposes it
/// and the window's Closed handler does again.
/// </summary>
public sealed class TrayIconLifetime(Action hide, Action dispose) : IDisposable
{
    private int _disposed;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Hiding first keeps a stale icon from lingering in the tray; the icon is released even
        // when hiding fails.
        try
        {
            hide();
        }
        finally
        {
            dispose();
        }
    }
}
