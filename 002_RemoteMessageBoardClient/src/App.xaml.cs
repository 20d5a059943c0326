namespace RemoteMessageBoard.Client;

public partial class App : System.Windows.Application
{
}
