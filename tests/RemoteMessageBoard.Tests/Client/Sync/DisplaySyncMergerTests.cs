/*
 * Tests the pure merge rules that build a display state from a snapshot or from a delta. A
 * snapshot keeps only unexpired messages, newest first, and rejects invalid or repeated messages.
 * A delta must continue the current cursor, have contiguous event cursors and well-formed events.
 * Events already covered by the cursor are skipped, a lower revision never replaces a higher one,
 * and expiry is judged against the delta's server time. It also checks how `ServerClock` clamps an
 * offset to a calibration sample.
 */
using RemoteMessageBoard.Client.Sync;
using static RemoteMessageBoard.Tests.Client.Sync.SyncData;

namespace RemoteMessageBoard.Tests.Client.Sync;

public sealed class DisplaySyncMergerTests
{
    private static readonly Guid BindingId = Guid.NewGuid();
    private static readonly Guid ClassId = Guid.NewGuid();

    /// <summary>
    /// The base state is Online with a zero offset, so any status or offset change comes from the
    /// merge under test.
    /// </summary>
    private static DisplaySyncState State(long cursor, params DisplaySyncMessage[] messages) =>
        new(BindingId, ClassId, "三年二班", cursor, TimeSpan.Zero, messages, DisplaySyncStatus.Online);

    private static DisplayDelta Delta(long from, long to, params DisplayDeltaEvent[] events) =>
        new(BindingId, ClassId, from, to, T0, false, events);

    [Fact]
    public void FromSnapshot_keeps_the_unexpired_messages_newest_first()
    {
        var older = Msg("旧") with { DisplayedAt = T0.AddMinutes(-5) };
        var newer = Msg("新");
        // Expiring exactly at the snapshot's server time T0 counts as expired, so this message is
        // dropped.
        var expired = Msg("过期") with { DisplayedAt = T0.AddMinutes(-9), ExpiresAt = T0 };

        var state = DisplaySyncMerger.FromSnapshot(
            new DisplaySnapshot(BindingId, ClassId, "三年二班", 4, T0, [older, expired, newer]), TimeSpan.FromSeconds(3));

        // `newer` is displayed at T0 and `older` at T0 minus 5 minutes, so newest first puts
        // `newer` first.
        Assert.Equal([newer, older], state.Messages);
        Assert.Equal((4L, TimeSpan.FromSeconds(3), DisplaySyncStatus.Online), (state.Cursor, state.ServerOffset, state.Status));
    }

    [Theory]
    [InlineData("id")]
    [InlineData("author")]
    [InlineData("revision")]
    [InlineData("window")]
    [InlineData("duplicate")]
    public void FromSnapshot_refuses_a_bad_message(string fault)
    {
        var good = Msg();
        // Each fault is a message with an empty id, a blank author, a zero revision, an end equal
        // to its start, or two messages sharing one id.
        DisplaySyncMessage[] messages = fault switch
        {
            "id" => [good with { Id = Guid.Empty }],
            "author" => [good with { Author = " " }],
            "revision" => [good with { Revision = 0 }],
            "window" => [good with { ExpiresAt = good.DisplayedAt }],
            _ => [good, good with { Content = "另一条" }],
        };

        Assert.Throws<InvalidDataException>(() =>
            DisplaySyncMerger.FromSnapshot(new DisplaySnapshot(BindingId, ClassId, "三年二班", 1, T0, messages), TimeSpan.Zero));
    }

    [Theory]
    [InlineData("class")]
    [InlineData("gap")]
    [InlineData("backwards")]
    [InlineData("skipped event")]
    [InlineData("cursor past last event")]
    [InlineData("upsert id")]
    [InlineData("remove with body")]
    [InlineData("bad message")]
    public void ApplyDelta_refuses_a_delta_that_breaks_a_rule(string rule)
    {
        var m = Msg();
        // The state sits at cursor 5. A delta from 8 to 12 is allowed against cursor 10 in a later
        // test, so "gap" (starting at 6) and "backwards" (ending at 4) are refused because they do
        // not reach from the current cursor. "Skipped event" jumps from 6 to 8, and "cursor past
        // last event" claims 7 but ends at 6.
        var delta = rule switch
        {
            "class" => Delta(5, 6, Up(6, m)) with { ClassId = Guid.NewGuid() },
            "gap" => Delta(6, 7, Up(7, m)),
            "backwards" => Delta(3, 4, Up(4, m)),
            "skipped event" => Delta(5, 7, Up(6, m), Up(8, m)),
            "cursor past last event" => Delta(5, 7, Up(6, m)),
            "upsert id" => Delta(5, 6, Up(6, m) with { MessageId = Guid.NewGuid() }),
            "remove with body" => Delta(5, 6, Gone(6, m) with { Message = m }),
            _ => Delta(5, 6, Up(6, m with { Revision = 0 })),
        };

        Assert.Throws<InvalidDataException>(() => DisplaySyncMerger.ApplyDelta(State(5), delta, TimeSpan.Zero));
    }

    [Fact]
    public void ApplyDelta_skips_the_overlap_it_already_holds()
    {
        var kept = Msg("已确认", revision: 2);
        var removed = Msg("撤下");
        var added = Msg("新增");

        var state = DisplaySyncMerger.ApplyDelta(
            State(10, kept, removed),
            Delta(8, 12, Up(9, kept with { Revision = 1 }), Gone(10, kept), Up(11, added), Gone(12, removed)),
            TimeSpan.Zero);

        Assert.Equal(12, state.Cursor);
        // The merge does not fix the order of messages here, so both sides are sorted by id before
        // comparing.
        Assert.Equal(new[] { kept, added }.OrderBy(x => x.Id), state.Messages.OrderBy(x => x.Id));
    }

    [Fact]
    public void ApplyDelta_takes_an_equal_revision_but_not_a_lower_one_and_drops_expired_messages()
    {
        var a = Msg("甲", revision: 2);
        var b = Msg("乙", revision: 2);
        var brief = Msg("短暂", minutes: 1);

        var state = DisplaySyncMerger.ApplyDelta(
            State(1, a, b, brief),
            Delta(1, 3, Up(2, a with { Content = "甲旧", Revision = 1 }), Up(3, b with { Content = "乙改" })) with { ServerNow = T0.AddMinutes(2) },
            TimeSpan.Zero);

        Assert.Equal(new[] { a, b with { Content = "乙改" } }.OrderBy(x => x.Id), state.Messages.OrderBy(x => x.Id));
    }

    [Fact]
    public void ApplyDelta_returns_the_same_state_when_nothing_changed()
    {
        var current = State(5, Msg());

        // An empty delta with the same offset returns the very same instance. A different offset
        // forces a new state.
        Assert.Same(current, DisplaySyncMerger.ApplyDelta(current, Delta(5, 5), TimeSpan.Zero));
        Assert.NotSame(current, DisplaySyncMerger.ApplyDelta(current, Delta(5, 5), TimeSpan.FromSeconds(1)));
        // Even an empty delta sets the status back to Online.
        Assert.Equal(DisplaySyncStatus.Online, DisplaySyncMerger.ApplyDelta(current with { Status = DisplaySyncStatus.Offline }, Delta(5, 5), TimeSpan.Zero).Status);
    }

    [Theory]
    [InlineData(null, 10.0)]
    [InlineData(12.0, 11.0)]
    [InlineData(9.5, 9.5)]
    [InlineData(8.0, 9.0)]
    public void ServerClock_keeps_an_offset_the_sample_allows_and_otherwise_moves_it_to_the_nearer_edge(double? cached, double expected)
    {
        // The clock starts with no offset, or with a cached one.
        var clock = cached is null ? new ServerClock() : ServerClock.FromCachedOffset(TimeSpan.FromSeconds(cached.Value));

        // A 2 s request whose midpoint the server reads as 11 s later: a sample of +10 s ± 1 s.
        clock.Calibrate(T0.AddSeconds(11), T0, T0.AddSeconds(2));

        // The sample window is 9 s to 11 s. With no cached offset the clock takes the sample's 10
        // s. A cached 12 s is moved to the nearer edge, 11 s. 9.5 s lies inside and is kept. 8 s
        // is moved up to 9 s.
        Assert.Equal(TimeSpan.FromSeconds(expected), clock.Offset);
    }
}
