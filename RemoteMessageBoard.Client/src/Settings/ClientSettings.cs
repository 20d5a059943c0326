using RemoteMessageBoard.Client.Display;

namespace RemoteMessageBoard.Client.Settings;

/// <summary>本机留言板窗口的设置。</summary>
public sealed record ClientSettings(DisplaySpeed Speed, double Width, bool IsTopmost, bool StartWithWindows)
{
    /// <summary>360 is the window's width in MainWindow.xaml.</summary>
    public static ClientSettings Default { get; } = new(DisplaySpeed.Standard, 360, true, true);
}

public static class ClientSettingsChangePolicy
{
    /// <summary>
    /// Only the changes that would let students move the board out of sight or stop it starting
    /// need the management PIN; speed and width are harmless.
    /// </summary>
    public static bool RequiresPin(ClientSettings current, ClientSettings proposed)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(proposed);
        return current.IsTopmost != proposed.IsTopmost || current.StartWithWindows != proposed.StartWithWindows;
    }
}
