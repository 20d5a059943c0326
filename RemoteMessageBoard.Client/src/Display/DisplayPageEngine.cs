/*
 * Splits a list of cards into pages that fit a viewport height, and turns those pages on time that
 * the caller feeds in. SetCards rebuilds the pages and tries to stay on the page holding the card
 * that was shown first. Advance counts time only while running with more than one page. ChangePage
 * turns one page by hand and restarts the timer. Speed sets the page length through PageDuration.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace RemoteMessageBoard.Client.Display;

/// <summary>纯状态机：不依赖计时器或 UI，测试可直接推进时间和调整卡片高度。</summary>
/// <remarks>
/// Splits cards into viewport-sized pages and turns them on a timer. Hover and manual pauses are
/// kept apart, so clearing one leaves the other in force.
/// </remarks>
public sealed class DisplayPageEngine
{
    private IReadOnlyList<Guid> _cardIds = [];
    private IReadOnlyList<DisplayPage> _pages = [];
    private TimeSpan _elapsed;
    private bool _hoverPaused;
    private bool _manuallyPaused;

    public DisplayPageEngine(DisplaySpeed speed = DisplaySpeed.Standard) => SetSpeed(speed);

    public DisplaySpeed Speed { get; private set; }
    public int PageIndex { get; private set; }
    public int PageCount => _pages.Count;
    public DisplayPage? CurrentPage => PageCount == 0 ? null : _pages[PageIndex];
    public PagePlaybackState State => _cardIds.Count == 0 ? PagePlaybackState.Empty :
        _hoverPaused && _manuallyPaused ? PagePlaybackState.PausedByHoverAndManual :
        _hoverPaused ? PagePlaybackState.PausedByHover :
        _manuallyPaused ? PagePlaybackState.PausedManually :
        PagePlaybackState.Running;

    public void SetSpeed(DisplaySpeed speed)
    {
        // Called only for its check: an undefined speed throws here, before Speed or the timer
        // changes.
        PageDuration(speed);
        Speed = speed;
        _elapsed = TimeSpan.Zero;
    }

    public void SetCards(IReadOnlyList<Guid> cardIds, IReadOnlyList<double> cardHeights, double viewportHeight)
    {
        ArgumentNullException.ThrowIfNull(cardIds);
        ArgumentNullException.ThrowIfNull(cardHeights);
        if (cardIds.Count != cardHeights.Count || !double.IsFinite(viewportHeight) || viewportHeight <= 0 ||
            cardHeights.Any(height => !double.IsFinite(height) || height <= 0))
        {
            throw new ArgumentOutOfRangeException(nameof(cardHeights));
        }

        // Captured before _cardIds is replaced, because it is the first card of the page now on
        // screen.
        var visibleAnchorId = CurrentPage is null ? null : (Guid?)_cardIds[CurrentPage.StartIndex];
        // A new list whose first card was not in the old list counts as a replacement and goes
        // back to page 0. An empty new list never counts as one.
        var isReplacement = cardIds.Count > 0 && !_cardIds.Contains(cardIds[0]);
        var pages = new List<DisplayPage>();
        var start = 0;
        var height = 0d;
        for (var i = 0; i < cardHeights.Count; i++)
        {
            // The i > start check gives every page at least one card, even a card taller than the
            // viewport. With viewport 100 and heights 60, 50, 120, the pages are [0..0], [1..1]
            // and [2..2].
            if (i > start && height + cardHeights[i] > viewportHeight)
            {
                pages.Add(new DisplayPage(start, i - start));
                start = i;
                height = 0;
            }
            height += cardHeights[i];
        }
        // Closes the last open page. With no cards, no page is added and CurrentPage becomes null.
        if (cardIds.Count > 0) pages.Add(new DisplayPage(start, cardIds.Count - start));

        _cardIds = cardIds.ToArray();
        _pages = pages;
        if (isReplacement || PageCount == 0)
        {
            PageIndex = 0;
            _elapsed = TimeSpan.Zero;
        }
        else if (visibleAnchorId is { } anchor)
        {
            // If the anchor card is gone, the old index is clamped to the new page count.
            // Otherwise the page holding the anchor is chosen. Either way the elapsed time is
            // kept.
            var cardIndex = Array.IndexOf(_cardIds.ToArray(), anchor);
            PageIndex = cardIndex < 0 ? Math.Min(PageIndex, PageCount - 1) : pages.FindIndex(page => cardIndex >= page.StartIndex && cardIndex < page.StartIndex + page.Count);
        }
    }

    /// <summary>
    /// Each flag is set on its own. State reports any mix of the two, and running resumes only when
    /// both are clear.
    /// </summary>
    public void SetHoverPaused(bool paused) => _hoverPaused = paused;
    public void SetManuallyPaused(bool paused) => _manuallyPaused = paused;

    public void Advance(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(elapsed));
        // No time builds up while empty, paused or on a single page, so a paused page gets its
        // full time back after resume.
        if (State != PagePlaybackState.Running || PageCount <= 1) return;
        _elapsed += elapsed;
        var duration = PageDuration(Speed);
        if (_elapsed < duration) return;
        // 大跨度推进（如从 UI 计时暂停中恢复）时直接跳转，避免逐页循环。
        // Several pages may pass in one call. At 25 s per page, 60 s moves two pages and carries
        // 10 s.
        var steps = _elapsed.Ticks / duration.Ticks;
        PageIndex = (int)((PageIndex + steps) % PageCount);
        _elapsed = TimeSpan.FromTicks(_elapsed.Ticks % duration.Ticks);
    }

    public void ChangePage(int direction)
    {
        if (PageCount <= 1) return;
        // Moves one page whatever the magnitude. The outer modulo keeps the index non-negative, so
        // going back from page 0 wraps to the last page. Zero keeps the page but restarts its
        // timer.
        PageIndex = ((PageIndex + Math.Sign(direction)) % PageCount + PageCount) % PageCount;
        _elapsed = TimeSpan.Zero;
    }

    /// <summary>
    /// Slower speeds keep each page on screen longer.
    /// </summary>
    public static TimeSpan PageDuration(DisplaySpeed speed) => speed switch
    {
        DisplaySpeed.Slow => TimeSpan.FromSeconds(40),
        DisplaySpeed.Standard => TimeSpan.FromSeconds(25),
        DisplaySpeed.Fast => TimeSpan.FromSeconds(15),
        _ => throw new ArgumentOutOfRangeException(nameof(speed)),
    };
}
