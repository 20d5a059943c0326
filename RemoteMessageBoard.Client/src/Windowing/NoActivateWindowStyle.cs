using System.Runtime.InteropServices;

namespace RemoteMessageBoard.Client.Windowing;

/// <summary>Reads and writes a window's extended style (GWL_EXSTYLE).</summary>
public interface IWindowExtendedStyleAccessor
{
    nint GetExtendedStyle(nint windowHandle);

    void SetExtendedStyle(nint windowHandle, nint style);
}

public sealed class WindowsWindowExtendedStyleAccessor : IWindowExtendedStyleAccessor
{
    private const int GwlExStyle = -20;

    public nint GetExtendedStyle(nint windowHandle) => GetWindowLongPtr(windowHandle, GwlExStyle);

    public void SetExtendedStyle(nint windowHandle, nint style) => SetWindowLongPtr(windowHandle, GwlExStyle, style);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint windowHandle, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint windowHandle, int index, nint value);
}

public static class NoActivateWindowStyle
{
    private const nint WsExNoActivate = 0x08000000;

    /// <summary>
    /// Adds WS_EX_NOACTIVATE and keeps the other bits, so a click on the board never takes the
    /// focus from the program the class is working in.
    /// </summary>
    public static void Apply(nint windowHandle, IWindowExtendedStyleAccessor accessor)
    {
        ArgumentNullException.ThrowIfNull(accessor);
        accessor.SetExtendedStyle(windowHandle, accessor.GetExtendedStyle(windowHandle) | WsExNoActivate);
    }
}
