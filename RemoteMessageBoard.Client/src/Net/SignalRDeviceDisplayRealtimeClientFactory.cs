using System.Net;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteMessageBoard.Client.Device;
using RemoteMessageBoard.Client.Sync;

namespace RemoteMessageBoard.Client.Net;

/// <summary>Connects a binding to the board server's display hub.</summary>
public sealed class SignalRDeviceDisplayRealtimeClientFactory : IDeviceDisplayRealtimeClientFactory
{
    private readonly Uri _hubAddress;
    private readonly string _protocolVersion;

    public SignalRDeviceDisplayRealtimeClientFactory(Uri baseAddress, string protocolVersion)
    {
        ArgumentNullException.ThrowIfNull(baseAddress);
        ArgumentException.ThrowIfNullOrWhiteSpace(protocolVersion);
        _hubAddress = new Uri(baseAddress, "/hubs/device-display");
        _protocolVersion = protocolVersion;
    }

    public IDeviceDisplayRealtimeClient Create(DeviceBindingCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        var connection = new HubConnectionBuilder()
            .WithUrl(_hubAddress, options =>
            {
                options.AccessTokenProvider = () => Task.FromResult<string?>(credential.DeviceToken);
                options.Headers["X-Client-Version"] = _protocolVersion;
            })
            .WithAutomaticReconnect()
            .Build();
        return new SignalRDeviceDisplayRealtimeClient(connection);
    }
}

/// <summary>
/// The coordinator tears its session down, cache and all, when StartAsync throws; so a first
/// connection that fails for a network reason is reported as Closed and retried in the background
/// instead, and a PC that starts offline keeps showing its cached board.
/// </summary>
internal sealed class SignalRDeviceDisplayRealtimeClient : IDeviceDisplayRealtimeClient
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly HubConnection _connection;
    private readonly CancellationTokenSource _stopping = new();
    private Task _retry = Task.CompletedTask;

    public SignalRDeviceDisplayRealtimeClient(HubConnection connection)
    {
        _connection = connection;
        connection.On<long>("DisplayChanged", cursor => DisplayChanged?.Invoke(cursor));
        connection.On<Guid>("DeviceRevoked", bindingId => DeviceRevoked?.Invoke(bindingId));
        connection.Reconnecting += _ => Raise(Reconnecting);
        connection.Reconnected += _ => Raise(Reconnected);
        connection.Closed += _ => Raise(Closed);
    }

    public event Action<long>? DisplayChanged;

    public event Action<Guid>? DeviceRevoked;

    public event Action? Reconnecting;

    public event Action? Reconnected;

    public event Action? Closed;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _connection.StartAsync(cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested && IsNetworkFailure(exception))
        {
            Closed?.Invoke();
            _retry = RetryAsync(_stopping.Token);
        }
    }

    public async Task StopAsync()
    {
        await StopRetryingAsync();
        await _connection.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopRetryingAsync();
        await _connection.DisposeAsync();
    }

    private async Task RetryAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                await Task.Delay(RetryDelay, cancellationToken);
                await _connection.StartAsync(cancellationToken);
                Reconnected?.Invoke();
                return;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Nobody awaits this loop, so every failure simply waits for the next attempt.
            }
        }
    }

    private async Task StopRetryingAsync()
    {
        _stopping.Cancel();
        await _retry;
    }

    /// <summary>
    /// Network failures: no answer, a dropped socket, a timeout, or a 5xx from a proxy in front of
    /// a server that is down. SignalR wraps the failure of each transport in a
    /// TransportFailedException, and all of them in one AggregateException.
    /// </summary>
    private static bool IsNetworkFailure(Exception exception) => exception switch
    {
        AggregateException aggregate => aggregate.InnerExceptions.All(IsNetworkFailure),
        TransportFailedException transport => transport.InnerException is { } inner && IsNetworkFailure(inner),
        HttpRequestException http => http.StatusCode is null or >= HttpStatusCode.InternalServerError,
        IOException or WebSocketException or TimeoutException or OperationCanceledException => true,
        _ => false
    };

    private static Task Raise(Action? handler)
    {
        handler?.Invoke();
        return Task.CompletedTask;
    }
}
