/*
 * Tests the classroom photo schedule. A weekday yields 28 photo slots whose times depend on the
 * binding id and fall within a fixed window for each kind, and weekend days yield none. A slot
 * stays due for a short grace period, and VoiceBreak picks the break in progress or the next
 * weekday break. Times are built at UTC+8.
 */
using System.Globalization;
using RemoteMessageBoard.Domain;
using static RemoteMessageBoard.Domain.ClassroomSchedule;

namespace RemoteMessageBoard.Tests.Domain;

public class ScheduleTests
{
    private static readonly Guid Binding = new("6f1c2a4e-3b7d-4e59-9a0c-2d8e5f6b7c11");
    private static readonly DateOnly Monday = new(2025, 6, 2);

    [Fact]
    public void Weekday_gives_28_slots_in_time_order_each_in_its_window()
    {
        var photos = PhotosForDay(Monday, Binding);

        Assert.Equal(28, photos.Count);
        Assert.Equal(photos.OrderBy(photo => photo.DueAt), photos);
        foreach (var photo in photos)
        {
            // Keys read "20250602:kind:NN", NN numbering the kind's table from 1.
            var index = int.Parse(photo.Key[^2..], CultureInfo.InvariantCulture) - 1;
            // Breaks get a 600-second window from their start and lessons a 1200-second window
            // starting ten minutes into the lesson. Arrival and evening checks get a one-second
            // window, which means exactly on time.
            var (from, seconds) = photo.Key[9..^3] switch
            {
                "break" => (Breaks[index].Start, 600),
                "lesson" => (LessonStarts[index].AddMinutes(10), 1200),
                "arrival" => (ArrivalChecks[index], 1),
                _ => (EveningCheck, 1),
            };
            var start = new DateTimeOffset(Monday.ToDateTime(from), TimeSpan.FromHours(8));
            Assert.InRange(photo.DueAt, start, start.AddSeconds(seconds - 1));
        }
    }

    [Fact]
    public void Same_binding_gives_the_same_slots_and_another_binding_others()
    {
        var photos = PhotosForDay(Monday, Binding);

        Assert.Equal(photos, PhotosForDay(Monday, Binding));
        // A different binding changes at least one slot, so slot times depend on the binding.
        Assert.NotEqual(photos, PhotosForDay(Monday, Guid.NewGuid()));
    }

    [Theory]
    [InlineData(7)]
    [InlineData(8)]
    public void Weekend_has_no_slots(int day) =>
        Assert.Empty(PhotosForDay(new DateOnly(2025, 6, day), Binding));

    [Fact]
    public void Empty_binding_is_refused() =>
        Assert.Throws<ArgumentException>(() => PhotosForDay(Monday, Guid.Empty));

    [Theory]
    [InlineData("break", -1, false)]
    [InlineData("break", 0, true)]
    [InlineData("break", 14, true)]
    [InlineData("break", 15, false)]
    [InlineData("evening", 59, true)]
    [InlineData("evening", 60, false)]
    public void Slot_is_due_for_15_seconds_or_60_for_the_evening(string kind, int secondsAfter, bool due)
    {
        // DueAt is the Unix epoch, unrelated to the date in the key, so the grace period comes
        // from the key's kind.
        var slot = new ClassroomScheduledPhoto($"20250602:{kind}:01", DateTimeOffset.UnixEpoch);

        // A slot is due from DueAt itself up to 14 seconds after for a break, or 59 seconds for
        // the evening check; one second before DueAt it is not due.
        Assert.Equal(due, IsDue(slot, slot.DueAt.AddSeconds(secondsAfter)));
    }

    /// <summary>Days of June 2025, in China time unless an offset is given; the 2nd is a Monday.</summary>
    [Theory]
    [InlineData("02 08:49:29", "02 08:49:29", "02 08:50:00")] // 31 s left: now
    [InlineData("02 08:49:30", "02 09:30:00", "02 09:40:00")] // 30 s left: the next break
    [InlineData("02 12:30:00", "02 12:30:00", "02 12:40:00")] // ten-minute cap at lunch
    [InlineData("02 20:20:00", "02 20:20:00", "02 20:25:00")] // the last break ends at 20:25
    [InlineData("06 20:30:00", "09 08:40:00", "09 08:50:00")] // Friday evening: Monday
    [InlineData("01 17:00:00 +00:00", "02 08:40:00", "02 08:50:00")] // Sunday 17:00 UTC: Monday in China
    public void Voice_break_is_the_current_or_next_weekday_break(string now, string target, string detailsAfter) =>
        Assert.Equal((Parse(target), Parse(detailsAfter)), VoiceBreak(Parse(now)));

    /// <summary>
    /// Prefixes the year and month, and appends +08:00 unless the value carries its own offset. So
    /// "02 08:49:29" parses as 08:49:29 at UTC+8 on the 2nd, while the Sunday row keeps +00:00 and
    /// lands at 01:00 Monday at UTC+8.
    /// </summary>
    private static DateTimeOffset Parse(string value) =>
        DateTimeOffset.Parse($"2025-06-{value}{(value.Contains('+') ? "" : " +08:00")}", CultureInfo.InvariantCulture);
}
