/*
 * Sends a device's one-time binding code to the server and turns the reply into a binding result.
 * A 200 reply is accepted only when its body parses and its identifiers, revision and token check
 * out. Any other 200 reply, a failed send or a failed body read gives OutcomeUnknown. Other status
 * codes map to specific failures. The request and response records mask the code and the token in
 * their diagnostic text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RemoteMessageBoard.Client.Device;

/// <summary>
/// 调用服务端设备绑定接口。
/// </summary>
/// <remarks>
/// <para>仅接受显式基址的独立 HTTP 客户端，不访问宿主文档或全局默认地址。远程终止和取消都可能携带未知结果；任何无法确认成功的情况都将令牌保持在本方法之外。</para>
/// <para>Posts the one-time code to the server and treats any reply it cannot fully verify as an
/// unknown outcome, not a rejection.</para>
/// </remarks>
public sealed class HttpDeviceBindingService : IDeviceBindingService
{
    /// <summary>
    /// The request sends this as ExpectedRevision, and BindAsync requires the response's Revision
    /// to equal it before accepting a token.
    /// </summary>
    private const int OneTimeCodeRevision = 1;
    private const int MaximumBindingCodeLength = 128;
    /// <summary>
    /// Web defaults make JSON property names camelCase and match them case-insensitively, so the
    /// records' PascalCase members map to the server's fields.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly string _clientVersion;

    /// <summary>
    /// 创建设备绑定服务。
    /// </summary>
    /// <param name="httpClient">调用方拥有并配置了服务端根目录作为基址的独立 HTTP 客户端；其生命周期不由本服务释放。</param>
    /// <param name="clientVersion">客户端版本；请求只发送会话无关的设备类与版本字段。</param>
    public HttpDeviceBindingService(HttpClient httpClient, string clientVersion)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // The request below uses the relative path "/api/device/bindings", which only resolves
        // against a configured base address.
        if (_httpClient.BaseAddress is null)
        {
            throw new ArgumentException("HTTP 客户端必须配置服务端基址。", nameof(httpClient));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(clientVersion);
        _clientVersion = clientVersion.Trim();
    }

    /// <inheritdoc />
    public async Task<DeviceBindingResult> BindAsync(
        string bindingCode,
        Guid deviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bindingCode);
        if (deviceId == Guid.Empty)
        {
            throw new ArgumentException("设备标识不能为空。", nameof(deviceId));
        }
        // Cancellation is checked before the request is built, so a call that is already cancelled
        // throws instead of returning OutcomeUnknown.
        cancellationToken.ThrowIfCancellationRequested();

        string normalizedCode = bindingCode.Trim();
        // The limit applies after trimming, so a 128-character code padded with spaces is still
        // accepted. Same limit as the coordinator; here it is a programming error, so it throws
        // instead of returning a result.
        if (normalizedCode.Length > MaximumBindingCodeLength)
        {
            throw new ArgumentException("绑定码格式无效。", nameof(bindingCode));
        }

        using HttpRequestMessage request = new(HttpMethod.Post, "/api/device/bindings")
        {
            Content = JsonContent.Create(
                new BindDeviceRequest(
                    Guid.NewGuid(),
                    OneTimeCodeRevision,
                    normalizedCode,
                    deviceId,
                    _clientVersion))
        };
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, and the body is read further
            // down. A transport failure or cancellation here may still have reached the server, so
            // it is reported as OutcomeUnknown rather than as a rejection.
            response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
        }

        using (response)
        {
            // Only 200 counts as success. Other 2xx codes such as 201 fall through MapFailure to
            // OutcomeUnknown.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return DeviceBindingResult.Rejected(MapFailure(response.StatusCode));
            }

            DeviceBindingResponse? result;
            try
            {
                // The body can still fail to read after the headers have arrived. Malformed JSON,
                // an unsupported content type, a dropped stream or cancellation are all reported
                // as OutcomeUnknown.
                result = await response.Content
                    .ReadFromJsonAsync<DeviceBindingResponse>(JsonOptions, cancellationToken);
            }
            catch (JsonException)
            {
                return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
            }
            catch (NotSupportedException)
            {
                return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
            }
            catch (OperationCanceledException)
            {
                return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
            }

            // A 200 reply is trusted only if it names this device and the expected revision, has
            // non-empty identifiers and actually carries a token. For example, a reply with a
            // different DeviceId is rejected even if it holds a token.
            bool invalid = result is null
                || result.BindingId == Guid.Empty
                || result.SchoolId == Guid.Empty
                || result.ClassId == Guid.Empty
                || result.DeviceId != deviceId
                || result.Revision != OneTimeCodeRevision
                || !result.TokenReturned
                || string.IsNullOrWhiteSpace(result.DeviceToken);
            if (invalid)
            {
                return DeviceBindingResult.Rejected(DeviceBindingFailure.OutcomeUnknown);
            }

            // The null-forgiving operator is sound here because the check above returns when
            // result is null. SchoolId is validated but not passed on.
            return DeviceBindingResult.Success(
                new DeviceBindingCredential(result!.BindingId, result.ClassId, result.DeviceToken));
        }
    }

    /// <summary>
    /// Codes not listed here, such as 500 or 404, map to OutcomeUnknown.
    /// </summary>
    private static DeviceBindingFailure MapFailure(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.BadRequest => DeviceBindingFailure.InvalidCode,
        HttpStatusCode.Unauthorized => DeviceBindingFailure.Unauthorized,
        HttpStatusCode.Conflict => DeviceBindingFailure.Conflict,
        HttpStatusCode.UpgradeRequired => DeviceBindingFailure.UpgradeRequired,
        HttpStatusCode.TooManyRequests => DeviceBindingFailure.RateLimited,
        _ => DeviceBindingFailure.OutcomeUnknown
    };

    /// <summary>
    /// Each BindAsync call creates a new CommandId, so a repeated call is sent as a separate
    /// command.
    /// </summary>
    private sealed record BindDeviceRequest(
        Guid CommandId,
        int ExpectedRevision,
        string Code,
        Guid DeviceId,
        string ClientVersion)
    {
        /// <summary>返回不会包含绑定码的诊断文本。</summary>
        public override string ToString()
            => $"{nameof(BindDeviceRequest)} {{ CommandId = {CommandId}, ExpectedRevision = {ExpectedRevision}, Code = ***, DeviceId = {DeviceId}, ClientVersion = {ClientVersion} }}";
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
        /// <summary>返回不会包含设备令牌的诊断文本。</summary>
        public override string ToString()
            => $"{nameof(DeviceBindingResponse)} {{ BindingId = {BindingId}, SchoolId = {SchoolId}, ClassId = {ClassId}, DeviceId = {DeviceId}, DeviceToken = ***, Revision = {Revision}, MinimumSupportedVersion = {MinimumSupportedVersion}, TokenReturned = {TokenReturned} }}";
    }
}
