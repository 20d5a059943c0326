namespace RemoteMessageBoard.Client.Windowing;

public enum WindowCloseDecision
{
    Hide,
    Exit
}
