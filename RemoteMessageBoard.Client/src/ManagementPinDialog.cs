using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RemoteMessageBoard.Client.Security;

namespace RemoteMessageBoard.Client;

/// <summary>
/// Modal prompt for the management PIN, or for a first PIN with its confirmation. The PINs are
/// handed back unvalidated; ManagementPinAuthorizer decides and calls again with the error text.
/// </summary>
internal sealed class ManagementPinDialog : IManagementPinPrompt
{
    private readonly Window _owner;

    public ManagementPinDialog(Window owner) => _owner = owner ?? throw new ArgumentNullException(nameof(owner));

    public string? RequestPin(string? errorMessage) =>
        Prompt(_owner, "管理 PIN", "请输入 6 位管理 PIN。", errorMessage, ("管理 PIN", 6))?[0];

    public (string Pin, string Confirmation)? RequestNewPin(string? errorMessage) =>
        Prompt(_owner, "设置管理 PIN", "本机尚未设置管理 PIN，请设置 6 位数字管理 PIN。", errorMessage,
            ("管理 PIN", 6), ("再次输入管理 PIN", 6)) is [var pin, var confirmation]
            ? (pin, confirmation)
            : null;

    /// <summary>
    /// Shows one masked box a field and returns what was typed, or null when the user cancels or
    /// closes the window.
    /// </summary>
    internal static string[]? Prompt(
        Window owner,
        string title,
        string text,
        string? errorMessage,
        params (string Label, int MaxLength)[] fields)
    {
        var panel = new StackPanel { Margin = new(20) };
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        if (errorMessage is not null)
        {
            // Above the boxes, so the reason is read before typing again.
            panel.Children.Add(new TextBlock
            {
                Text = errorMessage,
                Foreground = Brushes.Firebrick,
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 8, 0, 0),
            });
        }

        var boxes = fields.Select(field => new PasswordBox { MaxLength = field.MaxLength, Margin = new(0, 6, 0, 12) }).ToArray();
        for (var index = 0; index < fields.Length; index++)
        {
            panel.Children.Add(new TextBlock { Text = fields[index].Label, Margin = new(0, index == 0 ? 12 : 0, 0, 0) });
            panel.Children.Add(boxes[index]);
        }

        panel.Children.Add(DeviceProvisioningDialog.CreateButtons(out var cancel, out var confirm));
        var dialog = DeviceProvisioningDialog.CreateDialog(owner, title, panel);
        cancel.Click += (_, _) => dialog.DialogResult = false;
        confirm.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) => boxes[0].Focus();
        return dialog.ShowDialog() == true ? boxes.Select(box => box.Password).ToArray() : null;
    }
}
