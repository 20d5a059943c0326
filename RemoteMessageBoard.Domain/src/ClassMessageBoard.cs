/*
 * Keeps one class's message board in memory, with parent join applications, approved parent
 * memberships and parent messages, all keyed by Guid in dictionaries. Every review action goes
 * through EnsureTeacher against the single teacher id given at construction. Each message change
 * is routed to the nested Message class, which runs a state machine (waiting, displaying,
 * rejected, withdrawn) and keeps versions, review rounds and audit entries. Each message command
 * passes an idempotency and optimistic-revision check before it changes state, and CompleteCommand
 * runs after the change, so a replayed command id with the same payload does nothing. Expiry is
 * never stored as a state; it is worked out by comparing ExpiresAt with the caller's clock.
 */
namespace RemoteMessageBoard.Domain;

public sealed class ClassMessageBoard
{
    /// <summary>
    /// Only this id passes EnsureTeacher, so each board has exactly one reviewer.
    /// </summary>
    private readonly Guid _teacherId;
    private readonly Dictionary<Guid, ParentJoinApplication> _joinApplications = new();
    /// <summary>
    /// Parents are keyed by parent id, not by application id, so a later approval for the same
    /// parent replaces the earlier membership.
    /// </summary>
    private readonly Dictionary<Guid, ParentMembership> _parents = new();
    private readonly Dictionary<Guid, Message> _messages = new();

    public ClassMessageBoard(Guid classId, Guid teacherId)
    {
        ClassId = classId;
        _teacherId = teacherId;
    }

    public Guid ClassId { get; }

    /// <summary>
    /// No permission check and no duplicate check: each call stores a new application under a fresh
    /// Guid, so one parent can have several applications open.
    /// </summary>
    public ParentJoinApplication RequestParentJoin(
        Guid parentId,
        string studentName,
        string relationship,
        DateTimeOffset requestedAt)
    {
        var application = new ParentJoinApplication(
            Guid.NewGuid(),
            parentId,
            studentName,
            relationship,
            requestedAt);

        _joinApplications.Add(application.Id, application);
        return application;
    }

    /// <summary>
    /// The membership is built from the name and relationship the reviewer passes in, not from the
    /// values on the application. Because GetActiveMessages reads the membership at display time,
    /// approving the same parent again also renames their earlier messages.
    /// </summary>
    public void ApproveParent(
        Guid applicationId,
        Guid reviewerId,
        string studentName,
        string relationship,
        DateTimeOffset approvedAt)
    {
        EnsureTeacher(reviewerId);

        // An unknown application id makes the dictionary indexer throw KeyNotFoundException; the
        // same holds for every message lookup below.
        var application = _joinApplications[applicationId];
        application.Approve();
        _parents[application.ParentId] = new ParentMembership(
            application.ParentId,
            studentName,
            relationship,
            approvedAt);
    }

    public void RejectParentJoinApplication(Guid applicationId, Guid reviewerId)
    {
        EnsureTeacher(reviewerId);
        _joinApplications[applicationId].Reject();
    }

    public SubmittedMessage SubmitMessage(
        Guid parentId,
        string content,
        DateTimeOffset submittedAt)
    {
        // Only parents with a membership can post, which also guarantees the _parents lookup in
        // GetActiveMessages finds an entry for every stored message.
        if (!_parents.ContainsKey(parentId))
            throw new InvalidOperationException("只有已获准加入班级的家长才能提交留言。");

        MessageText.Validate(content, 200, "留言不能超过 200 个字符。", nameof(content));

        // The limit counts this parent's waiting messages across the whole board. For example,
        // with three already waiting, a fourth submit throws, and it succeeds again once one of
        // them is reviewed or withdrawn.
        var waitingCount = _messages.Values.Count(message =>
            message.ParentId == parentId && message.IsWaitingForReview);
        if (waitingCount >= 3)
            throw new InvalidOperationException("同一班级最多保留 3 条待审核留言。");

        // A new message starts in the enum's default state WaitingForReview, because State is
        // never set in the constructor.
        var message = new Message(Guid.NewGuid(), parentId, content, submittedAt);
        _messages.Add(message.Id, message);
        return new SubmittedMessage(message.Id, message.Content, message.SubmittedAt);
    }

    public void ApproveMessage(
        Guid messageId,
        Guid reviewerId,
        DisplayDuration duration,
        bool isAnonymous,
        DateTimeOffset approvedAt,
        MessageCommand command)
    {
        EnsureTeacher(reviewerId);
        _messages[messageId].Approve(reviewerId, approvedAt, duration, isAnonymous, command);
    }

    public void RejectMessage(
        Guid messageId,
        Guid reviewerId,
        MessageRejectionReason reason,
        string? details,
        DateTimeOffset rejectedAt,
        MessageCommand command)
    {
        EnsureTeacher(reviewerId);
        _messages[messageId].Reject(reviewerId, reason, details, rejectedAt, command);
    }

    /// <summary>
    /// Ownership is checked inside Message.Withdraw rather than here, so any parent id reaches the
    /// message.
    /// </summary>
    public void WithdrawMessage(
        Guid messageId,
        Guid parentId,
        DateTimeOffset withdrawnAt,
        MessageCommand command)
    {
        _messages[messageId].Withdraw(parentId, withdrawnAt, command);
    }

    public void TakeDownMessage(
        Guid messageId,
        Guid reviewerId,
        DateTimeOffset withdrawnAt,
        MessageCommand command)
    {
        EnsureTeacher(reviewerId);
        _messages[messageId].TakeDown(reviewerId, withdrawnAt, command);
    }

    public void ChangeDisplayDuration(
        Guid messageId,
        Guid reviewerId,
        DisplayDuration duration,
        DateTimeOffset changedAt,
        MessageCommand command)
    {
        EnsureTeacher(reviewerId);
        _messages[messageId].ChangeDisplayDuration(reviewerId, changedAt, duration, command);
    }

    public void EditPendingMessage(
        Guid messageId,
        Guid parentId,
        string content,
        DateTimeOffset editedAt,
        MessageCommand command)
    {
        _messages[messageId].EditPending(parentId, content, editedAt, command);
    }

    public void ResubmitRejectedMessage(
        Guid messageId,
        Guid parentId,
        string content,
        DateTimeOffset submittedAt,
        MessageCommand command)
    {
        // Like SubmitMessage, this counts waiting messages for the passed parent id. The message
        // being resubmitted is Rejected, so it is not part of the count.
        var message = _messages[messageId];
        var waitingCount = _messages.Values.Count(candidate =>
            candidate.ParentId == parentId && candidate.IsWaitingForReview);
        // A replayed command skips the limit. After the first resubmit, this message itself is
        // waiting, so without this check a replay with three waiting would throw instead of
        // reaching the idempotent no-op in ResubmitRejected.
        if (!message.HasProcessedCommand(command.Id) && waitingCount >= 3)
            throw new InvalidOperationException("同一班级最多保留 3 条待审核留言。");

        message.ResubmitRejected(parentId, content, submittedAt, command);
    }

    /// <summary>
    /// Parents may read only their own messages in any state, while the teacher reads any message.
    /// </summary>
    public MessageSnapshot GetMessageForParent(Guid messageId, Guid parentId, DateTimeOffset now)
    {
        var message = _messages[messageId];
        if (message.ParentId != parentId)
            throw new InvalidOperationException("家长只能查看自己的留言。");

        return message.ToSnapshot(now);
    }

    public MessageSnapshot GetMessageForTeacher(
        Guid messageId,
        Guid reviewerId,
        DateTimeOffset now)
    {
        EnsureTeacher(reviewerId);
        return _messages[messageId].ToSnapshot(now);
    }

    public int GetMessageRevision(Guid messageId) => _messages[messageId].Revision;

    /// <summary>
    /// Only displaying, unexpired messages are returned, newest approval first.
    /// </summary>
    public IReadOnlyList<DisplayedMessage> GetActiveMessages(DateTimeOffset now)
    {
        return _messages.Values
            .Where(message => message.IsActiveAt(now))
            .OrderByDescending(message => message.ApprovedAt)
            .Select(message =>
            {
                var membership = _parents[message.ParentId];
                // The non-anonymous name is the student name and relationship joined with no
                // separator between them.
                var displayName = message.IsAnonymous
                    ? "匿名家长"
                    : membership.StudentName + membership.Relationship;
                return new DisplayedMessage(
                    message.Id,
                    displayName,
                    message.Content,
                    message.SubmittedAt);
            })
            .ToArray();
    }

    private void EnsureTeacher(Guid reviewerId)
    {
        if (reviewerId != _teacherId)
            throw new InvalidOperationException("只有本班负责老师才能执行审核。");
    }

    private sealed record ParentMembership(
        Guid ParentId,
        string StudentName,
        string Relationship,
        DateTimeOffset ApprovedAt);

    /// <summary>
    /// Expired is not a member; ToSnapshot reports it from ExpiresAt, so a message stays Displaying
    /// internally after it expires.
    /// </summary>
    private enum MessageState
    {
        WaitingForReview,
        Displaying,
        Rejected,
        WithdrawnByParent,
        WithdrawnByTeacher
    }

    /// <summary>
    /// Every public mutator follows the same order: build a signature of the payload, return early
    /// on a replay, check the state, change fields, then CompleteCommand. Moving the state check
    /// before the replay check would make replays of successful commands throw.
    /// </summary>
    private sealed class Message
    {
        private readonly List<MessageVersion> _versions;
        private readonly List<MessageReviewRound> _reviewRounds = new();
        private readonly List<MessageAuditEntry> _auditEntries = new();
        /// <summary>
        /// Maps each handled command id to the action and payload hash it ran with, for replay
        /// detection.
        /// </summary>
        private readonly Dictionary<Guid, ProcessedCommandSignature> _processedCommands = new();

        public Message(Guid id, Guid parentId, string content, DateTimeOffset submittedAt)
        {
            Id = id;
            ParentId = parentId;
            Content = content;
            SubmittedAt = submittedAt;
            // Revision counts accepted commands, not content versions; it starts at 1, while
            // _versions starts with version 1 of the original text.
            Revision = 1;
            _versions = [new MessageVersion(1, content, submittedAt)];
        }

        public Guid Id { get; }
        public Guid ParentId { get; }
        public string Content { get; private set; }
        public DateTimeOffset SubmittedAt { get; private set; }
        public DateTimeOffset? ApprovedAt { get; private set; }
        public DateTimeOffset? ExpiresAt { get; private set; }
        public DisplayDuration? SelectedDisplayDuration { get; private set; }
        public bool IsAnonymous { get; private set; }
        public MessageRejectionReason? RejectionReason { get; private set; }
        public string? RejectionDetails { get; private set; }
        public DateTimeOffset? ReviewedAt { get; private set; }
        public DateTimeOffset? WithdrawnAt { get; private set; }
        public int Revision { get; private set; }
        public bool IsWaitingForReview => State == MessageState.WaitingForReview;

        /// <summary>
        /// ResubmitRejectedMessage uses this to tell a replay apart before counting waiting
        /// messages.
        /// </summary>
        public bool HasProcessedCommand(Guid commandId) =>
            _processedCommands.ContainsKey(commandId);

        private MessageState State { get; set; }

        public void Approve(
            Guid reviewerId,
            DateTimeOffset approvedAt,
            DisplayDuration duration,
            bool isAnonymous,
            MessageCommand command)
        {
            // The payload includes every argument except the command, so the same command id
            // resent with any different value, such as another duration, is a conflict rather than
            // a replay.
            var signature = CreateCommandSignature(
                MessageAuditAction.Approved,
                new { reviewerId, approvedAt, duration, isAnonymous });
            if (IsAlreadyProcessed(command, signature))
                return;

            EnsureWaitingForReview();
            ApprovedAt = approvedAt;
            // Expiry counts from the approval time passed in, not from the submit time. If
            // ToTimeSpan gave 24 hours, approval at 09:00 would expire at 09:00 the next day.
            ExpiresAt = approvedAt.Add(duration.ToTimeSpan());
            SelectedDisplayDuration = duration;
            IsAnonymous = isAnonymous;
            ReviewedAt = approvedAt;
            State = MessageState.Displaying;
            // Round numbers run 1, 2, 3 across approve and reject outcomes, so a message rejected
            // once and then approved has rounds 1 and 2.
            _reviewRounds.Add(new MessageReviewRound(
                _reviewRounds.Count + 1,
                reviewerId,
                MessageReviewOutcome.Approved,
                RejectionReason: null,
                RejectionDetails: null,
                approvedAt));

            CompleteCommand(
                command,
                MessageAuditAction.Approved,
                reviewerId,
                approvedAt,
                signature,
                newDisplayDuration: duration);
        }

        public void Reject(
            Guid reviewerId,
            MessageRejectionReason reason,
            string? details,
            DateTimeOffset rejectedAt,
            MessageCommand command)
        {
            var signature = CreateCommandSignature(
                MessageAuditAction.Rejected,
                new { reviewerId, reason, details, rejectedAt });
            if (IsAlreadyProcessed(command, signature))
                return;

            EnsureWaitingForReview();
            // Details are optional unless the reason is Other; with Other, null, empty or
            // whitespace-only details throw. Any non-null details must still pass the
            // 100-character limit.
            if (reason == MessageRejectionReason.Other && string.IsNullOrWhiteSpace(details))
                throw new ArgumentException("选择“其他”时必须填写驳回说明。", nameof(details));
            if (details is not null)
                MessageText.Validate(details, 100, "驳回说明不能超过 100 个字符。", nameof(details));

            RejectionReason = reason;
            RejectionDetails = details;
            ReviewedAt = rejectedAt;
            State = MessageState.Rejected;
            _reviewRounds.Add(new MessageReviewRound(
                _reviewRounds.Count + 1,
                reviewerId,
                MessageReviewOutcome.Rejected,
                reason,
                details,
                rejectedAt));

            CompleteCommand(command, MessageAuditAction.Rejected, reviewerId, rejectedAt, signature);
        }

        public void Withdraw(Guid parentId, DateTimeOffset withdrawnAt, MessageCommand command)
        {
            // Ownership is checked before the replay check, so even a replay of a command id fails
            // for another parent.
            if (parentId != ParentId)
                throw new InvalidOperationException("家长只能撤回自己的留言。");

            var signature = CreateCommandSignature(
                MessageAuditAction.WithdrawnByParent,
                new { parentId, withdrawnAt });
            if (IsAlreadyProcessed(command, signature))
                return;

            // Since && binds tighter than ||, this throws when the state is neither waiting nor
            // displaying, or when it is displaying but already expired at withdrawnAt.
            if (State is not MessageState.WaitingForReview and not MessageState.Displaying ||
                State == MessageState.Displaying &&
                ExpiresAt <= withdrawnAt)
            {
                throw new InvalidOperationException("只有待审核或正在展示的留言可以由家长撤回或撤下。");
            }

            WithdrawnAt = withdrawnAt;
            State = MessageState.WithdrawnByParent;
            CompleteCommand(command, MessageAuditAction.WithdrawnByParent, parentId, withdrawnAt, signature);
        }

        public void TakeDown(Guid reviewerId, DateTimeOffset withdrawnAt, MessageCommand command)
        {
            var signature = CreateCommandSignature(
                MessageAuditAction.WithdrawnByTeacher,
                new { reviewerId, withdrawnAt });
            if (IsAlreadyProcessed(command, signature))
                return;

            // A null ExpiresAt compares false here, but Displaying is reached only through
            // Approve, which always sets it.
            if (State != MessageState.Displaying ||
                ExpiresAt <= withdrawnAt)
            {
                throw new InvalidOperationException("只有正在展示的留言可以由老师撤下。");
            }

            WithdrawnAt = withdrawnAt;
            State = MessageState.WithdrawnByTeacher;
            CompleteCommand(command, MessageAuditAction.WithdrawnByTeacher, reviewerId, withdrawnAt, signature);
        }

        public void ChangeDisplayDuration(
            Guid reviewerId,
            DateTimeOffset changedAt,
            DisplayDuration duration,
            MessageCommand command)
        {
            var signature = CreateCommandSignature(
                MessageAuditAction.DisplayDurationChanged,
                new { reviewerId, changedAt, duration });
            if (IsAlreadyProcessed(command, signature))
                return;

            if (State != MessageState.Displaying ||
                ExpiresAt <= changedAt)
            {
                throw new InvalidOperationException("只有正在展示的留言才能调整展示时长。");
            }

            var previousDuration = SelectedDisplayDuration;
            // The new expiry counts from the change time, not the original approval. With approval
            // at 09:00 and a change at 15:00, a duration of 24 hours would end at 15:00 the next
            // day.
            ExpiresAt = changedAt.Add(duration.ToTimeSpan());
            SelectedDisplayDuration = duration;
            // Both durations go into the audit entry, so the history shows what the duration was
            // changed from and to.
            CompleteCommand(
                command,
                MessageAuditAction.DisplayDurationChanged,
                reviewerId,
                changedAt,
                signature,
                previousDuration,
                duration);
        }

        public void EditPending(
            Guid parentId,
            string content,
            DateTimeOffset editedAt,
            MessageCommand command)
        {
            if (parentId != ParentId)
                throw new InvalidOperationException("家长只能编辑自己的留言。");

            var signature = CreateCommandSignature(
                MessageAuditAction.Edited,
                new { parentId, content, editedAt });
            if (IsAlreadyProcessed(command, signature))
                return;

            if (State != MessageState.WaitingForReview)
                throw new InvalidOperationException("只有待审核留言可以编辑。");

            MessageText.Validate(content, 200, "留言不能超过 200 个字符。", nameof(content));

            Content = content;
            // Editing moves SubmittedAt to the edit time and adds a version, but adds no review
            // round, since nothing has been reviewed.
            SubmittedAt = editedAt;
            _versions.Add(new MessageVersion(_versions.Count + 1, content, editedAt));
            CompleteCommand(command, MessageAuditAction.Edited, parentId, editedAt, signature);
        }

        public void ResubmitRejected(
            Guid parentId,
            string content,
            DateTimeOffset submittedAt,
            MessageCommand command)
        {
            if (parentId != ParentId)
                throw new InvalidOperationException("家长只能重新提交自己的留言。");

            var signature = CreateCommandSignature(
                MessageAuditAction.Resubmitted,
                new { parentId, content, submittedAt });
            if (IsAlreadyProcessed(command, signature))
                return;

            if (State != MessageState.Rejected)
                throw new InvalidOperationException("只有已驳回留言可以修改后重新提交。");

            MessageText.Validate(content, 200, "留言不能超过 200 个字符。", nameof(content));

            // Rejection fields are cleared so the snapshot no longer shows the old reason, while
            // the review rounds keep the rejection history.
            Content = content;
            SubmittedAt = submittedAt;
            RejectionReason = null;
            RejectionDetails = null;
            ReviewedAt = null;
            State = MessageState.WaitingForReview;
            _versions.Add(new MessageVersion(_versions.Count + 1, content, submittedAt));
            CompleteCommand(command, MessageAuditAction.Resubmitted, parentId, submittedAt, signature);
        }

        public bool IsActiveAt(DateTimeOffset now)
        {
            // At the exact expiry instant the message is already inactive, the same boundary used
            // by TakeDown, ChangeDisplayDuration and the Expired status.
            return State == MessageState.Displaying && ExpiresAt > now;
        }

        public MessageSnapshot ToSnapshot(DateTimeOffset now)
        {
            var status = State switch
            {
                MessageState.WaitingForReview => MessageStatus.WaitingForReview,
                _ when State == MessageState.Displaying && ExpiresAt <= now => MessageStatus.Expired,
                MessageState.Displaying => MessageStatus.Displaying,
                MessageState.Rejected => MessageStatus.Rejected,
                MessageState.WithdrawnByParent => MessageStatus.WithdrawnByParent,
                MessageState.WithdrawnByTeacher => MessageStatus.WithdrawnByTeacher,
                _ => throw new InvalidOperationException("未知留言状态。")
            };

            return new MessageSnapshot(
                Id,
                ParentId,
                Content,
                SubmittedAt,
                status,
                ApprovedAt,
                ExpiresAt,
                IsAnonymous,
                RejectionReason,
                RejectionDetails,
                ReviewedAt,
                WithdrawnAt,
                Revision,
                _versions.ToArray(),
                _reviewRounds.ToArray(),
                _auditEntries.ToArray());
        }

        private bool IsAlreadyProcessed(MessageCommand command, ProcessedCommandSignature signature)
        {
            // Guid.Empty is refused because every command id is stored as a key for replay
            // detection.
            if (command.Id == Guid.Empty)
                throw new ArgumentException("命令 ID 不能为空。", nameof(command));

            // A known id with the same action and hash returns true even if Revision has moved on
            // since, so replays never hit the revision check.
            if (_processedCommands.TryGetValue(command.Id, out var existing))
            {
                if (existing != signature)
                    throw new MessageIdempotencyConflictException(command.Id);

                return true;
            }

            // Only new command ids are checked against the revision. For example, a new message
            // has revision 1, so its first command must expect 1, and the next must expect 2.
            if (command.ExpectedRevision != Revision)
                throw new MessageConcurrencyException(command.ExpectedRevision, Revision);

            return false;
        }

        private void CompleteCommand(
            MessageCommand command,
            MessageAuditAction action,
            Guid actorId,
            DateTimeOffset occurredAt,
            ProcessedCommandSignature signature,
            DisplayDuration? previousDisplayDuration = null,
            DisplayDuration? newDisplayDuration = null)
        {
            // The increment comes before the audit entry, so each entry records the revision the
            // message has after the command: an approval that moves it from 1 to 2 is logged with
            // 2.
            Revision++;
            // Add throws on a duplicate id, but IsAlreadyProcessed has already returned early for
            // any known id.
            _processedCommands.Add(command.Id, signature);
            _auditEntries.Add(new MessageAuditEntry(
                command.Id,
                action,
                actorId,
                occurredAt,
                Revision,
                previousDisplayDuration,
                newDisplayDuration));
        }

        private static ProcessedCommandSignature CreateCommandSignature<T>(
            MessageAuditAction action,
            T payload)
        {
            // The anonymous object is serialized to JSON in its property order and hashed with
            // SHA-256 as hex text. The action is stored next to the hash, so equal payloads under
            // different actions still count as different signatures.
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            var bytes = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(json));
            return new ProcessedCommandSignature(action, Convert.ToHexString(bytes));
        }

        private void EnsureWaitingForReview()
        {
            if (State != MessageState.WaitingForReview)
                throw new InvalidOperationException("只有待审核留言可以执行审核。");
        }

        private sealed record ProcessedCommandSignature(
            MessageAuditAction Action,
            string PayloadHash);
    }
}
