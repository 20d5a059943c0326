/*
 * Tests parent join applications. The constructor files a pending application for a fresh
 * applicant. Each test then approves it, rejects it, or tries both, and checks the application's
 * status and revision and whether the applicant may submit messages.
 */
using RemoteMessageBoard.Domain;

namespace RemoteMessageBoard.Tests.Domain;

public class JoinTests : BoardTest
{
    private readonly Guid _applicant = Guid.NewGuid();
    private readonly ParentJoinApplication _application;

    /// <summary>
    /// Filed by a new applicant, kept apart from the base class's already approved Parent.
    /// </summary>
    public JoinTests() => _application = Board.RequestParentJoin(_applicant, "小名", "爸爸", T0);

    [Fact]
    public void Approved_parent_is_shown_under_the_teachers_names()
    {
        Board.ApproveParent(_application.Id, Teacher, "李小华", "妈妈", T0);
        var id = Board.SubmitMessage(_applicant, "你好", T0).Id;
        Approve(id);

        Assert.Equal((JoinApplicationStatus.Approved, 2), (_application.Status, _application.Revision));
        // The board shows the names given at approval, joined with no space, not the names in the
        // request.
        Assert.Equal("李小华妈妈", Assert.Single(Board.GetActiveMessages(T0)).DisplayName);
    }

    [Fact]
    public void Rejected_or_undecided_applicant_cannot_submit()
    {
        ApplicantCannotSubmit();

        Board.RejectParentJoinApplication(_application.Id, Teacher);

        ApplicantCannotSubmit();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Second_decision_is_refused_and_changes_nothing(bool approveFirst)
    {
        Decide(approveFirst, Teacher);

        // Decide(!approveFirst) attempts the opposite decision, so both orders are covered.
        Assert.Throws<InvalidOperationException>(() => Decide(!approveFirst, Teacher));

        // Revision 2 means only the first decision counted: 1 on filing, 2 on deciding.
        Assert.Equal((approveFirst ? JoinApplicationStatus.Approved : JoinApplicationStatus.Rejected, 2),
            (_application.Status, _application.Revision));
        // A refused late approval must not slip the parent into the class.
        if (!approveFirst)
            ApplicantCannotSubmit();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Only_the_class_teacher_decides(bool approve)
    {
        // Parent is an approved class member but not the teacher, so membership alone gives no
        // right to decide.
        Assert.Throws<InvalidOperationException>(() => Decide(approve, Parent));
        Assert.Equal(JoinApplicationStatus.Pending, _application.Status);
    }

    private void ApplicantCannotSubmit() =>
        Assert.Throws<InvalidOperationException>(() => Board.SubmitMessage(_applicant, "你好", T0));

    private void Decide(bool approve, Guid reviewer)
    {
        if (approve)
            Board.ApproveParent(_application.Id, reviewer, "小名", "爸爸", T0);
        else
            Board.RejectParentJoinApplication(_application.Id, reviewer);
    }
}
