/*
 * Defines the domain types for a message board: a parent's class join application that can leave
 * the pending state once, by approval or rejection, raising a revision counter on each change,
 * plus immutable records for submitted and displayed messages, content versions, review rounds and
 * audit entries.
 */
using System;

namespace RemoteMessageBoard.Domain;

public sealed class ParentJoinApplication
{
    public ParentJoinApplication(
        Guid id,
        Guid parentId,
        string studentName,
        string relationship,
        DateTimeOffset requestedAt)
    {
        Id = id;
        ParentId = parentId;
        StudentName = studentName;
        Relationship = relationship;
        RequestedAt = requestedAt;
        // Revision starts at 1 and each successful Approve or Reject raises it by one, for example
        // from 1 to 2; Status is not assigned here, so it starts at the enum's default value.
        Revision = 1;
    }

    public Guid Id { get; }

    public Guid ParentId { get; }

    public string StudentName { get; }

    public string Relationship { get; }

    public DateTimeOffset RequestedAt { get; }

    public JoinApplicationStatus Status { get; private set; }

    public int Revision { get; private set; }

    /// <summary>
    /// Only code inside this assembly can call this; a second call after approval or rejection
    /// throws instead of raising Revision again.
    /// </summary>
    internal void Approve()
    {
        EnsurePending("只有待审核入班申请可以通过。");
        Status = JoinApplicationStatus.Approved;
        Revision++;
    }

    internal void Reject()
    {
        EnsurePending("只有待审核入班申请可以驳回。");
        Status = JoinApplicationStatus.Rejected;
        Revision++;
    }

    /// <summary>
    /// Called before any assignment, so a failed transition leaves both Status and Revision
    /// unchanged.
    /// </summary>
    private void EnsurePending(string message)
    {
        if (Status != JoinApplicationStatus.Pending)
        {
            throw new InvalidOperationException(message);
        }
    }
}

public sealed record SubmittedMessage(Guid Id, string Content, DateTimeOffset SubmittedAt);

public sealed record DisplayedMessage(
    Guid Id,
    string DisplayName,
    string Content,
    DateTimeOffset SubmittedAt);

public sealed record MessageVersion(int Version, string Content, DateTimeOffset CreatedAt);

public sealed record MessageCommand(Guid Id, int ExpectedRevision);

public sealed record MessageReviewRound(
    int Round,
    Guid ReviewerId,
    MessageReviewOutcome Outcome,
    MessageRejectionReason? RejectionReason,
    string RejectionDetails,
    DateTimeOffset ReviewedAt);

/// <summary>
/// Both display durations are nullable, so an entry can record an action that had no duration
/// before or after it.
/// </summary>
public sealed record MessageAuditEntry(
    Guid CommandId,
    MessageAuditAction Action,
    Guid ActorId,
    DateTimeOffset OccurredAt,
    int Revision,
    DisplayDuration? PreviousDisplayDuration,
    DisplayDuration? NewDisplayDuration);
