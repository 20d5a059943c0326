/*
 * Tests the read side of the board: a parent's view of their own message, with its content
 * versions, review rounds and audit trail, and the public list of active messages.
 */
using RemoteMessageBoard.Domain;

namespace RemoteMessageBoard.Tests.Domain;

public class ReadTests : BoardTest
{
    [Fact]
    public void Parent_reads_own_message_with_versions_rounds_and_audit()
    {
        var id = Submit("初稿");
        var reject = Next(id);
        Board.RejectMessage(id, Teacher, MessageRejectionReason.Duplicate, null, T0, reject);
        Board.ResubmitRejectedMessage(id, Parent, "二稿", T0, Next(id));
        Approve(id);

        var snapshot = Board.GetMessageForParent(id, Parent, T0);

        Assert.Equal(new[] { (1, "初稿"), (2, "二稿") }, snapshot.Versions.Select(v => (v.Version, v.Content)));
        Assert.Equal(
            new[] { (1, MessageReviewOutcome.Rejected), (2, MessageReviewOutcome.Approved) },
            snapshot.ReviewRounds.Select(r => (r.Round, r.Outcome)));
        // Each entry carries the revision it produced: submit 1 (no entry), reject 2, resubmit 3,
        // approve 4.
        Assert.Equal(
            new[] { (MessageAuditAction.Rejected, Teacher, 2), (MessageAuditAction.Resubmitted, Parent, 3), (MessageAuditAction.Approved, Teacher, 4) },
            snapshot.AuditEntries.Select(e => (e.Action, e.ActorId, e.Revision)));
        Assert.Equal(reject.Id, snapshot.AuditEntries[0].CommandId);
        Assert.Equal((4, 4), (snapshot.Revision, Board.GetMessageRevision(id)));
        // Any parent id other than the author's is refused.
        Assert.Throws<InvalidOperationException>(() => Board.GetMessageForParent(id, Guid.NewGuid(), T0));
    }

    [Fact]
    public void Board_lists_active_messages_newest_approval_first_by_name_or_anonymously()
    {
        var older = Approved();
        var newer = Approved(T0.AddMinutes(5), anonymous: true);

        var shown = Board.GetActiveMessages(T0.AddMinutes(10));

        // The later approval comes first. The anonymous message shows a placeholder name; the
        // other shows the child's name and the relation joined.
        Assert.Equal(new[] { (newer, "匿名家长"), (older, "小明妈妈") }, shown.Select(m => (m.Id, m.DisplayName)));
    }
}
