using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteMessageBoard.Client.Device;
using RemoteMessageBoard.Client.Sync;

namespace RemoteMessageBoard.Client.Net;

/// <summary>The board server's display routes over HTTP, with failures in the coordinator's terms.</summary>
public sealed class HttpDeviceDisplayApi : IDeviceDisplayApi
{
    /// <summary>
    /// A body with a missing or null field the records need reads as a JsonException, so it
    /// becomes bad data here instead of a null deep inside the merger.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    private readonly HttpClient _httpClient;
    private readonly string _protocolVersion;

    public HttpDeviceDisplayApi(HttpClient httpClient, string protocolVersion)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        ArgumentException.ThrowIfNullOrWhiteSpace(protocolVersion);
        _protocolVersion = protocolVersion;
    }

    public Task<DisplaySnapshot> GetSnapshotAsync(DeviceBindingCredential credential, CancellationToken cancellationToken) =>
        GetAsync<DisplaySnapshot>("/api/device/display/snapshot", credential, cancellationToken);

    public Task<DisplayDelta> GetChangesAsync(
        DeviceBindingCredential credential,
        long cursor,
        int pageSize,
        CancellationToken cancellationToken) =>
        GetAsync<DisplayDelta>($"/api/device/display/changes?cursor={cursor}&limit={pageSize}", credential, cancellationToken);

    private async Task<T> GetAsync<T>(string path, DeviceBindingCredential credential, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(credential);
        using var request = new HttpRequestMessage(HttpMethod.Get, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", credential.DeviceToken) }
        };
        request.Headers.TryAddWithoutValidation("X-Client-Version", _protocolVersion);
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        // HttpClient's own timeout surfaces as a cancellation the caller did not ask for; only
        // the caller's cancellation stays one.
        catch (Exception exception) when (exception is HttpRequestException
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            throw new DeviceDisplayException(DeviceDisplayFailure.ServerUnreachable, exception);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new DeviceDisplayException(MapFailure(response.StatusCode));
            }

            try
            {
                return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
                    ?? throw new InvalidDataException("展示同步响应为空。");
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("展示同步响应无法读取。", exception);
            }
        }
    }

    /// <summary>409 and 410 say the cursor is beyond what the server can replay, so a snapshot is needed.</summary>
    private static DeviceDisplayFailure MapFailure(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => DeviceDisplayFailure.Unauthorized,
        HttpStatusCode.UpgradeRequired => DeviceDisplayFailure.UpgradeRequired,
        HttpStatusCode.Conflict or HttpStatusCode.Gone => DeviceDisplayFailure.RecoveryRequired,
        _ => DeviceDisplayFailure.ServerError
    };
}
