/*
 * Checks DisplayPageEngine's paging by card height and its page timer. A page holds cards while
 * their heights fit the viewport, and the timer turns the page after a time set by the speed,
 * which starts as Standard at 25 seconds.
 */
using RemoteMessageBoard.Client.Display;

namespace RemoteMessageBoard.Tests.Client;

public class DisplayPageEngineTests
{
    private static readonly Guid[] Ids = [.. Enumerable.Range(0, 5).Select(_ => Guid.NewGuid())];
    private readonly DisplayPageEngine _engine = new();

    /// <summary>Cards 50 high, so two to a page at the viewport of 100.</summary>
    private void Cards(int count, double viewport = 100) => _engine.SetCards(Ids[..count], [.. Enumerable.Repeat(50d, count)], viewport);

    private int After(int seconds)
    {
        _engine.Advance(TimeSpan.FromSeconds(seconds));
        return _engine.PageIndex;
    }

    [Fact]
    public void Pages_by_height_a_tall_card_alone()
    {
        _engine.SetCards(Ids[..4], [150, 40, 60, 30], 100);
        Assert.Equal((3, new DisplayPage(0, 1)), (_engine.PageCount, _engine.CurrentPage));
        // Going back from page 0 wraps to the last page, which starts at card 3 and holds one
        // card.
        _engine.ChangePage(-1);
        // 40 + 60 fill the middle page exactly.
        Assert.Equal(new DisplayPage(3, 1), _engine.CurrentPage);
    }

    [Fact]
    public void Repaging_keeps_the_anchor_and_a_new_first_card_resets()
    {
        Cards(4);
        _engine.ChangePage(1);
        // At viewport 50 each card has its own page, so the anchor card 2, first on the old page
        // 1, is now on page 2.
        Cards(4, 50);
        Assert.Equal(2, _engine.PageIndex);
        Cards(2, 50);
        Assert.Equal(1, After(20));
        // A different first card resets both the page and the clock to zero; otherwise 20 + 10
        // seconds would pass 25 and turn the page.
        _engine.SetCards([Guid.NewGuid(), .. Ids[..3]], [50, 50, 50, 50], 50);
        Assert.Equal(0, After(10));
    }

    [Fact]
    public void Advance_turns_several_pages_and_carries()
    {
        Cards(5);
        // Five cards make three pages. 60 seconds is two turns with 10 seconds carried, and 15
        // more reach 25 and wrap to page 0.
        Assert.Equal(2, After(60));
        Assert.Equal(0, After(15));
    }

    [Fact]
    public void Pauses_are_kept_apart_and_stop_the_clock()
    {
        Cards(4);
        _engine.SetHoverPaused(true);
        _engine.SetManuallyPaused(true);
        _engine.SetHoverPaused(false);
        After(20);
        _engine.SetManuallyPaused(false);
        // Releasing hover does not resume while the manual pause holds. The 20 paused seconds
        // never count, so 24 more stay below 25.
        Assert.Equal(0, After(24));
    }

    [Fact]
    public void ChangePage_moves_one_wrapping_page()
    {
        Cards(5);
        // A step of -5 moves back only one page, from 0 to 2, and 3 moves forward one. A step of 0
        // moves nowhere but restarts the clock, since 40 seconds on one page would have turned it.
        _engine.ChangePage(-5);
        Assert.Equal(2, _engine.PageIndex);
        _engine.ChangePage(3);
        After(20);
        _engine.ChangePage(0);
        Assert.Equal(0, After(20));
    }

    [Theory]
    [InlineData(DisplaySpeed.Slow, 40)]
    [InlineData(DisplaySpeed.Standard, 25)]
    [InlineData(DisplaySpeed.Fast, 15)]
    public void Speed_sets_how_long_a_page_stays(DisplaySpeed speed, int seconds)
    {
        Cards(4);
        After(10);
        // Changing speed restarts the clock, so the earlier 10 seconds do not count, and the page
        // turns exactly when the new duration is reached.
        _engine.SetSpeed(speed);
        Assert.Equal(0, After(seconds - 1));
        Assert.Equal(1, After(1));
    }

    [Fact]
    public void Invalid_input_throws_and_changes_nothing()
    {
        // Mismatched counts, a NaN height, a zero viewport, an undefined speed and a negative
        // advance each throw, and the engine keeps two pages at Standard speed.
        Cards(4);
        Action[] calls = [() => _engine.SetCards(Ids[..2], [50], 100), () => _engine.SetCards(Ids[..2], [50, double.NaN], 100),
            () => _engine.SetCards(Ids[..2], [50, 50], 0), () => _engine.SetSpeed((DisplaySpeed)9), () => After(-1)];
        Assert.All(calls, call => Assert.Throws<ArgumentOutOfRangeException>(call));
        Assert.Equal((2, DisplaySpeed.Standard), (_engine.PageCount, _engine.Speed));
    }
}
