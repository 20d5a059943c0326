/*
 * Tests command idempotency and optimistic concurrency: each MessageCommand carries an id and the
 * revision the caller expects. A repeated command id with the same payload is a quiet no-op, the
 * same id with another payload is a conflict, and any revision but the current one is refused.
 */
using RemoteMessageBoard.Domain;

namespace RemoteMessageBoard.Tests.Domain;

public class CommandTests : BoardTest
{
    [Fact]
    public void Replay_returns_quietly_even_after_the_message_moved_on()
    {
        var id = Submit();
        var approve = Next(id);
        Approve(id, approve);
        Board.TakeDownMessage(id, Teacher, T0, Next(id));

        Approve(id, approve);

        var snapshot = Read(id);
        // Revisions run submit 1, approve 2, take-down 3. The replayed approval adds neither an
        // audit entry nor a revision, which leaves two entries.
        Assert.Equal((MessageStatus.WithdrawnByTeacher, 3, 2), (snapshot.Status, snapshot.Revision, snapshot.AuditEntries.Count));
    }

    [Fact]
    public void Same_id_with_another_payload_conflicts()
    {
        var id = Submit();
        var approve = Next(id);
        Approve(id, approve);

        // Same command id, but anonymous is now true, so the payload differs.
        var error = Assert.Throws<MessageIdempotencyConflictException>(() => Approve(id, approve, anonymous: true));

        Assert.Equal(approve.Id, error.CommandId);
        // The conflicting call left the message as it was: not anonymous and still at revision 2.
        Assert.Equal((false, 2), (Read(id).IsAnonymous, Board.GetMessageRevision(id)));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(3)] // a future revision is refused too
    public void Revision_other_than_the_current_is_refused(int expected)
    {
        var id = Approved();

        var error = Assert.Throws<MessageConcurrencyException>(() =>
            Board.TakeDownMessage(id, Teacher, T0, new MessageCommand(Guid.NewGuid(), expected)));

        Assert.Equal((expected, 2), (error.ExpectedRevision, error.ActualRevision));
    }

    [Fact]
    public void Empty_command_id_is_refused()
    {
        var id = Submit();

        Assert.Throws<ArgumentException>(() => Approve(id, new MessageCommand(Guid.Empty, 1)));
    }
}
