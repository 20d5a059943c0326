using RemoteMessageBoard.Domain;

namespace RemoteMessageBoard.Tests.Domain;

/// <summary>A board with its teacher and one approved parent, so each test starts at the job it checks.</summary>
public abstract class BoardTest
{
    protected static readonly DateTimeOffset T0 = new(2025, 6, 2, 9, 0, 0, TimeSpan.FromHours(8));
    protected readonly Guid Teacher = Guid.NewGuid();
    protected readonly Guid Parent = Guid.NewGuid();
    protected readonly ClassMessageBoard Board;

    protected BoardTest()
    {
        Board = new ClassMessageBoard(Guid.NewGuid(), Teacher);
        Join(Parent);
    }

    protected void Join(Guid parent) =>
        Board.ApproveParent(Board.RequestParentJoin(parent, "小明", "妈妈", T0).Id, Teacher, "小明", "妈妈", T0);

    protected Guid Submit(string content = "谢谢老师") => Board.SubmitMessage(Parent, content, T0).Id;

    /// <summary>A fresh command at the message's current revision, as a caller builds one.</summary>
    protected MessageCommand Next(Guid id) => new(Guid.NewGuid(), Board.GetMessageRevision(id));

    /// <summary>Approves for one hour, at T0 with a fresh command unless told.</summary>
    protected void Approve(Guid id, MessageCommand? command = null, DateTimeOffset? at = null, bool anonymous = false) =>
        Board.ApproveMessage(id, Teacher, DisplayDuration.OneHour, anonymous, at ?? T0, command ?? Next(id));

    protected Guid Approved(DateTimeOffset? at = null, bool anonymous = false)
    {
        var id = Submit();
        Approve(id, null, at, anonymous);
        return id;
    }

    protected Guid Rejected()
    {
        var id = Submit();
        Board.RejectMessage(id, Teacher, MessageRejectionReason.Duplicate, "重复了", T0, Next(id));
        return id;
    }

    protected MessageSnapshot Read(Guid id, DateTimeOffset? now = null) => Board.GetMessageForTeacher(id, Teacher, now ?? T0);
}
