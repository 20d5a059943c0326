/*
 * Exercises the HTTP client for classroom voice jobs and the file-based claim store. Each Api call
 * builds a new stub handler and stores it in _handler, so assertions on _handler.Requests see only
 * the last client made.
 */
using System.Net;
using RemoteMessageBoard.Client.Device;

namespace RemoteMessageBoard.Tests.Client;

public class ClassroomVoiceDeviceTests
{
    private static readonly DeviceBindingCredential Binding = new(Guid.NewGuid(), Guid.NewGuid(), "token");
    private static readonly Guid VoiceId = Guid.NewGuid();
    private StubHttpHandler _handler = null!;

    private HttpClassroomVoiceDeviceApi Api(Func<HttpRequestMessage, HttpResponseMessage> respond, string server = "https://board.test")
    {
        var client = StubHttpHandler.Client(respond, out _handler);
        client.BaseAddress = new Uri(server);
        return new(client, "1.0.8");
    }

    private static HttpResponseMessage Poll(Guid classId) =>
        StubHttpHandler.Json(new { serverNow = DateTimeOffset.UnixEpoch, jobs = new[] { new { id = VoiceId, classId } } });

    private static HttpResponseMessage Audio(string type, int length) => new() { Content = new ByteArrayContent(new byte[length]) { Headers = { ContentType = new(type) } } };

    [Fact]
    public async Task Polls_downloads_and_reports_with_headers()
    {
        // Requests whose path ends in "requests" are the poll, and every other path gets a 44-byte
        // WAV body.
        var api = Api(request => request.RequestUri!.AbsolutePath.EndsWith("requests") ? Poll(Binding.ClassId) : Audio("audio/wav", 44));
        Assert.Equal(VoiceId, Assert.Single((await api.PollAsync(Binding, default))!.Jobs).Id);
        Assert.Equal(".wav", (await api.DownloadAsync(Binding, VoiceId, default)).Extension);
        await api.FinishAsync(Binding, VoiceId, played: true, default);
        await api.FinishAsync(Binding, VoiceId, played: false, default);

        // Paths are shown relative to the voice-requests root: the poll itself, the audio
        // download, then the played and failure reports that FinishAsync picks by its played flag.
        Assert.Equal(new[] { "", $"/{VoiceId}/audio", $"/{VoiceId}/played", $"/{VoiceId}/failure" },
            _handler.Requests.Select(r => r.RequestUri!.AbsolutePath.Replace("/api/device/media/voice-requests", "")));
        Assert.All(_handler.Requests, r => Assert.Equal("Bearer token|1.0.8", $"{r.Headers.Authorization}|{r.Headers.GetValues("X-Client-Version").Single()}"));
    }

    [Fact]
    public async Task Poll_rules_503_other_class_and_https()
    {
        // A 503 gives null, meaning no jobs for now, and a job for another class is rejected as
        // bad data. An http base address fails before anything is sent, as the empty request list
        // from the last Api call shows.
        Assert.Null(await Api(_ => new(HttpStatusCode.ServiceUnavailable)).PollAsync(Binding, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => Api(_ => Poll(Guid.NewGuid())).PollAsync(Binding, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Api(_ => new(), "http://board.test").PollAsync(Binding, default));
        Assert.Empty(_handler.Requests);
    }

    /// <summary>
    /// 1 MiB of MPEG passes and text/plain fails. WAV bodies of 43 and 1048577 bytes fail, while 44
    /// bytes passed in the first test.
    /// </summary>
    [Theory]
    [InlineData("audio/mpeg", 1048576, ".mp3")]
    [InlineData("text/plain", 100, null)]
    [InlineData("audio/wav", 43, null)]
    [InlineData("audio/wav", 1048577, null)]
    public async Task Audio_type_and_size_are_checked(string type, int length, string? extension)
    {
        var download = Api(_ => Audio(type, length)).DownloadAsync(Binding, VoiceId, default);
        if (extension is null) await Assert.ThrowsAsync<InvalidDataException>(() => download);
        else Assert.Equal(extension, (await download).Extension);
    }

    [Fact]
    public async Task A_voice_is_claimed_once_per_binding()
    {
        using var folder = new TempDirectory();
        var claims = new FileRemoteVoiceClaimStore(folder.Path);
        // Claims are keyed by binding and voice: the same pair claims once, and a different
        // binding can claim the same voice again.
        Assert.True(await claims.TryClaimAsync(Binding.BindingId, VoiceId, default));
        Assert.False(await claims.TryClaimAsync(Binding.BindingId, VoiceId, default));
        Assert.True(await claims.TryClaimAsync(Guid.NewGuid(), VoiceId, default));
    }
}
