/*
 * Round-trips acknowledgement records through a JSON file store in a temporary folder. It also
 * expects that loading a missing, truncated or `null` file gives an empty list rather than an
 * error. Each `Store()` call builds a fresh store on the same path, so every load reads what was
 * written to disk.
 */
using RemoteMessageBoard.Client.Display;

namespace RemoteMessageBoard.Tests.Client;

public sealed class JsonMessageAcknowledgementStoreTests : IDisposable
{
    private readonly TempDirectory _folder = new();

    private JsonMessageAcknowledgementStore Store() => new(_folder.File("ack.json"));

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task Saved_acknowledgements_load_back_without_bad_entries_or_repeats()
    {
        var expiry = new DateTimeOffset(2025, 5, 1, 18, 0, 0, TimeSpan.FromHours(8));
        AcknowledgedMessage[] good = [new(Guid.NewGuid(), 2, expiry, Guid.NewGuid(), Reported: true), new(Guid.NewGuid(), 1, expiry)];
        // The saved list adds an empty id, a zero second value, a default expiry, and a repeat of
        // `good[0]`'s id. The load must return exactly `good` in order, so invalid entries are
        // dropped and the first record for a repeated id is the one kept.
        await Store().SaveAsync([good[0], new(Guid.Empty, 1, expiry), new(Guid.NewGuid(), 0, expiry), new(Guid.NewGuid(), 1, default), good[1], good[0] with { Reported = false }]);
        Assert.Equal(good, await Store().LoadAsync());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("[{\"id\":")]
    [InlineData("null")]
    public async Task A_missing_or_unreadable_file_loads_empty(string? content)
    {
        // A null case writes no file, so the load runs against a path that does not exist.
        if (content is not null) await File.WriteAllTextAsync(_folder.File("ack.json"), content);
        Assert.Empty(await Store().LoadAsync());
    }
}
