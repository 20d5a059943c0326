/*
 * Tests the teacher's review commands and the parent's withdrawal: approval for a fixed duration
 * with an exclusive expiry, rejection with a reason and bounded details, withdrawal and take-down,
 * and duration changes. A table of commands that each break one guard checks refusals. BoardTest
 * supplies the board, its teacher, one approved parent, and helpers that build each message state
 * at T0.
 */
using RemoteMessageBoard.Domain;
using static RemoteMessageBoard.Domain.DisplayDuration;
using static RemoteMessageBoard.Domain.MessageRejectionReason;

namespace RemoteMessageBoard.Tests.Domain;

public class ReviewTests : BoardTest
{
    [Theory]
    [InlineData(ThirtyMinutes, 30)]
    [InlineData(OneHour, 60)]
    [InlineData(TwoHours, 120)]
    [InlineData(FourHours, 240)]
    [InlineData(TwelveHours, 720)]
    public void Teacher_approves_for_a_duration_ending_exactly_at_expiry(DisplayDuration duration, int minutes)
    {
        var id = Submit();
        var expiry = T0.AddMinutes(minutes);

        Board.ApproveMessage(id, Teacher, duration, false, T0, Next(id));

        var snapshot = Read(id);
        Assert.Equal((MessageStatus.Displaying, T0, expiry), (snapshot.Status, snapshot.ApprovedAt!.Value, snapshot.ExpiresAt!.Value));
        // Expiry is exclusive: one tick before it the message is still listed, and at expiry it is
        // gone and reads as Expired.
        Assert.Single(Board.GetActiveMessages(expiry.AddTicks(-1)));
        Assert.Empty(Board.GetActiveMessages(expiry));
        Assert.Equal(MessageStatus.Expired, Read(id, expiry).Status);
    }

    [Fact]
    public void Teacher_rejects_with_a_reason()
    {
        var id = Submit();

        Board.RejectMessage(id, Teacher, Other, "请写明姓名", T0, Next(id));

        var snapshot = Read(id);
        Assert.Equal((MessageStatus.Rejected, Other, "请写明姓名"), (snapshot.Status, snapshot.RejectionReason, snapshot.RejectionDetails));
        Assert.Equal(Other, Assert.Single(snapshot.ReviewRounds).RejectionReason);
    }

    [Theory]
    [InlineData(Other, " ", 1, false)]
    [InlineData(Duplicate, null, 0, true)]
    [InlineData(Duplicate, "a", 101, false)]
    public void Rejection_details_are_needed_for_Other_and_held_to_100(
        MessageRejectionReason reason, string? unit, int count, bool accepted)
    {
        var id = Submit();
        // Rows: Other with a single space is refused, since Other needs non-blank details;
        // Duplicate with no details is accepted; Duplicate with 101 characters is refused for
        // passing 100.
        var details = unit is null ? null : string.Concat(Enumerable.Repeat(unit, count));

        var error = Record.Exception(() => Board.RejectMessage(id, Teacher, reason, details, T0, Next(id)));

        Assert.Equal(accepted ? null : typeof(ArgumentException), error?.GetType());
        // A refused rejection leaves the message waiting for review.
        Assert.Equal(accepted ? MessageStatus.Rejected : MessageStatus.WaitingForReview, Read(id).Status);
    }

    [Fact]
    public void Parent_withdraws_and_teacher_takes_down()
    {
        var (waiting, shown, takenDown) = (Submit(), Approved(), Approved());

        Board.WithdrawMessage(waiting, Parent, T0, Next(waiting));
        // A parent may withdraw a message while it is displaying, not only while it waits.
        Board.WithdrawMessage(shown, Parent, T0, Next(shown));
        Board.TakeDownMessage(takenDown, Teacher, T0, Next(takenDown));

        Assert.Equal((MessageStatus.WithdrawnByParent, MessageStatus.WithdrawnByParent, MessageStatus.WithdrawnByTeacher),
            (Read(waiting).Status, Read(shown).Status, Read(takenDown).Status));
        Assert.Empty(Board.GetActiveMessages(T0));
    }

    [Fact]
    public void Changed_duration_runs_from_the_change()
    {
        var id = Approved();

        // Approved at T0 for 60 minutes. At +30 the new two hours run from the change, giving
        // +150. At +90 thirty minutes give +120, earlier than before.
        Board.ChangeDisplayDuration(id, Teacher, TwoHours, T0.AddMinutes(30), Next(id));
        Board.ChangeDisplayDuration(id, Teacher, ThirtyMinutes, T0.AddMinutes(90), Next(id));

        var snapshot = Read(id);
        Assert.Equal(T0.AddMinutes(120), snapshot.ExpiresAt);
        // The approval itself is the first entry, with no previous duration.
        Assert.Equal(
            new (DisplayDuration?, DisplayDuration?)[] { (null, OneHour), (OneHour, TwoHours), (TwoHours, ThirtyMinutes) },
            snapshot.AuditEntries.Select(e => (e.PreviousDisplayDuration, e.NewDisplayDuration)));
    }

    // Each row breaks one guard: a parent reviewing, the wrong state, another parent's
    // withdrawal, or a command at the exclusive expiry (60 min).
    [Theory]
    [InlineData("approve", "waiting", "parent", 0)]
    [InlineData("reject", "waiting", "parent", 0)]
    [InlineData("takeDown", "shown", "parent", 0)]
    [InlineData("change", "shown", "parent", 0)]
    [InlineData("read", "shown", "parent", 0)]
    [InlineData("approve", "rejected", "teacher", 0)]
    [InlineData("reject", "shown", "teacher", 0)]
    [InlineData("withdraw", "rejected", "parent", 0)]
    [InlineData("withdraw", "shown", "stranger", 0)]
    [InlineData("takeDown", "waiting", "teacher", 0)]
    [InlineData("change", "waiting", "teacher", 0)]
    [InlineData("withdraw", "shown", "parent", 60)]
    [InlineData("takeDown", "shown", "teacher", 60)]
    [InlineData("change", "shown", "teacher", 60)]
    public void Command_off_the_rules_is_refused_and_changes_nothing(string command, string state, string actor, int minutes)
    {
        // Any state other than waiting or rejected is an approved, displaying message.
        var id = state switch { "waiting" => Submit(), "rejected" => Rejected(), _ => Approved() };
        // Any actor other than teacher or parent is a fresh id that does not belong to the class.
        var by = actor switch { "teacher" => Teacher, "parent" => Parent, _ => Guid.NewGuid() };
        var at = T0.AddMinutes(minutes);
        // Built before the call, so its expected revision is the one the refused command must
        // leave in place.
        var c = Next(id);

        Assert.Throws<InvalidOperationException>(() =>
        {
            switch (command)
            {
                case "approve": Board.ApproveMessage(id, by, OneHour, false, at, c); break;
                case "reject": Board.RejectMessage(id, by, Duplicate, null, at, c); break;
                case "withdraw": Board.WithdrawMessage(id, by, at, c); break;
                case "takeDown": Board.TakeDownMessage(id, by, at, c); break;
                case "change": Board.ChangeDisplayDuration(id, by, TwoHours, at, c); break;
                // The read row checks that a parent cannot use the teacher's view.
                default: Board.GetMessageForTeacher(id, by, at); break;
            }
        });

        // An unchanged revision shows the refused command had no effect.
        Assert.Equal(c.ExpectedRevision, Board.GetMessageRevision(id));
    }
}
