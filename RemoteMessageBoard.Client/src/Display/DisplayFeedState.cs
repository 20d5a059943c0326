/*
 * Bundles the display cards with the server time and an optional scroll anchor message id.
 */
using System;
using System.Collections.Generic;

namespace RemoteMessageBoard.Client.Display;

public sealed record DisplayFeedState(
    DateTimeOffset ServerNow,
    IReadOnlyList<DisplayCard> Cards,
    Guid? ScrollAnchorMessageId = null)
{
    public bool IsEmpty => Cards.Count == 0;
}
