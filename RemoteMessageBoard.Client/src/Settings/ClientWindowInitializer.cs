using RemoteMessageBoard.Client.Display;

namespace RemoteMessageBoard.Client.Settings;

public static class ClientWindowInitializer
{
    /// <summary>
    /// The settings come first because the startup registration follows them; a registry failure
    /// is only recorded, since the board must still show its messages.
    /// </summary>
    public static async Task InitializeAsync(
        DisplayBoardController controller,
        IUserStartupRegistration startupRegistration,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(startupRegistration);
        await controller.LoadSettingsAsync(cancellationToken);
        try
        {
            startupRegistration.SetEnabled(controller.Settings.StartWithWindows);
        }
        catch (Exception exception)
        {
            controller.RecordNonSyncFailure(exception);
        }

        await controller.RefreshAsync(now, cancellationToken);
    }
}
