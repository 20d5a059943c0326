/*
 * Tests PIN reset at two levels. The coordinator checks its input, redeems the trimmed code
 * through a code service, and only then hashes and stores the new PIN. The HTTP code service is
 * tested against a stubbed handler for its request shape, its status mapping and how it treats
 * thrown transport errors. The fakes write to one shared `_log`, so tests can assert both which
 * calls happened and their order.
 */
using System.Net;
using System.Text.Json;
using RemoteMessageBoard.Client.Device;
using RemoteMessageBoard.Client.Security;

namespace RemoteMessageBoard.Tests.Client.Security;

public sealed class ManagementPinResetTests
{
    private readonly List<string> _log = [];
    private readonly ManagementPinHasher _hasher = new();

    [Fact]
    public async Task Reset_redeems_the_trimmed_code_then_replaces_the_pin()
    {
        var store = new RecordingPinStore(_log);
        // A 128-character code wrapped in spaces is accepted, and the log shows it was redeemed
        // without the spaces.
        var code = new string('a', 128);

        var result = await Coordinator(PinResetCodeResult.Authorized(), store).ResetAsync($"  {code} ", "654321");

        Assert.True(result.IsAuthorized);
        // Redeem must come before replace, so a refused code can never overwrite the stored PIN.
        Assert.Equal([$"redeem {code}", "replace"], _log);
        Assert.True(_hasher.Verify("654321", store.Credential!));
    }

    /// <summary>
    /// A whitespace-only code, a long run of letters, and a five-digit PIN must each throw.
    /// </summary>
    [Theory]
    [InlineData(" ", "654321")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "654321")]
    [InlineData("code", "65432")]
    public async Task Invalid_input_throws_before_any_server_call(string code, string pin)
    {
        await Assert.ThrowsAsync<ArgumentException>(() => Coordinator(PinResetCodeResult.Authorized(), new RecordingPinStore(_log)).ResetAsync(code, pin));
        // The empty log shows that validation happens before the code service is called.
        Assert.Empty(_log);
    }

    [Fact]
    public async Task A_refused_code_leaves_the_pin_alone()
    {
        var result = await Coordinator(PinResetCodeResult.Rejected("invalid_code"), new RecordingPinStore(_log)).ResetAsync("code", "654321");

        Assert.Equal("invalid_code", result.ErrorCode);
        // Only the redeem is logged, so a rejected code leads to no replace call and its error
        // code reaches the result unchanged.
        Assert.Equal(["redeem code"], _log);
    }

    [Fact]
    public async Task A_failed_save_after_redeeming_reports_pin_persistence_failed()
    {
        // The store logs "replace" and then throws an `IOException`. The coordinator is expected
        // to turn this into a failed result rather than let the exception out.
        var result = await Coordinator(PinResetCodeResult.Authorized(), new RecordingPinStore(_log) { Fail = true }).ResetAsync("code", "654321");

        Assert.False(result.IsAuthorized);
        Assert.Equal("pin_persistence_failed", result.ErrorCode);
    }

    [Fact]
    public async Task Service_posts_the_code_with_the_binding_token_and_version()
    {
        var (service, handler) = Service(_ => new HttpResponseMessage(HttpStatusCode.OK));

        Assert.True((await service.RedeemAsync("code")).IsAuthorized);

        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("/api/device/management-pin/reset", request.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer token-1", request.Headers.Authorization!.ToString());
        Assert.Equal("1.0.8", Assert.Single(request.Headers.GetValues("X-Client-Version")));
        var body = JsonDocument.Parse(handler.Bodies[0]!).RootElement;
        // The body carries a fresh non-empty `commandId` next to the code and client version.
        Assert.NotEqual(Guid.Empty, body.GetProperty("commandId").GetGuid());
        Assert.Equal("code", body.GetProperty("code").GetString());
        Assert.Equal("1.0.8", body.GetProperty("clientVersion").GetString());
    }

    /// <summary>
    /// 401 and 403 map to `device_not_bound`, 426 to `upgrade_required`, 429 to `rate_limited`, and
    /// 400, 404, 409 and 410 to `invalid_code`. Anything else, including a 500 and a 201 success,
    /// maps to `outcome_unknown`.
    /// </summary>
    [Theory]
    [InlineData(401, "device_not_bound")]
    [InlineData(403, "device_not_bound")]
    [InlineData(426, "upgrade_required")]
    [InlineData(429, "rate_limited")]
    [InlineData(400, "invalid_code")]
    [InlineData(404, "invalid_code")]
    [InlineData(409, "invalid_code")]
    [InlineData(410, "invalid_code")]
    [InlineData(500, "outcome_unknown")]
    [InlineData(201, "outcome_unknown")]
    public async Task Service_maps_refusals_and_treats_the_rest_as_unknown(int status, string expected)
    {
        var (service, _) = Service(_ => new HttpResponseMessage((HttpStatusCode)status));

        Assert.Equal(expected, (await service.RedeemAsync("code")).ErrorCode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Service_reports_a_transport_failure_or_cancellation_after_sending_as_unknown(bool cancelled)
    {
        // The handler throws instead of answering, standing for a lost connection or a timeout
        // after the request went out.
        var (service, _) = Service(_ => throw (cancelled ? new TaskCanceledException() : new HttpRequestException()));

        Assert.Equal("outcome_unknown", (await service.RedeemAsync("code")).ErrorCode);
    }

    [Fact]
    public async Task Service_without_a_binding_sends_nothing()
    {
        var (service, handler) = Service(_ => new HttpResponseMessage(HttpStatusCode.OK), bound: false);

        Assert.Equal("device_not_bound", (await service.RedeemAsync("code")).ErrorCode);
        // With no stored binding, the service answers `device_not_bound` without sending any
        // request.
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// The fake service and the recording store share `_log` with the test, which lets one list
    /// capture the call order across both.
    /// </summary>
    private ManagementPinResetCoordinator Coordinator(PinResetCodeResult answer, RecordingPinStore store) =>
        new(new FakeResetCodeService(_log, answer), store, _hasher);

    private static (HttpManagementPinResetCodeService, StubHttpHandler) Service(Func<HttpRequestMessage, HttpResponseMessage> respond, bool bound = true)
    {
        // The bearer token "token-1" checked above comes from this binding; when `bound` is false
        // the binding is null.
        var credentials = new InMemoryDeviceCredentialStore { Binding = bound ? new DeviceBindingCredential(Guid.NewGuid(), Guid.NewGuid(), "token-1") : null };
        return (new HttpManagementPinResetCodeService(StubHttpHandler.Client(respond, out var handler), credentials, "1.0.8"), handler);
    }

    private sealed class FakeResetCodeService(List<string> log, PinResetCodeResult answer) : IManagementPinResetCodeService
    {
        public Task<PinResetCodeResult> RedeemAsync(string resetCode, CancellationToken cancellationToken = default)
        {
            log.Add($"redeem {resetCode}");
            return Task.FromResult(answer);
        }
    }

    /// <summary>
    /// Records each replace attempt in the shared log. When `Fail` is set it throws after logging,
    /// so the attempt still shows in the log.
    /// </summary>
    private sealed class RecordingPinStore(List<string> log) : IManagementPinCredentialStore
    {
        public bool Fail { get; init; }

        public ManagementPinCredential? Credential { get; private set; }

        public Task<ManagementPinCredential?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Credential);

        public Task ReplaceAsync(ManagementPinCredential credential, CancellationToken cancellationToken = default)
        {
            log.Add("replace");
            if (Fail) throw new IOException("disk full");
            Credential = credential;
            return Task.CompletedTask;
        }
    }
}
