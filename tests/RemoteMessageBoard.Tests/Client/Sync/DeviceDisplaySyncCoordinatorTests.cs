/*
 * Drives the display sync coordinator through `SyncRig` and its doubles. Start publishes the
 * cached board first, then a fresh snapshot, saves it and starts realtime. Later tests cover paged
 * polling, falling back to a snapshot, refusal by the server, remote revocation, and offline
 * expiry measured on the server's clock. The last test checks how the message source turns each
 * sync status into its empty-state text and shown messages.
 */
using RemoteMessageBoard.Client.Display;
using RemoteMessageBoard.Client.Sync;
using static RemoteMessageBoard.Tests.Client.Sync.SyncData;

namespace RemoteMessageBoard.Tests.Client.Sync;

public sealed class DeviceDisplaySyncCoordinatorTests
{
    [Fact]
    public async Task Start_shows_the_cache_first_then_the_snapshot_and_connects()
    {
        await using var rig = new SyncRig();
        // The cached state is Offline at cursor 3, so the later Online state at cursor 4 can only
        // have come from the snapshot.
        var cached = new DisplaySyncState(rig.Binding.BindingId, rig.Binding.ClassId, "三年二班", 3, TimeSpan.Zero, [Msg("缓存")], DisplaySyncStatus.Offline);
        rig.Cache.Stored = cached;
        rig.Api.Snapshot = () => rig.Snapshot(4, Msg("最新"));

        await rig.StartAsync();

        // The second published state must be the very cache instance, shown before any network
        // result.
        Assert.Same(cached, rig.States[1]);
        Assert.Equal((4L, DisplaySyncStatus.Online, "最新"), (rig.State.Cursor, rig.State.Status, rig.State.Messages.Single().Content));
        // The state shown after start is also the one saved to the cache.
        Assert.Same(rig.State, rig.Cache.Stored);
        Assert.True(rig.Realtime.Started);
    }

    [Fact]
    public async Task Poll_follows_paged_changes_to_the_end()
    {
        await using var rig = new SyncRig();
        var first = Msg("一");
        var second = Msg("二");
        rig.Api.Snapshot = () => rig.Snapshot(1, first);
        // Cursor 1 returns a page to 2 with more pages to follow. Any later cursor returns a final
        // page to 3 that removes the first message.
        rig.Api.Changes = cursor => cursor == 1 ? rig.Delta(1, 2, true, Up(2, second)) : rig.Delta(2, 3, false, Gone(3, first));
        await rig.StartAsync();

        await rig.PollOnceAsync();

        // One poll round follows `hasMore` and asks for cursor 1 and then cursor 2.
        Assert.Equal([1L, 2L], rig.Api.ChangeCursors);
        Assert.Equal(3, rig.State.Cursor);
        Assert.Equal([second], rig.State.Messages);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Recovery_or_bad_changes_fall_back_to_a_snapshot(bool recovery)
    {
        await using var rig = new SyncRig();
        rig.Api.Snapshot = () => rig.Snapshot(1, Msg());
        // A recovery demand from the server and a malformed delta must both lead to a full
        // snapshot instead of a merge.
        rig.Api.Changes = _ => throw (recovery ? new DeviceDisplayException(DeviceDisplayFailure.RecoveryRequired) : new InvalidDataException());
        await rig.StartAsync();
        // The snapshot is swapped after start so the second snapshot can be told apart by its
        // cursor of 7.
        rig.Api.Snapshot = () => rig.Snapshot(7, Msg("重建"));

        await rig.PollOnceAsync();

        Assert.Equal(2, rig.Api.Snapshots);
        Assert.Equal((7L, DisplaySyncStatus.Online), (rig.State.Cursor, rig.State.Status));
    }

    /// <summary>
    /// An unauthorized device loses its binding. An upgrade demand keeps the binding. Both clear
    /// the cache and never start realtime.
    /// </summary>
    [Theory]
    [InlineData(DeviceDisplayFailure.Unauthorized, DisplaySyncStatus.BindingRevoked, false)]
    [InlineData(DeviceDisplayFailure.UpgradeRequired, DisplaySyncStatus.UpgradeRequired, true)]
    public async Task A_refused_device_stops_and_keeps_its_binding_only_for_an_upgrade(DeviceDisplayFailure failure, DisplaySyncStatus status, bool bindingKept)
    {
        await using var rig = new SyncRig();
        rig.Api.Snapshot = () => throw new DeviceDisplayException(failure);

        await rig.StartAsync();

        Assert.Equal(status, rig.State.Status);
        Assert.Empty(rig.State.Messages);
        Assert.Equal(bindingKept, rig.Credentials.Binding is not null);
        Assert.Equal(1, rig.Cache.Clears);
        Assert.False(rig.Realtime.Started);
    }

    [Fact]
    public async Task DeviceRevoked_for_this_binding_clears_binding_and_cache()
    {
        await using var rig = new SyncRig();
        rig.Api.Snapshot = () => rig.Snapshot(1, Msg());
        await rig.StartAsync();

        // A revocation naming another binding id is ignored and the board stays online.
        rig.Realtime.Revoke(Guid.NewGuid());
        Assert.Equal(DisplaySyncStatus.Online, rig.State.Status);
        rig.Realtime.Revoke(rig.Binding.BindingId);
        await rig.Coordinator.DisposeAsync();

        Assert.Equal(DisplaySyncStatus.BindingRevoked, rig.State.Status);
        Assert.Empty(rig.State.Messages);
        Assert.Null(rig.Credentials.Binding);
        Assert.Null(rig.Cache.Stored);
        Assert.True(rig.Realtime.Stopped);
    }

    [Fact]
    public async Task A_failed_poll_goes_offline_and_drops_messages_expired_in_server_time()
    {
        await using var rig = new SyncRig();
        var lasting = Msg("长");
        // The snapshot reports server time T0 while the local clock reads T0 minus 30 s, so the
        // coordinator works with a server offset of +30 s.
        rig.Clock.Now = T0.AddSeconds(-30);
        // The short message lasts 0.25 minutes, which means it ends at T0 + 15 s.
        rig.Api.Snapshot = () => rig.Snapshot(1, lasting, Msg("短", minutes: 0.25));
        await rig.StartAsync();
        // Local T0 - 10 s is server T0 + 20 s, past the short message's end at T0 + 15 s.
        rig.Clock.Now = T0.AddSeconds(-10);

        // `Changes` was never set, so invoking the null delegate throws inside the API double, and
        // this poll fails.
        await rig.PollOnceAsync();

        Assert.Equal(DisplaySyncStatus.Offline, rig.State.Status);
        Assert.Equal([lasting], rig.State.Messages);
        // A failed poll keeps the binding. Only messages past their end in server time are
        // dropped.
        Assert.NotNull(rig.Credentials.Binding);
    }

    /// <summary>
    /// Online and Offline still show their message. BindingRevoked and UpgradeRequired show none.
    /// Every status except Online is flagged offline.
    /// </summary>
    [Theory]
    [InlineData(DisplaySyncStatus.Online, false, "暂无留言", 1)]
    [InlineData(DisplaySyncStatus.Offline, true, "网络已断开，正在显示本地缓存", 1)]
    [InlineData(DisplaySyncStatus.BindingRevoked, true, "设备绑定已撤销，请重新绑定", 0)]
    [InlineData(DisplaySyncStatus.UpgradeRequired, true, "客户端版本过低，请更新后继续使用", 0)]
    public async Task Source_shows_each_status_with_its_text(DisplaySyncStatus status, bool offline, string text, int shown)
    {
        var coordinator = new FakeSyncCoordinator();
        await using var source = new CoordinatorDisplayMessageSource(coordinator);
        var changes = 0;
        source.StateChanged += () => changes++;
        // Before the coordinator publishes anything, the source shows the not-yet-bound text.
        Assert.Equal("设备尚未绑定，请从托盘菜单完成绑定", (await source.GetSnapshotAsync()).EmptyStateText);

        coordinator.Publish(new(Guid.NewGuid(), Guid.NewGuid(), "三年二班", 3, TimeSpan.Zero, [Msg()], status));
        var snapshot = await source.GetSnapshotAsync();

        // `changes` being 1 means a single publish raised the source's `StateChanged` exactly
        // once.
        Assert.Equal((offline, text, shown, "三年二班", 1), (snapshot.IsOffline, snapshot.EmptyStateText, snapshot.Messages.Count, snapshot.ClassName, changes));
    }
}
