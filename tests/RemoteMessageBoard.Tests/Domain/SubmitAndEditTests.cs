/*
 * Tests what a parent may do with their own messages. They may submit one that waits for review,
 * within 200 text elements, and hold no more than three waiting at once. They may edit a waiting
 * message or resubmit a rejected one. Refused commands leave the revision alone, and a replayed
 * resubmit skips the quota check.
 */
using RemoteMessageBoard.Domain;

namespace RemoteMessageBoard.Tests.Domain;

public class SubmitAndEditTests : BoardTest
{
    [Fact]
    public void Member_submits_a_message_that_waits_for_review()
    {
        var id = Submit("明天请假");

        var snapshot = Board.GetMessageForParent(id, Parent, T0);
        Assert.Equal((MessageStatus.WaitingForReview, "明天请假", 1), (snapshot.Status, snapshot.Content, snapshot.Revision));
    }

    [Theory]
    [InlineData("😀", 200, true)] // 400 UTF-16 chars, but 200 text elements
    [InlineData("a", 201, false)]
    public void Content_is_held_to_200_text_elements(string unit, int count, bool accepted)
    {
        // Length counts text elements, not UTF-16 units: 200 emoji are 400 chars and pass, while
        // 201 letters fail.
        var error = Record.Exception(() => Submit(string.Concat(Enumerable.Repeat(unit, count))));

        Assert.Equal(accepted ? null : typeof(ArgumentException), error?.GetType());
    }

    [Fact]
    public void At_most_three_messages_wait_per_parent()
    {
        var first = Submit();
        Submit();
        Submit();

        // A fourth waiting message from the same parent is refused.
        Assert.Throws<InvalidOperationException>(() => Submit());

        // Another parent's queue is separate, and a reviewed message frees its place.
        var other = Guid.NewGuid();
        Join(other);
        Board.SubmitMessage(other, "你好", T0);
        Approve(first);
        // Approving first leaves two waiting, so this submit is the third again and is accepted.
        Submit();
    }

    [Fact]
    public void Parent_edits_a_waiting_or_resubmits_a_rejected_message()
    {
        var (waiting, rejected, at) = (Submit("初稿"), Rejected(), T0.AddMinutes(5));

        Board.EditPendingMessage(waiting, Parent, "定稿", at, Next(waiting));
        Board.ResubmitRejectedMessage(rejected, Parent, "改好了", at, Next(rejected));

        var edited = Read(waiting);
        // Editing moves SubmittedAt to the edit time and raises the revision from 1 to 2, keeping
        // the first draft as an earlier version.
        Assert.Equal(("定稿", at, 2), (edited.Content, edited.SubmittedAt, edited.Revision));
        Assert.Equal(new[] { "初稿", "定稿" }, edited.Versions.Select(version => version.Content));
        var resubmitted = Read(rejected);
        // Revision 3 comes from submit 1, reject 2, resubmit 3; resubmission clears the rejection
        // fields and the review time.
        Assert.Equal((MessageStatus.WaitingForReview, "改好了", 3), (resubmitted.Status, resubmitted.Content, resubmitted.Revision));
        Assert.True(resubmitted is { RejectionReason: null, RejectionDetails: null, ReviewedAt: null, Versions.Count: 2 });
    }

    [Theory]
    [InlineData(false, "state")]
    [InlineData(true, "state")]
    [InlineData(false, "stranger")]
    [InlineData(true, "stranger")]
    [InlineData(false, "overlong")]
    [InlineData(true, "overlong")]
    public void Edit_and_resubmit_are_refused_off_the_rules(bool resubmit, string fault)
    {
        // Edit needs a waiting message and resubmit a rejected one; "state" gives each the other.
        var id = resubmit != (fault == "state") ? Rejected() : Submit();
        var parent = fault == "stranger" ? Guid.NewGuid() : Parent;
        var content = fault == "overlong" ? new string('a', 201) : "改好了";
        var command = Next(id);

        var error = Record.Exception(() =>
        {
            if (resubmit)
                Board.ResubmitRejectedMessage(id, parent, content, T0, command);
            else
                Board.EditPendingMessage(id, parent, content, T0, command);
        });

        // Overlong content fails the argument checks; a wrong state or a wrong author fails as an
        // invalid operation.
        Assert.IsType(fault == "overlong" ? typeof(ArgumentException) : typeof(InvalidOperationException), error);
        // The revision the command expected is still current, so nothing changed.
        Assert.Equal(command.ExpectedRevision, Board.GetMessageRevision(id));
    }

    [Fact]
    public void Resubmit_counts_toward_the_quota_but_a_replay_skips_it()
    {
        var replayed = Rejected();
        var refused = Rejected();
        var command = Next(replayed);
        Board.ResubmitRejectedMessage(replayed, Parent, "改好了", T0, command);
        Submit();
        Submit();

        // Three messages now wait, yet replaying the same command returns without a quota check.
        Board.ResubmitRejectedMessage(replayed, Parent, "改好了", T0, command);

        // A new resubmission counts toward the quota and is refused.
        Assert.Throws<InvalidOperationException>(() => Board.ResubmitRejectedMessage(refused, Parent, "改好了", T0, Next(refused)));
    }
}
