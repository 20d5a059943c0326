/*
 * Loads a pipe-delimited quote resource once, on first use, into an interleaved list of Chinese
 * and English quotes, and picks one entry per calendar day at UTC+8. Each resource line yields a
 * pair: its text in one language and its translation in the other, with the translated side's
 * source prefixed. Load throws InvalidOperationException if the resource is missing, if any line
 * is malformed or has an unknown language tag, or if the whole set is too small, repeats a text or
 * lacks a translation.
 */
using System.IO;
using System.Text;

namespace RemoteMessageBoard.Client.Display;

/// <summary>一条每日格言及其译文与来源。</summary>
public sealed record DailyQuote(string Text, string Translation, string Source);

/// <summary>读取内嵌的每日格言资源，并按北京时间日期稳定轮换。</summary>
public static class DailyQuoteCatalog
{
    /// <summary>
    /// Lazy runs Load at most once across threads. If Load throws, every later access rethrows the
    /// same failure.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<DailyQuote>> Entries = new(Load);
    private static readonly TimeSpan ChinaOffset = TimeSpan.FromHours(8);

    public static int Count => Entries.Value.Count;

    public static IReadOnlyList<DailyQuote> All => Entries.Value;

    /// <summary>按服务器当前时间的北京日期在中文与英文逐条交替，每个北京日历日固定一条。</summary>
    public static DailyQuote ForDay(DateTimeOffset serverNow)
    {
        var chinaDay = DateOnly.FromDateTime(serverNow.ToOffset(ChinaOffset).DateTime);
        // DayNumber grows by one per day, so consecutive days step through the list and wrap
        // around; for example, 300 entries and day 739000 give index 100.
        return Entries.Value[chinaDay.DayNumber % Entries.Value.Count];
    }

    private static IReadOnlyList<DailyQuote> Load()
    {
        using var resource = typeof(DailyQuoteCatalog).Assembly.GetManifestResourceStream(
            typeof(DailyQuoteCatalog),
            "ClassicQuotes.txt")
            ?? throw new InvalidOperationException("每日格言资源缺失。");
        using var reader = new StreamReader(resource, Encoding.UTF8);
        // Splitting on '\n' with trimming also strips a trailing '\r' and drops blank lines.
        var lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<DailyQuote> chinese = [];
        List<DailyQuote> english = [];
        foreach (var line in lines)
        {
            var parts = line.Split('|', StringSplitOptions.TrimEntries);
            if (parts.Length != 4 || parts.Any(string.IsNullOrWhiteSpace))
            {
                throw new InvalidOperationException("每日格言格式不正确。");
            }

            var (language, text, translation, source) = (parts[0], parts[1], parts[2], parts[3]);
            if (language == "zh")
            {
                chinese.Add(new DailyQuote(text, translation, source));
                english.Add(new DailyQuote(translation, text, $"译自{source}"));
            }
            else if (language == "en")
            {
                chinese.Add(new DailyQuote(translation, text, $"译自{source}"));
                english.Add(new DailyQuote(text, translation, source));
            }
            else
            {
                throw new InvalidOperationException("每日格言语言标识不正确。");
            }
        }

        // Requires at least 150 lines and all 2N texts across both lists distinct. Every Chinese
        // quote's translation must contain a Latin letter, and every English quote's translation a
        // CJK ideograph.
        if (chinese.Count < 150
            || chinese.Select(quote => quote.Text).Concat(english.Select(quote => quote.Text)).Distinct(StringComparer.Ordinal).Count() != chinese.Count * 2
            || chinese.Any(quote => !quote.Translation.Any(character => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z'))
            || english.Any(quote => !quote.Translation.Any(character => character is >= '\u4e00' and <= '\u9fff')))
        {
            throw new InvalidOperationException("每日格言数量不足、存在重复或缺少译文。");
        }

        return Enumerable.Range(0, chinese.Count)
            .SelectMany(index => new[] { chinese[index], english[(index + 47) % english.Count] })
            .ToArray();
    }
}
