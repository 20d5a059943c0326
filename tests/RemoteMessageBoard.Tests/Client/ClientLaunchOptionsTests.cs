/*
 * Checks that demo mode turns on only for an argument equal to "--demo", in any case and at any
 * position, and not for "-demo", "--demo=true" or "demo".
 */
using RemoteMessageBoard.Client;

namespace RemoteMessageBoard.Tests.Client;

public class ClientLaunchOptionsTests
{
    [Theory]
    [InlineData(new[] { "board.exe", "--DEMO" }, true)]
    [InlineData(new[] { "--demo", "--other" }, true)]
    [InlineData(new string[0], false)]
    [InlineData(new[] { "board.exe", "-demo", "--demo=true", "demo" }, false)]
    public void Demo_mode_is_on_only_for_a_demo_switch(string[] arguments, bool demo) =>
        Assert.Equal(demo, ClientLaunchOptions.Parse(arguments).DemoMode);
}
