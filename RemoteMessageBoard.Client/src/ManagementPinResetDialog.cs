using System.Windows;

namespace RemoteMessageBoard.Client;

/// <summary>
/// In-memory entries for a PIN reset, as typed. Do not log instances of this type because the
/// properties contain secrets.
/// </summary>
internal sealed class ManagementPinResetInput(string resetCode, string newPin, string pinConfirmation)
{
    public string ResetCode { get; } = resetCode;

    public string NewPin { get; } = newPin;

    public string PinConfirmation { get; } = pinConfirmation;

    /// <summary>
    /// Suppresses secret values in diagnostics and exception messages.
    /// </summary>
    public override string ToString() =>
        "ManagementPinResetInput { ResetCode = ***, NewPin = ***, PinConfirmation = *** }";
}

/// <summary>Modal prompt for the teacher's one-time reset code and a new management PIN.</summary>
internal sealed class ManagementPinResetDialog
{
    private readonly Window _owner;

    public ManagementPinResetDialog(Window owner) => _owner = owner ?? throw new ArgumentNullException(nameof(owner));

    /// <summary>Returns null when the user cancels or closes the window.</summary>
    public ManagementPinResetInput? Prompt() =>
        ManagementPinDialog.Prompt(
            _owner,
            "重置管理 PIN",
            "请输入班主任在网页工作台或小程序生成的一次性重置码，并设置新的 6 位管理 PIN。",
            null,
            ("重置码", 128),
            ("新管理 PIN", 6),
            ("再次输入新管理 PIN", 6)) is [var code, var pin, var confirmation]
            ? new ManagementPinResetInput(code, pin, confirmation)
            : null;
}
