using RemoteMessageBoard.Domain;

namespace RemoteMessageBoard.Client.Display;

/// <summary>在工作日课间把有留言的窗口居中放大，方便学生查看。</summary>
public static class BreakTimeDisplayPolicy
{
    private static readonly TimeSpan ChinaOffset = TimeSpan.FromHours(8);

    public static bool ShouldCenter(DateTimeOffset serverNow, bool hasCards, bool isVisible)
    {
        if (!hasCards || !isVisible)
        {
            return false;
        }

        // The day and time are read in China time, whatever offset the clock carries.
        var china = serverNow.ToOffset(ChinaOffset);
        if (china.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            return false;
        }

        var time = TimeOnly.FromDateTime(china.DateTime);
        // The open-ended last break ends with MaxValue, which the time of day never passes, so it
        // runs to midnight.
        return ClassroomSchedule.Breaks.Any(breakTime => time >= breakTime.Start
            && (breakTime.End == TimeOnly.MaxValue || time < breakTime.End));
    }
}
