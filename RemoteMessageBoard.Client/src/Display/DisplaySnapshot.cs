/*
 * Carries a class name, its messages, optional server time, an offline flag and empty-state text.
 */
using System;
using System.Collections.Generic;

namespace RemoteMessageBoard.Client.Display;

public sealed record DisplaySnapshot(
    string ClassName,
    IReadOnlyList<DisplayMessageDto> Messages,
    DateTimeOffset? ServerNow,
    bool IsOffline,
    string EmptyStateText = "暂无留言");
