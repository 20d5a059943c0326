namespace RemoteMessageBoard.Client;

/// <summary>Controlled startup switches.</summary>
internal sealed record ClientLaunchOptions(bool DemoMode)
{
    /// <summary>
    /// Demo mode is on if any argument is "--demo", in any letter case. All other arguments are
    /// ignored.
    /// </summary>
    public static ClientLaunchOptions Parse(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        return new(arguments.Any(argument => string.Equals(argument, "--demo", StringComparison.OrdinalIgnoreCase)));
    }
}
