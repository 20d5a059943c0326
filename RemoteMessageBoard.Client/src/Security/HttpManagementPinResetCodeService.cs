using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using RemoteMessageBoard.Client.Device;

namespace RemoteMessageBoard.Client.Security;

/// <summary>
/// Posts the reset code with the device's binding token, and treats any reply that does not prove
/// a refusal as an unknown outcome, since the server may have used the code.
/// </summary>
public sealed class HttpManagementPinResetCodeService : IManagementPinResetCodeService
{
    private readonly HttpClient _httpClient;
    private readonly IDeviceCredentialStore _credentialStore;
    private readonly string _protocolVersion;

    public HttpManagementPinResetCodeService(
        HttpClient httpClient,
        IDeviceCredentialStore credentialStore,
        string protocolVersion)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _protocolVersion = protocolVersion ?? throw new ArgumentNullException(nameof(protocolVersion));
    }

    public async Task<PinResetCodeResult> RedeemAsync(string resetCode, CancellationToken cancellationToken = default)
    {
        var binding = await _credentialStore.LoadBindingAsync(cancellationToken);
        if (binding is null) return PinResetCodeResult.Rejected("device_not_bound");
        // Checked before sending, so a token already cancelled throws rather than reporting an
        // unknown outcome for a code that was never sent.
        cancellationToken.ThrowIfCancellationRequested();

        using HttpRequestMessage request = new(HttpMethod.Post, "/api/device/management-pin/reset")
        {
            Content = JsonContent.Create(new ResetRequest(Guid.NewGuid(), resetCode, _protocolVersion)),
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", binding.DeviceToken) }
        };
        request.Headers.TryAddWithoutValidation("X-Client-Version", _protocolVersion);
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            return Map(response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return PinResetCodeResult.Rejected("outcome_unknown");
        }
    }

    /// <summary>Statuses not listed, every 5xx among them, do not prove the code was refused.</summary>
    private static PinResetCodeResult Map(HttpStatusCode status) => status switch
    {
        HttpStatusCode.OK => PinResetCodeResult.Authorized(),
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => PinResetCodeResult.Rejected("device_not_bound"),
        HttpStatusCode.UpgradeRequired => PinResetCodeResult.Rejected("upgrade_required"),
        HttpStatusCode.TooManyRequests => PinResetCodeResult.Rejected("rate_limited"),
        HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.Gone
            => PinResetCodeResult.Rejected("invalid_code"),
        _ => PinResetCodeResult.Rejected("outcome_unknown")
    };

    private sealed record ResetRequest(Guid CommandId, string Code, string ClientVersion);
}
