namespace RemoteMessageBoard.Client;

/// <summary>
/// Modal local prompt for entering binding material without logging it.
/// </summary>
internal sealed class DeviceProvisioningDialog
{
    private readonly System.Windows.Window _owner;

    /// <summary>
    /// Initializes a prompt owned by the current application context.
    /// </summary>
    /// <param name="owner">Owning modal window.</param>
    public DeviceProvisioningDialog(System.Windows.Window owner)
    {
        // A null owner fails here rather than later, when the dialog's Owner is assigned.
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    /// <summary>
    /// Shows the modal prompt and returns raw in-memory credentials only
    /// when the administrator confirms it.
    /// </summary>
    /// <returns>The administrator input, or <c>null</c> if canceled.</returns>
    public DeviceProvisioningInput? Prompt()
    {
        // MaxLength limits only the character count, whether typed or pasted. The binding code
        // itself is not checked.
        System.Windows.Controls.PasswordBox codeBox =
            new System.Windows.Controls.PasswordBox { MaxLength = 128 };
        codeBox.Margin = new System.Windows.Thickness(0, 6, 0, 12);
        // Six is a maximum, not a requirement, and digits are not enforced. Shorter or
        // non-numeric PINs still reach the caller.
        System.Windows.Controls.PasswordBox pinBox =
            new System.Windows.Controls.PasswordBox { MaxLength = 6 };
        pinBox.Margin = new System.Windows.Thickness(0, 6, 0, 12);
        System.Windows.Controls.PasswordBox confirmationBox =
            new System.Windows.Controls.PasswordBox { MaxLength = 6 };
        confirmationBox.Margin = new System.Windows.Thickness(0, 6, 0, 12);
        System.Windows.Controls.StackPanel content =
            new System.Windows.Controls.StackPanel();
        content.Margin = new System.Windows.Thickness(20);
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "请输入管理员或班主任在网页工作台或小程序生成的 10 分钟一次性绑定码，并设置 6 位管理 PIN。",
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "绑定码",
            Margin = new System.Windows.Thickness(0, 12, 0, 0)
        });
        content.Children.Add(codeBox);
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = "管理 PIN" });
        content.Children.Add(pinBox);
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = "再次输入管理 PIN" });
        content.Children.Add(confirmationBox);

        System.Windows.Controls.Button cancel;
        System.Windows.Controls.Button confirm;
        // The buttons come back through out parameters so their Click handlers can be wired
        // after the dialog exists, since those handlers close over it.
        content.Children.Add(CreateButtons(out cancel, out confirm));
        System.Windows.Window dialog = CreateDialog(_owner, "设备首次绑定", content);
        // Setting DialogResult closes the modal window and becomes the return value of
        // ShowDialog. Closing through the title bar yields false.
        cancel.Click += (_, _) => { dialog.DialogResult = false; };
        confirm.Click += (_, _) => { dialog.DialogResult = true; };
        // Focus is deferred to Loaded because the box cannot take keyboard focus before the
        // window is shown.
        dialog.Loaded += (_, _) => { codeBox.Focus(); };
        // The passwords are read only after a confirmed close. Cancel, or any other close,
        // returns null, so no secret leaves the dialog.
        return dialog.ShowDialog() == true
            ? new DeviceProvisioningInput(
                codeBox.Password, pinBox.Password, confirmationBox.Password)
            : null;
    }

    /// <summary>
    /// Creates a non-resizable modal shell centred on the owning window.
    /// </summary>
    /// <param name="owner">Owning window.</param>
    /// <param name="title">Dialog title.</param>
    /// <param name="content">Dialog content.</param>
    /// <returns>Owned modal dialog.</returns>
    internal static System.Windows.Window CreateDialog(System.Windows.Window owner, string title, object content)
    {
        // CenterOwner depends on Owner being set. WPF rejects an owner window that has never
        // been shown. The fixed width with height-only sizing lets the prompt text wrap.
        return new System.Windows.Window
        {
            Owner = owner,
            Title = title,
            Content = content,
            Width = 360,
            SizeToContent = System.Windows.SizeToContent.Height,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
    }

    /// <summary>
    /// Creates the right-aligned row of cancel and confirm buttons.
    /// </summary>
    /// <param name="cancel">Cancel button.</param>
    /// <param name="confirm">Confirm button.</param>
    /// <returns>Button row.</returns>
    internal static System.Windows.Controls.StackPanel CreateButtons(
        out System.Windows.Controls.Button cancel,
        out System.Windows.Controls.Button confirm)
    {
        System.Windows.Controls.StackPanel row =
            new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
        cancel = new System.Windows.Controls.Button
        {
            Content = "取消",
            MinWidth = 72,
            Margin = new System.Windows.Thickness(0, 0, 8, 0)
        };
        // IsDefault makes Enter confirm. No button sets IsCancel, so Esc does not close the
        // dialog.
        confirm = new System.Windows.Controls.Button
        {
            Content = "确定",
            MinWidth = 72,
            IsDefault = true
        };
        row.Children.Add(cancel);
        row.Children.Add(confirm);
        return row;
    }
}
