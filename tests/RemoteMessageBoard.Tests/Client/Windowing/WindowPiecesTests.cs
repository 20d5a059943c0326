/*
 * Tests two window helpers: the no-activate extended style is ORed into the window's existing
 * style through an accessor, and the tray icon lifetime disposes the icon even when hiding it
 * throws.
 */
using RemoteMessageBoard.Client.Windowing;

namespace RemoteMessageBoard.Tests.Client.Windowing;

public sealed class WindowPiecesTests
{
    [Fact]
    public void NoActivateStyleIsAddedAndOtherBitsKept()
    {
        var accessor = new StyleAccessor { Style = 0x00000088 };

        NoActivateWindowStyle.Apply(42, accessor);

        // 0x88 | 0x08000000 = 0x08000088: the new bit is added and the original bits survive.
        Assert.Equal((nint)0x08000088, accessor.Style);
        Assert.Equal((nint)42, accessor.Handle);
    }

    [Fact]
    public void TrayIconIsHiddenThenDisposedOnceEvenWhenHidingFails()
    {
        var calls = new List<string>();
        var lifetime = new TrayIconLifetime(
            () =>
            {
                calls.Add("hide");
                throw new InvalidOperationException();
            },
            () => calls.Add("dispose"));

        Assert.Throws<InvalidOperationException>(lifetime.Dispose);
        // The second Dispose must neither rethrow nor run hide or dispose again.
        lifetime.Dispose();

        Assert.Equal(["hide", "dispose"], calls);
    }

    private sealed class StyleAccessor : IWindowExtendedStyleAccessor
    {
        public nint Style { get; set; }

        public nint Handle { get; private set; }

        public nint GetExtendedStyle(nint windowHandle) => Style;

        /// <summary>
        /// Records the handle as well as the style, so the test can check that the style was
        /// written to the window handle passed to Apply.
        /// </summary>
        public void SetExtendedStyle(nint windowHandle, nint style) => (Handle, Style) = (windowHandle, style);
    }
}
