/*
 * Drives DisplayBoardController through refresh, acknowledgement, failure and clock ticks, mostly
 * with a fake sync coordinator. The coordinator's published state puts the server clock five
 * minutes ahead of the local FixedTime. Controllers from the helper share the settings and
 * acknowledgement files in a temporary folder, so a second controller acts as a restart. Every
 * published message uses one id, so acknowledging MessageId targets it, and a new revision of it
 * can reappear.
 */
using RemoteMessageBoard.Client.Display;
using RemoteMessageBoard.Client.Settings;
using RemoteMessageBoard.Client.Sync;

namespace RemoteMessageBoard.Tests.Client.Board;

/// <summary>A clock that stands still at the time the test gives.</summary>
internal sealed class FixedTime(DateTimeOffset utcNow) : TimeProvider
{
    /// <summary>
    /// Only GetUtcNow is overridden, so the local time zone still comes from the machine, which the
    /// demo test reads through TimeZoneInfo.Local.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => utcNow;
}

public sealed class DisplayBoardControllerTests : IDisposable
{
    /// <summary>
    /// 00:45 UTC is 08:45 in UTC+8, inside the break window that BoardSettingsTests checks; the
    /// initializer test there uses this instant.
    /// </summary>
    internal static readonly DateTimeOffset Now = new(2025, 3, 3, 0, 45, 0, TimeSpan.Zero);
    private static readonly Guid MessageId = Guid.NewGuid();
    private readonly TempDirectory _temp = new();
    private readonly FakeSyncCoordinator _coordinator = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task Refresh_shows_the_demo_board()
    {
        var controller = Controller(new DemoDisplayMessageSource(new FixedTime(Now)));

        await controller.RefreshAsync(Now.AddSeconds(-30));

        var card = Assert.Single(controller.Cards);
        // The demo source takes its time from FixedTime, so ServerNow is Now even though the
        // refresh passes a time 30 seconds earlier. The card's time is printed in local hours and
        // minutes.
        var published = Now.AddMinutes(-2).ToLocalTime();
        Assert.Equal(("小黑板演示班", false, "暂无演示留言"), (controller.ClassName, controller.IsOffline, controller.EmptyStateText));
        Assert.Equal((Now, TimeZoneInfo.Local.GetUtcOffset(Now)), (controller.ServerNow, controller.ServerNow.Offset));
        Assert.Equal(($"{published.Hour:D2}:{published.Minute:D2}", true), (card.PublishedAtText, card.IsHighlighted));
    }

    [Theory]
    [InlineData(null, 0, "设备尚未绑定，请从托盘菜单完成绑定")]
    [InlineData(DisplaySyncStatus.Offline, 1, "网络已断开，正在显示本地缓存")]
    [InlineData(DisplaySyncStatus.BindingRevoked, 0, "设备绑定已撤销，请重新绑定")]
    public async Task Refresh_shows_the_sync_state(DisplaySyncStatus? status, int cards, string text)
    {
        if (status is { } bound) Publish(bound, Message());
        var controller = Controller();

        await controller.RefreshAsync(Now);

        // Without a binding there is no server time, so the local clock stands in.
        Assert.Equal((cards, true, text), (controller.Cards.Count, controller.IsOffline, controller.EmptyStateText));
        // Bound states add the five-minute server lead set in Publish. An offline device still
        // shows the cached card, while an unbound or revoked device shows none.
        Assert.Equal(status is null ? Now : Now.AddMinutes(5), controller.ServerNow);
    }

    [Fact]
    public async Task Acknowledged_revision_stays_hidden_until_a_new_revision()
    {
        var store = new JsonMessageAcknowledgementStore(_temp.File("acks.json"));
        // The first has expired by the server's clock, five minutes ahead, but not yet by the local one.
        await store.SaveAsync([new(Guid.NewGuid(), 1, Now.AddMinutes(2)), new(Guid.NewGuid(), 1, Now.AddHours(1))]);
        Publish(DisplaySyncStatus.Online, Message());
        var controller = Controller();
        await controller.RefreshAsync(Now);

        Assert.False(await controller.AcknowledgeAsync(Guid.NewGuid(), Now));
        Assert.True(await controller.AcknowledgeAsync(MessageId, Now));

        Assert.Empty(controller.Cards);
        // The acknowledgement that had already expired by server time is dropped when the new one
        // is saved, so one kept plus one added makes two.
        Assert.Equal(2, (await store.LoadAsync()).Count);
        var restarted = Controller();
        await restarted.RefreshAsync(Now);
        // The card stays hidden after a restart because the acknowledgement is on disk. Revision 2
        // no longer matches that acknowledgement, so the card returns.
        Assert.Empty(restarted.Cards);
        Publish(DisplaySyncStatus.Online, Message(revision: 2));
        await restarted.RefreshAsync(Now);
        Assert.Equal(2, Assert.Single(restarted.Cards).Revision);
    }

    [Fact]
    public async Task Failed_saves_keep_the_card_and_the_settings()
    {
        // A plain file named "file" stands where the folder should be, so both saves fail with an
        // IOException. The asserts after show that the card and the settings change only once a
        // save succeeds.
        File.WriteAllText(_temp.File("file"), "");
        Publish(DisplaySyncStatus.Online, Message());
        var controller = Controller(folder: "file");
        await controller.RefreshAsync(Now);

        await Assert.ThrowsAnyAsync<IOException>(() => controller.AcknowledgeAsync(MessageId, Now));
        await Assert.ThrowsAnyAsync<IOException>(() => controller.UpdateSettingsAsync(ClientSettings.Default with { Width = 500 }));

        Assert.Single(controller.Cards);
        Assert.Equal(ClientSettings.Default, controller.Settings);
    }

    [Fact]
    public async Task A_failed_refresh_keeps_cards_until_they_expire()
    {
        Publish(DisplaySyncStatus.Online, Message(expiresInMinutes: 8));
        var controller = Controller();
        await controller.RefreshAsync(Now);

        // At local Now + 1 the server clock reads Now + 6. The card, published at Now - 3, is nine
        // minutes old and still highlighted.
        controller.RecordClientFailure(new HttpRequestException(), Now.AddMinutes(1));

        Assert.Equal((true, "留言同步失败，正在重试", Now.AddMinutes(6)), (controller.IsOffline, controller.EmptyStateText, controller.ServerNow));
        Assert.True(Assert.Single(controller.Cards).IsHighlighted);
        // The server runs five minutes ahead: local +2 is server +7, ten minutes after publishing.
        controller.Tick(Now.AddMinutes(2));
        Assert.False(Assert.Single(controller.Cards).IsHighlighted);
        // Local Now + 3 is server Now + 8, the message's expiry, so the card drops without any new
        // snapshot.
        controller.Tick(Now.AddMinutes(3));
        Assert.Empty(controller.Cards);
    }

    private DisplayBoardController Controller(IDisplayMessageSource? source = null, string folder = "") => new(
        source ?? new CoordinatorDisplayMessageSource(_coordinator, new FixedTime(Now)),
        new JsonClientSettingsStore(_temp.File(Path.Combine(folder, "settings.json"))),
        new JsonMessageAcknowledgementStore(_temp.File(Path.Combine(folder, "acks.json"))));

    /// <summary>
    /// The five-minute TimeSpan is the server clock's lead, which the assertions add to Now.
    /// </summary>
    private void Publish(DisplaySyncStatus status, DisplaySyncMessage message) => _coordinator.Publish(
        new DisplaySyncState(Guid.NewGuid(), Guid.NewGuid(), "三年二班", 1, TimeSpan.FromMinutes(5), [message], status));

    private static DisplaySyncMessage Message(int revision = 1, int expiresInMinutes = 60) =>
        new(MessageId, "王老师", "明天带好作业", Now.AddMinutes(-3), Now.AddMinutes(expiresInMinutes), revision);
}
