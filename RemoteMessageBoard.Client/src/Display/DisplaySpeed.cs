namespace RemoteMessageBoard.Client.Display;

/// <summary>How long a page stays up: 40, 25 or 15 seconds.</summary>
public enum DisplaySpeed
{
    Slow,
    Standard,
    Fast
}

public enum PagePlaybackState
{
    Empty,
    Running,
    PausedByHover,
    PausedManually,
    PausedByHoverAndManual
}
