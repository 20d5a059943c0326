using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RemoteMessageBoard.Client.Device;

/// <summary>
/// Posts the one-time code to the server and treats any reply it cannot fully verify as an unknown
/// outcome, not a rejection.
/// </summary>
public sealed class HttpDeviceBindingService : IDeviceBindingService
{
    /// <summary>
    /// Sent as the expected revision and required back in the response; a mismatch means the
    /// outcome is unknown.
    /// </summary>
    private const int OneTimeCodeRevision = 1;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly string _clientVersion;

    public HttpDeviceBindingService(HttpClient httpClient, string clientVersion)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // The request uses a relative path, so a base address is required.
        if (_httpClient.BaseAddress is null) throw new ArgumentException("HTTP 客户端必须配置服务端基址。", nameof(httpClient));
        ArgumentException.ThrowIfNullOrWhiteSpace(clientVersion);
        _clientVersion = clientVersion.Trim();
    }

    public async Task<DeviceBindingResult> BindAsync(
        string bindingCode,
        Guid deviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bindingCode);
        if (deviceId == Guid.Empty) throw new ArgumentException("设备标识不能为空。", nameof(deviceId));
        cancellationToken.ThrowIfCancellationRequested();

        var trimmedCode = bindingCode.Trim();
        // Same limit as the coordinator; here it is a programming error, so it throws instead of
        // returning a result.
        if (trimmedCode.Length > 128) throw new ArgumentException("绑定码格式无效。", nameof(bindingCode));

        // A fresh command id per call, so each attempt is a distinct command to the server.
        var request = new BindDeviceRequest(
            Guid.NewGuid(),
            OneTimeCodeRevision,
            trimmedCode,
            deviceId,
            _clientVersion);
        using var message = new HttpRequestMessage(HttpMethod.Post, "/api/device/bindings")
        {
            Content = JsonContent.Create(request)
        };

        HttpResponseMessage response;
        try
        {
            // Headers-only completion lets the status be checked before the body is read.
            response = await _httpClient.SendAsync(
                message,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            // A transport failure or cancellation after sending may still have bound the device on
            // the server, so it is not treated as a plain failure.
            return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
        }

        using (response)
        {
            // Only 200 is success; other 2xx codes fall through to OutcomeUnknown in MapFailure.
            if (response.StatusCode != HttpStatusCode.OK)
                return DeviceBindingResult.Rejected(MapFailure(response.StatusCode));

            DeviceBindingResponse? payload;
            try
            {
                // Read failures land in OutcomeUnknown because the server may already have
                // committed the binding.
                payload = await response.Content.ReadFromJsonAsync<DeviceBindingResponse>(
                    JsonOptions,
                    cancellationToken);
            }
            catch (JsonException)
            {
                return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
            }
            catch (NotSupportedException)
            {
                return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException)
            {
                return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
            }
            catch (OperationCanceledException)
            {
                return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
            }

            // Every identifier must be set and the device id must echo ours; otherwise the
            // response cannot be trusted as our binding.
            if (payload is null ||
                payload.BindingId == Guid.Empty ||
                payload.SchoolId == Guid.Empty ||
                payload.ClassId == Guid.Empty ||
                payload.DeviceId != deviceId ||
                payload.Revision != OneTimeCodeRevision ||
                !payload.TokenReturned ||
                string.IsNullOrWhiteSpace(payload.DeviceToken))
            {
                return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
            }

            return DeviceBindingResult.Success(
                new DeviceBindingCredential(payload.BindingId, payload.ClassId, payload.DeviceToken));
        }
    }

    /// <summary>
    /// Only these statuses are definite refusals; anything else, including 5xx, may have been
    /// applied server-side.
    /// </summary>
    private static DeviceBindingFailure MapFailure(HttpStatusCode statusCode)
    {
        return statusCode switch
        {
            HttpStatusCode.BadRequest => DeviceBindingFailure.InvalidCode,
            HttpStatusCode.Unauthorized => DeviceBindingFailure.Unauthorized,
            HttpStatusCode.Conflict => DeviceBindingFailure.Conflict,
            HttpStatusCode.UpgradeRequired => DeviceBindingFailure.UpgradeRequired,
            HttpStatusCode.TooManyRequests => DeviceBindingFailure.RateLimited,
            _ => DeviceBindingFailure.OutcomeUnknown
        };
    }

    private sealed record BindDeviceRequest(
        Guid CommandId,
        int ExpectedRevision,
        string Code,
        Guid DeviceId,
        string ClientVersion)
    {
        /// <summary>
        /// Masks the one-time code in any string form of the request.
        /// </summary>
        public override string ToString()
            => $"BindDeviceRequest {{ CommandId = {CommandId}, ExpectedRevision = {ExpectedRevision}, Code = ***, DeviceId = {DeviceId}, ClientVersion = {ClientVersion} }}";
    }

    private sealed record DeviceBindingResponse(
        Guid BindingId,
        Guid SchoolId,
        Guid ClassId,
        Guid DeviceId,
        string DeviceToken,
        int Revision,
        string MinimumSupportedVersion,
        bool TokenReturned)
    {
        /// <summary>
        /// Masks the device token in any string form of the response.
        /// </summary>
        public override string ToString()
            => $"DeviceBindingResponse {{ BindingId = {BindingId}, SchoolId = {SchoolId}, ClassId = {ClassId}, DeviceId = {DeviceId}, DeviceToken = ***, Revision = {Revision}, MinimumSupportedVersion = {MinimumSupportedVersion}, TokenReturned = {TokenReturned} }}";
    }
}
