namespace RemoteMessageBoard.Client;

/// <summary>
/// Command-line switches honoured by the local software.
/// </summary>
/// <param name="DemoMode">Whether offline sample data should be used.</param>
internal sealed record ClientLaunchOptions(bool DemoMode)
{
    /// <summary>
    /// Parses launch arguments without depending on WPF startup objects.
    /// </summary>
    /// <param name="arguments">Raw command-line arguments.</param>
    /// <returns>Normalised launch options.</returns>
    public static ClientLaunchOptions Parse(IEnumerable<string> arguments)
    {
        // Only a null sequence throws. An empty sequence is valid and leaves demo mode off.
        ArgumentNullException.ThrowIfNull(arguments);

        // A "--demo" argument anywhere, in any letter case, turns demo mode on, and repeats
        // change nothing. Variants such as "-demo" or "--demo=true" are ignored.
        var demoMode = arguments.Any(argument =>
            string.Equals(argument, "--demo", StringComparison.OrdinalIgnoreCase));
        return new ClientLaunchOptions(demoMode);
    }
}
