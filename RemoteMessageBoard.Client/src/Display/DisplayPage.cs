namespace RemoteMessageBoard.Client.Display;

/// <summary>完整留言卡片的连续分页区间，避免单卡部分裁剪。</summary>
public sealed record DisplayPage(int StartIndex, int Count);
