/*
 * Lets the user pick a video capture device, take a test JPEG snapshot from it, and save it as the
 * preferred camera only after that snapshot shows. Loading the window runs LoadAsync, which fills
 * the list and selects the saved device. The test button runs TestAsync, and the save button runs
 * SaveAsync. The _testedId field links the test and save steps, and the _closed token cancels any
 * pending work when the window closes.
 */
using Windows.Devices.Enumeration;
using System.IO;
using System.Security.Cryptography;
using RemoteMessageBoard.Client.Device;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RemoteMessageBoard.Client;

/// <summary>Lists physical cameras and confirms the choice with a test snapshot.</summary>
public sealed class CameraSelectionDialog : Window
{
    private readonly ComboBox _devices = new() { DisplayMemberPath = nameof(DeviceInformation.Name), Margin = new(0, 8, 0, 8) };
    private readonly Image _preview = new() { Height = 280, Stretch = Stretch.Uniform };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
    private readonly Button _test = new() { Content = "测试所选摄像头", Padding = new(12, 6, 12, 6) };
    private readonly Button _save = new() { Content = "画面正常，保存选择", IsEnabled = false, Padding = new(12, 6, 12, 6) };
    /// <summary>
    /// Cancelled in the Closed handler; every async call takes this token, directly or through a
    /// linked source.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Id of the device whose last test succeeded; null until then, and cleared on each selection
    /// change or new test, so SaveAsync refuses untested devices.
    /// </summary>
    private string? _testedId;

    public CameraSelectionDialog(Window owner)
    {
        Owner = owner; Title = "小黑板 · 选择摄像头"; Width = 600; Height = 510; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new(20) };
        panel.Children.Add(new TextBlock { Text = "选择一次并确认画面，以后拍照自动沿用。更换设备时再到这里修改。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_devices); panel.Children.Add(_test); panel.Children.Add(_preview); panel.Children.Add(_status); panel.Children.Add(_save);
        Content = panel;
        _devices.SelectionChanged += (_, _) => { _testedId = null; _save.IsEnabled = false; _preview.Source = null; };
        _test.Click += async (_, _) => await TestAsync();
        _save.Click += async (_, _) => await SaveAsync();
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => { _closed.Cancel(); _preview.Source = null; };
    }

    private async Task LoadAsync()
    {
        try
        {
            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask(_closed.Token);
            _devices.ItemsSource = devices;
            var saved = await new CameraPreferenceStore().LoadAsync(_closed.Token);
            // With no saved preference the first device is selected; if a preference exists but
            // its device is absent, selected is null and nothing is selected, which the status
            // message then reports.
            var selected = devices.FirstOrDefault(d => d.Id == saved?.DeviceId);
            _devices.SelectedItem = saved is null ? devices.FirstOrDefault() : selected;
            _status.Text = devices.Count == 0 ? "没有检测到摄像头。请检查连接，再重新打开此窗口。"
                : saved is not null && selected is null ? "上次选定的摄像头不在列表中。请重新选择，测试画面后保存。"
                : "点击测试，确认显示的是你希望拍摄的画面后保存。";
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested) { }
        catch (Exception ex) { _status.Text = $"读取摄像头失败（0x{ex.HResult:X8}）。"; }
    }

    /// <summary>
    /// Failure codes prefer the NativeError of a CameraAttemptException and fall back to the
    /// exception's HResult.
    /// </summary>
    private async Task TestAsync()
    {
        if (_devices.SelectedItem is not DeviceInformation device) return;
        // Locks the list and buttons during capture so the selection cannot change under a running
        // test; the finally block re-enables only test and list.
        _test.IsEnabled = false; _devices.IsEnabled = false; _save.IsEnabled = false; _status.Text = "正在测试所选摄像头……"; _preview.Source = null; _testedId = null;
        try
        {
            // Cancels after 20 seconds or when the window closes, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token); timeout.CancelAfter(TimeSpan.FromSeconds(20));
            var image = await new WindowsCameraSnapshotter(deviceId: device.Id).CaptureJpegAsync(timeout.Token);
            try
            {
                using var stream = new MemoryStream(image);
                // OnLoad decodes the pixels immediately, so the stream can be disposed and the
                // JPEG bytes zeroed right after; Freeze makes the bitmap immutable.
                var decoded = new BitmapImage(); decoded.BeginInit(); decoded.CacheOption = BitmapCacheOption.OnLoad; decoded.StreamSource = stream; decoded.EndInit(); decoded.Freeze();
                _preview.Source = decoded; _testedId = device.Id; _save.IsEnabled = true;
                _status.Text = "请确认画面正常；如果黑屏，请选择其他摄像头重新测试。";
            }
            finally { CryptographicOperations.ZeroMemory(image); }
        }
        catch (OperationCanceledException) { _status.Text = "摄像头测试超时，请尝试其他摄像头。"; }
        catch (Exception ex) { _status.Text = $"测试失败（0x{(ex as CameraAttemptException)?.NativeError ?? ex.HResult:X8}），请尝试其他摄像头。"; }
        finally { _test.IsEnabled = true; _devices.IsEnabled = true; }
    }

    private async Task SaveAsync()
    {
        // Ignores clicks unless the currently selected device is the one that last passed a test.
        if (_devices.SelectedItem is not DeviceInformation device || device.Id != _testedId) return;
        // Setting DialogResult closes the dialog and reports success to the caller.
        try { await new CameraPreferenceStore().SaveAsync(new(device.Id, device.Name), _closed.Token); DialogResult = true; }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested) { }
        catch (Exception ex) { _status.Text = $"保存失败（0x{ex.HResult:X8}），请重试。"; }
    }
}
