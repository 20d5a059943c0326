namespace RemoteMessageBoard.Client.Display;

/// <summary>留言卡片的展示状态。</summary>
public sealed record DisplayCardPresentation(
	Guid Id,
	string Author,
	string Content,
	string PublishedAtText,
	bool IsHighlighted,
	int Revision = 1);
