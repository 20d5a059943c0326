using System.Runtime.InteropServices;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace RemoteMessageBoard.Client.Device;

/// <summary>The camera the teacher chose and tested in CameraSelectionDialog.</summary>
public sealed record CameraPreference(string DeviceId, string Name);

public sealed class CameraPreferenceStore(string? filePath = null)
{
    private readonly string _filePath = filePath ?? JsonFileStore.DefaultPath("camera.json");

    public Task<CameraPreference?> LoadAsync(CancellationToken cancellationToken = default) =>
        JsonFileStore.ReadAsync<CameraPreference>(_filePath, cancellationToken);

    public Task SaveAsync(CameraPreference preference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preference);
        return JsonFileStore.WriteAsync(_filePath, preference, cancellationToken);
    }
}

/// <summary>A camera that could not take the photo, with the native HRESULT it gave.</summary>
public sealed class CameraAttemptException(int nativeError, Exception innerException)
    : Exception($"摄像头拍照失败（0x{nativeError:X8}）。", innerException)
{
    public int NativeError { get; } = nativeError;
}

/// <summary>Takes one JPEG photo from one camera through Windows.Media.Capture.</summary>
public sealed class WindowsCameraSnapshotter(string deviceId)
{
    public async Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var capture = new MediaCapture();
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = deviceId,
                StreamingCaptureMode = StreamingCaptureMode.Video,
            }).AsTask(cancellationToken);
            using var stream = new InMemoryRandomAccessStream();
            await capture.CapturePhotoToStreamAsync(ImageEncodingProperties.CreateJpeg(), stream).AsTask(cancellationToken);
            var image = new byte[stream.Size];
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)image.Length).AsTask(cancellationToken);
            reader.ReadBytes(image);
            return image;
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException)
        {
            // A camera in use, unplugged or blocked by privacy settings fails with an HRESULT that
            // the dialog shows, so the teacher can tell one from another.
            throw new CameraAttemptException(exception.HResult, exception);
        }
    }
}
