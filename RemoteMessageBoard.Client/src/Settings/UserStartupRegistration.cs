using Microsoft.Win32;

namespace RemoteMessageBoard.Client.Settings;

/// <summary>The Run command registered for the current user, null when none is.</summary>
public sealed record UserStartupRegistrationState(string? Command);

/// <summary>Whether the board starts when the Windows user signs in.</summary>
public interface IUserStartupRegistration
{
    UserStartupRegistrationState Capture();

    void SetEnabled(bool enabled);

    void Restore(UserStartupRegistrationState state);
}

/// <summary>The current user's Run key, which needs no administrator rights.</summary>
public sealed class WindowsUserStartupRegistration : IUserStartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RemoteMessageBoard";

    public UserStartupRegistrationState Capture()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return new UserStartupRegistrationState(key?.GetValue(ValueName) as string);
    }

    public void SetEnabled(bool enabled)
    {
        // The path is quoted because Windows splits an unquoted command at its first space.
        var processPath = Environment.ProcessPath ?? throw new InvalidOperationException("无法确定客户端程序路径。");
        Write(enabled ? $"\"{processPath}\"" : null);
    }

    public void Restore(UserStartupRegistrationState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        Write(state.Command);
    }

    private static void Write(string? command)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (command is null)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(ValueName, command);
        }
    }
}
