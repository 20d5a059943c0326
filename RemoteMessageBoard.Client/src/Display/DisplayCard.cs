/*
 * Pairs a display message with a flag saying whether it is highlighted.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace RemoteMessageBoard.Client.Display;

public sealed record DisplayCard(DisplayMessageDto Message, bool IsHighlighted);
