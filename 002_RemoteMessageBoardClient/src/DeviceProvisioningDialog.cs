using System.Windows;
using System.Windows.Controls;

namespace RemoteMessageBoard.Client;

/// <summary>
/// Raw entries as typed. Nothing checks that the PIN is six digits or that both PIN entries match.
/// </summary>
internal sealed class DeviceProvisioningInput
{
    public DeviceProvisioningInput(string bindingCode, string pin, string pinConfirmation)
    {
        BindingCode = bindingCode;
        Pin = pin;
        PinConfirmation = pinConfirmation;
    }

    public string BindingCode { get; }
    public string Pin { get; }
    public string PinConfirmation { get; }

    /// <summary>
    /// Masks every value so logging or inspecting this object never reveals the code or PIN.
    /// </summary>
    public override string ToString() => "DeviceProvisioningInput { BindingCode = ***, Pin = ***, PinConfirmation = *** }";
}

internal sealed class DeviceProvisioningDialog
{
    private readonly Window _owner;
    public DeviceProvisioningDialog(Window owner) => _owner = owner ?? throw new ArgumentNullException(nameof(owner));

    /// <summary>
    /// Returns null when the user cancels or closes the window. Otherwise returns the three
    /// unvalidated strings.
    /// </summary>
    public DeviceProvisioningInput? Prompt()
    {
        var codeBox = new PasswordBox { MaxLength = 128, Margin = new(0, 6, 0, 12) };
        // MaxLength caps the PIN at six characters but allows fewer and non-digits.
        var pinBox = new PasswordBox { MaxLength = 6, Margin = new(0, 6, 0, 12) };
        var confirmationBox = new PasswordBox { MaxLength = 6, Margin = new(0, 6, 0, 12) };
        var panel = new StackPanel { Margin = new(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "请输入管理员或班主任在网页工作台或小程序生成的 10 分钟一次性绑定码，并设置 6 位管理 PIN。",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock { Text = "绑定码", Margin = new(0, 12, 0, 0) });
        panel.Children.Add(codeBox);
        panel.Children.Add(new TextBlock { Text = "管理 PIN" });
        panel.Children.Add(pinBox);
        panel.Children.Add(new TextBlock { Text = "再次输入管理 PIN" });
        panel.Children.Add(confirmationBox);
        panel.Children.Add(CreateButtons(out var cancel, out var confirm));

        var dialog = CreateDialog("设备首次绑定", panel);
        cancel.Click += (_, _) => dialog.DialogResult = false;
        confirm.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) => codeBox.Focus();
        // ShowDialog gives false or null for Cancel and the title-bar close alike, so both yield
        // null.
        return dialog.ShowDialog() == true
            ? new(codeBox.Password, pinBox.Password, confirmationBox.Password)
            : null;
    }

    private Window CreateDialog(string title, object content) => new()
    {
        Owner = _owner,
        Title = title,
        Content = content,
        Width = 360,
        SizeToContent = SizeToContent.Height,
        ResizeMode = ResizeMode.NoResize,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        ShowInTaskbar = false,
    };

    private static StackPanel CreateButtons(out Button cancel, out Button confirm)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        cancel = new Button { Content = "取消", MinWidth = 72, Margin = new(0, 0, 8, 0) };
        // IsDefault lets Enter confirm from any of the boxes.
        confirm = new Button { Content = "确定", MinWidth = 72, IsDefault = true };
        panel.Children.Add(cancel);
        panel.Children.Add(confirm);
        return panel;
    }
}
