/*
 * Checks that DailyQuoteCatalog chooses quotes by the calendar day in UTC+8 and alternates
 * language from day to day.
 */
using RemoteMessageBoard.Client.Display;

namespace RemoteMessageBoard.Tests.Client;

public class DailyQuoteCatalogTests
{
    private static DailyQuote At(int day, int hour, int offset) => DailyQuoteCatalog.ForDay(new(2025, 3, day, hour, 0, 0, TimeSpan.FromHours(offset)));

    [Fact]
    public void One_quote_a_china_day_even_on_a_utc_evening()
    {
        // 20:00 UTC is 04:00 the next day in UTC+8, so it shares that day's quote, while 15:00 UTC
        // is still 23:00 the day before.
        Assert.Same(At(2, 9, 8), At(1, 20, 0));
        Assert.NotSame(At(2, 9, 8), At(1, 15, 0));
    }

    [Fact]
    public void Consecutive_days_alternate_chinese_and_english()
    {
        var chinese = Enumerable.Range(2, 4).Select(day => At(day, 9, 8).Text.Any(c => c is >= '\u4e00' and <= '\u9fff')).ToArray();
        Assert.Equal(new[] { !chinese[0], chinese[0], !chinese[0] }, chinese[1..]);
    }
}
