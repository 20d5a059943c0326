using RemoteMessageBoard.Domain;

// Fixed ids and times keep the output the same on every run; 2025-06-02 is a Monday.
var china = TimeSpan.FromHours(8);
var teacherId = Guid.Parse("00000000-0000-0000-0000-0000000000a1");
var parentId = Guid.Parse("00000000-0000-0000-0000-0000000000b1");
var bindingId = Guid.Parse("00000000-0000-0000-0000-0000000000c1");
var morning = new DateTimeOffset(2025, 6, 2, 9, 0, 0, china);
var board = new ClassMessageBoard(Guid.Parse("00000000-0000-0000-0000-0000000000d1"), teacherId);

// The membership takes the names the teacher confirms, not those typed on the application.
var application = board.RequestParentJoin(parentId, "小明", "妈妈", morning);
board.ApproveParent(application.Id, teacherId, "王小明", "妈妈", morning.AddMinutes(5));

var thanks = board.SubmitMessage(parentId, "谢谢老师这周的耐心辅导！", morning.AddMinutes(10));
var repeat = board.SubmitMessage(parentId, "谢谢老师！", morning.AddMinutes(11));

// Each command names the revision its caller read, so a stale screen cannot override a newer decision.
MessageCommand Next(Guid messageId) => new(Guid.NewGuid(), board.GetMessageRevision(messageId));

board.ApproveMessage(thanks.Id, teacherId, DisplayDuration.OneHour, isAnonymous: true,
    morning.AddMinutes(20), Next(thanks.Id));
board.RejectMessage(repeat.Id, teacherId, MessageRejectionReason.Duplicate, "与上一条留言重复",
    morning.AddMinutes(21), Next(repeat.Id));

var now = morning.AddMinutes(50);
Console.WriteLine($"Active messages at {now:yyyy-MM-dd HH:mm zzz}:");
foreach (var message in board.GetActiveMessages(now))
    Console.WriteLine($"  {message.DisplayName}: {message.Content}");

var snapshot = board.GetMessageForTeacher(thanks.Id, teacherId, now);
Console.WriteLine($"Approved message: {snapshot.Status}, anonymous {snapshot.IsAnonymous}, " +
    $"shown {snapshot.ApprovedAt:HH:mm}-{snapshot.ExpiresAt:HH:mm}, revision {snapshot.Revision}");
foreach (var entry in snapshot.AuditEntries)
    Console.WriteLine($"  audit: {entry.Action} at {entry.OccurredAt:HH:mm} -> revision {entry.Revision}, {entry.NewDisplayDuration}");

var rejected = board.GetMessageForTeacher(repeat.Id, teacherId, now);
Console.WriteLine($"Other message: {rejected.Status}, {rejected.RejectionReason} ({rejected.RejectionDetails})");

// Photo slots are fixed per China day and binding, so a device can recompute them after a restart.
var day = DateOnly.FromDateTime(now.DateTime);
var photos = ClassroomSchedule.PhotosForDay(day, bindingId);
Console.WriteLine($"Photo slots on {day:yyyy-MM-dd} for binding {bindingId}: {photos.Count}");
foreach (var photo in photos)
    Console.WriteLine($"  {photo.DueAt:HH:mm:ss} {photo.Key}");

var (target, detailsAfter) = ClassroomSchedule.VoiceBreak(now);
Console.WriteLine($"Next voice break from {now:HH:mm}: {target.ToOffset(china):HH:mm}, details after {detailsAfter.ToOffset(china):HH:mm}");
