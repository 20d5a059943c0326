using System;
using System.Collections.Generic;
using System.Linq;

namespace RemoteMessageBoard.Client.Display;

/// <summary>纯状态机：不依赖计时器或 UI，测试可直接推进时间和调整卡片高度。</summary>
public sealed class DisplayPageEngine
{
    private IReadOnlyList<Guid> _cardIds = Array.Empty<Guid>();
    private IReadOnlyList<DisplayPage> _pages = Array.Empty<DisplayPage>();
    private TimeSpan _elapsed;
    private bool _hoverPaused;
    private bool _manuallyPaused;

    public DisplayPageEngine(DisplaySpeed speed = DisplaySpeed.Standard) => SetSpeed(speed);

    public DisplaySpeed Speed { get; private set; }
    public int PageIndex { get; private set; }
    public int PageCount => _pages.Count;

    public DisplayPage? CurrentPage => PageCount == 0 ? null : _pages[PageIndex];

    public PagePlaybackState State => (_cardIds.Count, _hoverPaused, _manuallyPaused) switch
    {
        (0, _, _) => PagePlaybackState.Empty,
        (_, true, true) => PagePlaybackState.PausedByHoverAndManual,
        (_, true, false) => PagePlaybackState.PausedByHover,
        (_, false, true) => PagePlaybackState.PausedManually,
        _ => PagePlaybackState.Running,
    };

    public void SetSpeed(DisplaySpeed speed)
    {
        // Called first so an unknown speed throws before Speed or the elapsed time change.
        PageDuration(speed);
        Speed = speed;
        _elapsed = TimeSpan.Zero;
    }

    /// <summary>
    /// Heights must pair one-to-one with ids, and every height and the viewport must be finite and
    /// positive, or nothing changes and it throws.
    /// </summary>
    public void SetCards(IReadOnlyList<Guid> cardIds, IReadOnlyList<double> cardHeights, double viewportHeight)
    {
        ArgumentNullException.ThrowIfNull(cardIds);
        ArgumentNullException.ThrowIfNull(cardHeights);
        if (cardIds.Count != cardHeights.Count || !double.IsFinite(viewportHeight) || viewportHeight <= 0 || cardHeights.Any(height => !double.IsFinite(height) || height <= 0))
        {
            throw new ArgumentOutOfRangeException(nameof(cardHeights));
        }

        var anchor = CurrentPage is { } page ? _cardIds[page.StartIndex] : (Guid?)null;
        // A first card not in the previous list counts as a new feed and restarts at page zero
        // with the timer cleared.
        var isReplacement = cardIds.Count > 0 && !_cardIds.Contains(cardIds[0]);
        var pages = new List<DisplayPage>();
        var start = 0;
        var usedHeight = 0.0;
        for (var index = 0; index < cardHeights.Count; index++)
        {
            // A card taller than the viewport still gets its own page, because the first card on a
            // page is always accepted.
            if (index > start && usedHeight + cardHeights[index] > viewportHeight)
            {
                pages.Add(new DisplayPage(start, index - start));
                start = index;
                usedHeight = 0;
            }
            usedHeight += cardHeights[index];
        }
        // Closes the last open page; with no cards the page list stays empty and CurrentPage is
        // null.
        if (cardIds.Count > 0) pages.Add(new DisplayPage(start, cardIds.Count - start));

        _cardIds = cardIds.ToArray();
        _pages = pages;
        if (isReplacement || PageCount == 0)
        {
            PageIndex = 0;
            _elapsed = TimeSpan.Zero;
            return;
        }
        // The page holding the previous page's first card stays shown; if that card is gone, the
        // old index is clamped to the new page count.
        if (anchor is not null)
        {
            var cardIndex = Array.IndexOf(_cardIds.ToArray(), anchor.Value);
            PageIndex = cardIndex >= 0 ? pages.FindIndex(page => cardIndex >= page.StartIndex && cardIndex < page.StartIndex + page.Count) : Math.Min(PageIndex, PageCount - 1);
        }
    }

    public void SetHoverPaused(bool paused) => _hoverPaused = paused;

    public void SetManuallyPaused(bool paused) => _manuallyPaused = paused;

    public void Advance(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(elapsed));
        // Paused, empty or single-page feeds do not accumulate time, so resuming never causes a
        // backlog of page flips.
        if (State != PagePlaybackState.Running || PageCount <= 1) return;
        _elapsed += elapsed;
        var duration = PageDuration(Speed);
        if (_elapsed >= duration)
        {
            // 大跨度推进（如从 UI 计时暂停中恢复）时直接跳转，避免逐页循环。
            var steps = _elapsed.Ticks / duration.Ticks;
            PageIndex = (int)((PageIndex + steps) % PageCount);
            _elapsed = TimeSpan.FromTicks(_elapsed.Ticks % duration.Ticks);
        }
    }

    public void ChangePage(int direction)
    {
        if (PageCount <= 1) return;
        // Only the sign of direction matters, so any step moves one page, wrapping at both ends;
        // zero keeps the page but restarts its timer.
        PageIndex = (PageIndex + Math.Sign(direction) + PageCount) % PageCount;
        _elapsed = TimeSpan.Zero;
    }

    public static TimeSpan PageDuration(DisplaySpeed speed) => speed switch
    {
        DisplaySpeed.Slow => TimeSpan.FromSeconds(40),
        DisplaySpeed.Standard => TimeSpan.FromSeconds(25),
        DisplaySpeed.Fast => TimeSpan.FromSeconds(15),
        _ => throw new ArgumentOutOfRangeException(nameof(speed)),
    };
}
