/*
 * Polls a server for voice playback jobs for one bound classroom device, downloads their audio and
 * reports each outcome, while a file store records which jobs this binding has already claimed.
 * Every request carries the binding's bearer token and a client version header. A poll response
 * fails as a whole if any job has an empty id or belongs to a different class.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace RemoteMessageBoard.Client.Device;

public sealed record RemoteVoiceJob(Guid Id, Guid ClassId, DateTimeOffset ExpiresAt, string? RequestedByName = null);

public sealed record RemoteVoicePoll(DateTimeOffset ServerNow, IReadOnlyList<RemoteVoiceJob> Jobs);

public sealed class HttpClassroomVoiceDeviceApi(HttpClient httpClient, string clientVersion)
{
    /// <summary>
    /// This is 1 MiB, used both as the declared-length limit and the actual-body limit.
    /// </summary>
    private const long MaxAudioBytes = 1048576;
    private const int MinAudioBytes = 44;

    public async Task<RemoteVoicePoll?> PollAsync(DeviceBindingCredential binding, CancellationToken cancellationToken)
    {
        using var response = await httpClient.SendAsync(NewRequest(HttpMethod.Get, "/api/device/media/voice-requests", binding), cancellationToken);
        // A 503 yields null rather than an exception, so callers can tell an unavailable service
        // apart from a failed request.
        if (response.StatusCode == HttpStatusCode.ServiceUnavailable) return null;
        response.EnsureSuccessStatusCode();
        var poll = await response.Content.ReadFromJsonAsync<RemoteVoicePoll>(cancellationToken);
        // A default ServerNow means the timestamp was missing or unset.
        if (poll is null || poll.ServerNow == default || poll.Jobs is null || poll.Jobs.Any(job => job.Id == Guid.Empty || job.ClassId != binding.ClassId))
            throw new InvalidDataException("语音任务响应无效。");
        return poll;
    }

    public async Task<(byte[] Content, string Extension)> DownloadAsync(DeviceBindingCredential binding, Guid voiceId, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets the media type and declared length be checked before the body
        // is buffered.
        using var response = await httpClient.SendAsync(NewRequest(HttpMethod.Get, $"/api/device/media/voice-requests/{voiceId}/audio", binding), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var extension = response.Content.Headers.ContentType?.MediaType switch
        {
            "audio/wav" => ".wav",
            "audio/mpeg" => ".mp3",
            _ => throw new InvalidDataException("语音格式无效。")
        };
        // A missing Content-Length makes this comparison false, so such responses are checked only
        // after reading. For example, a declared length of 2,000,000 throws here.
        if (response.Content.Headers.ContentLength > MaxAudioBytes) throw new InvalidDataException("语音文件过大。");
        var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (content.Length is < MinAudioBytes or > (int)MaxAudioBytes) throw new InvalidDataException("语音文件长度无效。");
        return (content, extension);
    }

    public async Task FinishAsync(DeviceBindingCredential binding, Guid voiceId, bool played, CancellationToken cancellationToken)
    {
        // The played flag picks the final path segment: "played" when true, "failure" when false.
        using var response = await httpClient.SendAsync(NewRequest(HttpMethod.Post, $"/api/device/media/voice-requests/{voiceId}/{(played ? "played" : "failure")}", binding), cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string path, DeviceBindingCredential binding)
    {
        // This is checked on every request, so a null or plain-HTTP BaseAddress throws before
        // anything is sent.
        if (httpClient.BaseAddress?.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("语音接口必须使用 HTTPS。");
        var request = new HttpRequestMessage(method, path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", binding.DeviceToken) } };
        request.Headers.TryAddWithoutValidation("X-Client-Version", clientVersion);
        return request;
    }
}

public sealed class FileRemoteVoiceClaimStore
{
    private readonly string _directory;

    public FileRemoteVoiceClaimStore(string? directory = null)
    {
        // A relative directory is resolved once, against the current directory at construction.
        _directory = Path.GetFullPath(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteMessageBoard", "Media", "VoiceClaims"));
    }

    public async Task<bool> TryClaimAsync(Guid bindingId, Guid voiceId, CancellationToken cancellationToken)
    {
        if (bindingId == Guid.Empty || voiceId == Guid.Empty) throw new ArgumentException("语音任务编号不能为空。");
        var path = Path.Combine(_directory, bindingId.ToString("N"), voiceId.ToString("N") + ".claim");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            // CreateNew fails if the claim file already exists, so only one creator wins for each
            // binding and voice pair.
            await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough | FileOptions.Asynchronous);
            await stream.WriteAsync(new byte[] { 1 }, cancellationToken);
            await stream.FlushAsync(cancellationToken);
            return true;
        }
        catch (IOException) when (File.Exists(path))
        {
            return false;
        }
    }
}
