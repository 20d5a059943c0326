using System.Windows;
using System.Windows.Media.Animation;

namespace RemoteMessageBoard.Client.Display;

public sealed record DisplayCard(DisplayMessageDto Message, bool IsHighlighted);

public sealed record DisplayFeedState(
    DateTimeOffset ServerNow,
    IReadOnlyList<DisplayCard> Cards,
    Guid? ScrollAnchorMessageId = null)
{
    /// <summary>
    /// Only the card count decides emptiness; a scroll anchor does not.
    /// </summary>
    public bool IsEmpty => Cards.Count == 0;
}
