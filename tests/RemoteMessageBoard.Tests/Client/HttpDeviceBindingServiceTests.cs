/*
 * Tests HttpDeviceBindingService against a stub handler that by default returns _reply as a 200
 * JSON body. The client version and binding code are passed with spaces around them, so the
 * request body shows whether they are trimmed.
 */
using System.Net;
using System.Text.Json;
using RemoteMessageBoard.Client.Device;
using F = RemoteMessageBoard.Client.Device.DeviceBindingFailure;

namespace RemoteMessageBoard.Tests.Client;

public class HttpDeviceBindingServiceTests
{
    private static readonly Guid DeviceId = Guid.NewGuid();
    private readonly Dictionary<string, object?> _reply = new()
    {
        ["bindingId"] = Guid.NewGuid(), ["schoolId"] = Guid.NewGuid(), ["classId"] = Guid.NewGuid(), ["deviceId"] = DeviceId,
        ["deviceToken"] = "token", ["revision"] = 1, ["tokenReturned"] = true,
    };
    private StubHttpHandler _handler = null!;

    private Task<DeviceBindingResult> Bind(Func<HttpRequestMessage, HttpResponseMessage>? respond = null) =>
        new HttpDeviceBindingService(StubHttpHandler.Client(respond ?? (_ => StubHttpHandler.Json(_reply)), out _handler), " 1.0.8 ").BindAsync("  AB12 ", DeviceId);

    [Fact]
    public async Task Posts_trimmed_code_returns_credential()
    {
        var credential = (await Bind()).Credential;
        var request = Assert.Single(_handler.Requests);
        Assert.Equal("POST /api/device/bindings", $"{request.Method} {request.RequestUri!.AbsolutePath}");
        var body = JsonDocument.Parse(_handler.Bodies[0]!).RootElement;
        // Each request carries a non-empty commandId. expectedRevision is sent as 1, and the
        // reply's revision must match it.
        Assert.NotEqual(Guid.Empty, body.GetProperty("commandId").GetGuid());
        Assert.Equal($"1 AB12 {DeviceId} 1.0.8", string.Join(' ', new[] { "expectedRevision", "code", "deviceId", "clientVersion" }.Select(body.GetProperty)));
        // The credential takes bindingId, classId and the token, and schoolId is not part of it.
        Assert.Equal(new DeviceBindingCredential((Guid)_reply["bindingId"]!, (Guid)_reply["classId"]!, "token"), credential);
    }

    /// <summary>
    /// Only a 200 with a full reply succeeds. 201 and 502 both count as an unknown outcome, neither
    /// success nor a known rejection.
    /// </summary>
    [Theory]
    [InlineData(400, F.InvalidCode)]
    [InlineData(401, F.Unauthorized)]
    [InlineData(409, F.Conflict)]
    [InlineData(426, F.UpgradeRequired)]
    [InlineData(429, F.RateLimited)]
    [InlineData(201, F.OutcomeUnknown)]
    [InlineData(502, F.OutcomeUnknown)]
    public async Task Statuses_map_to_failures(int status, F expected) =>
        Assert.Equal(expected, (await Bind(_ => StubHttpHandler.Json(_reply, (HttpStatusCode)status))).Failure);

    /// <summary>
    /// A reply naming another device, lacking a token, carrying another revision or saying no token
    /// was returned cannot be matched to the request, so the outcome is unknown.
    /// </summary>
    [Theory]
    [InlineData("deviceId", "00000000-0000-0000-0000-000000000001")]
    [InlineData("deviceToken", null)]
    [InlineData("revision", 2)]
    [InlineData("tokenReturned", false)]
    public async Task Unverifiable_200_is_unknown(string field, object? value)
    {
        _reply[field] = value;
        Assert.Equal(F.OutcomeUnknown, (await Bind()).Failure);
    }

    [Fact]
    public async Task Transport_failure_is_unknown()
    {
        // Network errors, cancellations and malformed JSON each give an unknown outcome instead of
        // an exception.
        Assert.Equal(F.OutcomeUnknown, (await Bind(_ => throw new HttpRequestException())).Failure);
        Assert.Equal(F.OutcomeUnknown, (await Bind(_ => throw new TaskCanceledException())).Failure);
        Assert.Equal(F.OutcomeUnknown, (await Bind(_ => new() { Content = new StringContent("{") })).Failure);
    }
}
