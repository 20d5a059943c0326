/*
 * Runs the sync pieces against real I/O: the JSON display cache under the coordinator and source,
 * the HTTP display API with a stubbed handler, the SignalR realtime client against a local
 * listener that fails the connection, and the JSON device credential store. Together they check
 * what the board shows from cache before the snapshot, the request paths and headers, how failures
 * map, and that the device id survives clearing the binding.
 */
using System.Net;
using RemoteMessageBoard.Client.Device;
using RemoteMessageBoard.Client.Display;
using RemoteMessageBoard.Client.Net;
using RemoteMessageBoard.Client.Sync;
using static RemoteMessageBoard.Tests.Client.Sync.SyncData;

namespace RemoteMessageBoard.Tests.Client.Sync;

public sealed class DisplaySyncRuntimeTests
{
    private static readonly DeviceBindingCredential Binding = new(Guid.NewGuid(), Guid.NewGuid(), "device-token");

    [Fact]
    public async Task The_cached_board_shows_offline_until_the_snapshot_arrives()
    {
        using var folder = new TempDirectory();
        var store = new JsonDisplayCacheStore(folder.File("display-cache.json"));
        await using var rig = new SyncRig(store);
        var kept = Msg("缓存");
        // The cache is saved at T0 with a one-minute server offset. It holds a 60-minute message
        // and one that ends at T0 + 2 minutes.
        await store.SaveAsync(new(rig.Binding.BindingId, rig.Binding.ClassId, "三年二班", 3, TimeSpan.FromMinutes(1), [kept, Msg("将过期", minutes: 2)], DisplaySyncStatus.Online), T0, default);
        // Local T0 + 1 min is server T0 + 2 min, when the second message ends.
        rig.Clock.Now = T0.AddMinutes(1);
        // A different binding id loads nothing from the same cache file.
        Assert.Null(await store.LoadAsync(Guid.NewGuid(), rig.Binding.ClassId, T0, default));
        rig.Api.Snapshot = () => rig.Snapshot(4, Msg("最新", minutes: 90));
        await using var source = new CoordinatorDisplayMessageSource(rig.Coordinator);
        var shown = new List<(string, int)>();
        source.StateChanged += () =>
        {
            // The handler reads the source's snapshot synchronously, so each published state is
            // captured at the moment it is raised.
            var snapshot = source.GetSnapshotAsync().Result;
            shown.Add((snapshot.EmptyStateText, snapshot.Messages.Count));
        };

        await rig.StartAsync();

        // First comes the not-bound text, then the offline cache with the 2-minute message
        // dropped, then the online board with the single new message.
        Assert.Equal([("设备尚未绑定，请从托盘菜单完成绑定", 0), ("网络已断开，正在显示本地缓存", 1), ("暂无留言", 1)], shown);
        Assert.Equal(kept, rig.States[1]!.Messages.Single());
        // After start the file holds the snapshot's cursor 4, not the cached 3.
        Assert.Equal(4, (await store.LoadAsync(rig.Binding.BindingId, rig.Binding.ClassId, T0, default))!.Cursor);
    }

    [Fact]
    public async Task The_api_reads_a_snapshot_and_a_paged_delta()
    {
        var message = Msg();
        // The stub answers by path: the snapshot route gets a snapshot body, and any other route
        // gets a paged delta from 2 to 4.
        var http = StubHttpHandler.Client(request => request.RequestUri!.AbsolutePath.EndsWith("snapshot")
            ? StubHttpHandler.Json(new { Binding.BindingId, Binding.ClassId, className = "三年二班", cursor = 2, serverNow = T0, messages = new[] { message } })
            : StubHttpHandler.Json(new
            {
                Binding.BindingId, Binding.ClassId, fromCursor = 2, cursor = 4, serverNow = T0, hasMore = true,
                events = new object[] { Up(3, message), Gone(4, message) }
            }), out var handler);
        var api = new HttpDeviceDisplayApi(http, "1.0.8");

        var snapshot = await api.GetSnapshotAsync(Binding, default);
        var delta = await api.GetChangesAsync(Binding, 2, 200, default);

        Assert.Equal(("三年二班", 2L, message), (snapshot.ClassName, snapshot.Cursor, snapshot.Messages.Single()));
        Assert.Equal([Up(3, message), Gone(4, message)], delta.Events);
        Assert.Equal((2L, 4L, true), (delta.FromCursor, delta.Cursor, delta.HasMore));
        // The second request is the changes call, carrying the cursor and page size as query
        // parameters.
        Assert.Equal("/api/device/display/changes?cursor=2&limit=200", handler.Requests[1].RequestUri!.PathAndQuery);
        Assert.All(handler.Requests, request => Assert.Equal(
            ("Bearer device-token", "1.0.8"),
            (request.Headers.Authorization!.ToString(), request.Headers.GetValues("X-Client-Version").Single())));
    }

    [Theory]
    [InlineData(401, "Unauthorized")]
    [InlineData(403, "Unauthorized")]
    [InlineData(426, "UpgradeRequired")]
    [InlineData(409, "RecoveryRequired")]
    [InlineData(410, "RecoveryRequired")]
    [InlineData(500, "ServerError")]
    [InlineData(0, "ServerUnreachable")]
    [InlineData(1, "ServerUnreachable")]
    [InlineData(2, "TaskCanceledException")]
    [InlineData(200, "InvalidDataException")]
    public async Task The_api_maps_each_failure(int status, string expected)
    {
        // 0 is a refused connection, 1 HttpClient's own timeout, 2 a cancellation by the caller.
        using var cancellation = new CancellationTokenSource();
        var http = StubHttpHandler.Client(_ => status switch
        {
            0 => throw new HttpRequestException("拒绝连接"),
            1 or 2 => throw new TaskCanceledException(),
            200 => StubHttpHandler.Json(new { Binding.BindingId, cursor = 1 }),
            _ => new HttpResponseMessage((HttpStatusCode)status)
        }, out _);
        // Only case 2 cancels the caller's token. The same `TaskCanceledException` counts as an
        // unreachable server in case 1 and passes through unchanged in case 2.
        if (status == 2) cancellation.Cancel();

        var exception = await Record.ExceptionAsync(() => new HttpDeviceDisplayApi(http, "1.0.8").GetSnapshotAsync(Binding, cancellation.Token));

        // A `DeviceDisplayException` is compared by its failure name, any other exception by its
        // type name.
        Assert.Equal(expected, exception is DeviceDisplayException display ? display.Failure.ToString() : exception?.GetType().Name);
    }

    [Fact]
    public async Task A_live_connection_whose_transports_fail_reports_closed_instead_of_throwing()
    {
        // The hub answers the negotiation, then a 503 on the connection itself, as a proxy would.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var address = new Uri($"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/");
        free.Stop();
        using var hub = new HttpListener { Prefixes = { address.ToString() } };
        hub.Start();
        _ = Task.Run(async () =>
        {
            while (await hub.GetContextAsync() is { } context)
            {
                if (context.Request.Url!.AbsolutePath.EndsWith("/negotiate"))
                    context.Response.OutputStream.Write("""{"connectionId":"a","connectionToken":"b","negotiateVersion":1,"availableTransports":[{"transport":"LongPolling","transferFormats":["Text","Binary"]}]}"""u8);
                else
                    context.Response.StatusCode = 503;
                context.Response.Close();
            }
        });
        await using var client = new SignalRDeviceDisplayRealtimeClientFactory(address, "1.0.8").Create(Binding);
        var closed = false;
        client.Closed += () => closed = true;

        // Start is expected to return without throwing and to raise `Closed` instead.
        await client.StartAsync(default);

        Assert.True(closed);
    }

    [Fact]
    public async Task The_credential_store_keeps_its_device_id_across_a_cleared_binding()
    {
        using var folder = new TempDirectory();
        var path = folder.File("device.json");
        var store = new JsonDeviceCredentialStore(path);
        Assert.Null(await store.LoadBindingAsync());
        var deviceId = await store.GetOrCreateDeviceIdAsync();

        await store.SaveBindingAsync(Binding);
        Assert.Equal(Binding, await new JsonDeviceCredentialStore(path).LoadBindingAsync());
        await store.ClearBindingAsync();

        Assert.Null(await store.LoadBindingAsync());
        // A fresh store on the same file returns the same device id after the binding was cleared.
        Assert.Equal(deviceId, await new JsonDeviceCredentialStore(path).GetOrCreateDeviceIdAsync());
    }
}
