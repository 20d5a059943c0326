/*
 * Test doubles for the client: an HTTP handler that answers from a function the test supplies and
 * records what was sent, an in-memory device credential store, a sync coordinator the test drives
 * by hand, and a temporary folder. StubHttpHandler.Client pairs a new handler with an HttpClient
 * and hands the handler back through an out parameter. A test can then assert on Requests and
 * Bodies after the client code under test has run. Json builds responses with the same options the
 * handler holds, so payloads look like the server's own.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteMessageBoard.Client.Device;
using RemoteMessageBoard.Client.Sync;

namespace RemoteMessageBoard.Tests.Client;

/// <summary>Answers each request with what the test gives, and keeps the requests and their bodies.</summary>
internal sealed class StubHttpHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Web defaults give camelCase property names; the string enum converter writes enums as their
    /// names rather than as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public List<HttpRequestMessage> Requests { get; } = [];

    public List<string?> Bodies { get; } = [];

    public static HttpClient Client(Func<HttpRequestMessage, HttpResponseMessage> respond, out StubHttpHandler handler)
    {
        handler = new StubHttpHandler(respond);
        // The base address lets the code under test send relative paths, which resolve against it
        // before they reach the stub.
        return new HttpClient(handler) { BaseAddress = new Uri("https://board.test") };
    }

    /// <summary>A response with the body as the board server writes JSON: camelCase, enums as names.</summary>
    public static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(body, body.GetType(), options: Web) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // The body is read into a string before respond runs, so the test can still inspect it
        // afterwards. A request without content records null, which keeps Bodies index-aligned
        // with Requests.
        Bodies.Add(request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken));
        return respond(request);
    }
}

internal sealed class InMemoryDeviceCredentialStore : IDeviceCredentialStore
{
    public DeviceBindingCredential? Binding { get; set; }

    /// <summary>
    /// Fixed per instance, so every GetOrCreateDeviceIdAsync call on one store returns the same id.
    /// </summary>
    public Guid DeviceId { get; } = Guid.NewGuid();

    /// <summary>
    /// Counts ClearBindingAsync calls, letting a test check both that a binding was cleared and how
    /// many times.
    /// </summary>
    public int Clears { get; private set; }

    public Task<DeviceBindingCredential?> LoadBindingAsync(CancellationToken cancellationToken = default) => Task.FromResult(Binding);

    public Task SaveBindingAsync(DeviceBindingCredential credential, CancellationToken cancellationToken = default)
    {
        Binding = credential;
        return Task.CompletedTask;
    }

    public Task ClearBindingAsync(CancellationToken cancellationToken = default)
    {
        Clears++;
        Binding = null;
        return Task.CompletedTask;
    }

    public Task<Guid> GetOrCreateDeviceIdAsync(CancellationToken cancellationToken = default) => Task.FromResult(DeviceId);
}

/// <summary>A sync coordinator whose state the test sets and announces.</summary>
internal sealed class FakeSyncCoordinator : IDeviceDisplaySyncCoordinator
{
    public event Action<DisplaySyncState>? StateChanged;

    /// <summary>
    /// Handlers added here are discarded, so this fake never raises PhotoRequested.
    /// </summary>
    public event Action? PhotoRequested { add { } remove { } }

    public DisplaySyncState? CurrentState { get; private set; }

    public int Starts { get; private set; }

    public int Reloads { get; private set; }

    public bool Disposed { get; private set; }

    /// <summary>
    /// Sets CurrentState before raising StateChanged, so a handler that reads CurrentState sees the
    /// new value; a null state is passed to handlers as is.
    /// </summary>
    public void Publish(DisplaySyncState? state)
    {
        CurrentState = state;
        StateChanged?.Invoke(state!);
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        Starts++;
        return Task.CompletedTask;
    }

    public Task ReloadBindingAsync(CancellationToken cancellationToken = default)
    {
        Reloads++;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        Disposed = true;
        return ValueTask.CompletedTask;
    }
}

/// <summary>A fresh folder for a store's file, deleted with its contents afterwards.</summary>
internal sealed class TempDirectory : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the temp path with this
    /// prefix, so tests running side by side do not share files.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("rmb-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// Deletes the folder together with everything written into it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}
