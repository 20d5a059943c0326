/*
 * Checks the board client's settings and start-up pieces against a temporary folder. Settings
 * written by one DisplayBoardController are read back by a fresh one, and the JSON store falls
 * back to defaults on bad files. Two pure policies decide PIN prompts and break-time centring. The
 * initializer test logs from a fake source and a fake registration into one list, so the list's
 * order is the call order.
 */
using RemoteMessageBoard.Client.Display;
using RemoteMessageBoard.Client.Settings;
using RemoteMessageBoard.Client.Sync;
using DisplaySnapshot = RemoteMessageBoard.Client.Display.DisplaySnapshot;

namespace RemoteMessageBoard.Tests.Client.Board;

public sealed class BoardSettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, removed in Dispose, so settings.json and acks.json
    /// never carry over between tests.
    /// </summary>
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task Settings_are_saved_and_loaded_again()
    {
        var changed = new ClientSettings(DisplaySpeed.Fast, 800, false, false);
        await Controller().UpdateSettingsAsync(changed);

        // A second controller over the same settings.json acts as a restart, and it only sees the
        // change once LoadSettingsAsync reads the file.
        var restarted = Controller();
        await restarted.LoadSettingsAsync();

        Assert.Equal(changed, restarted.Settings);
    }

    /// <summary>
    /// Widths 299 and 801 sit just outside a range whose top, 800, round-trips in the first test.
    /// Speed 3 is refused, and "{" is not JSON. Each case must load as the defaults rather than
    /// throw.
    /// </summary>
    [Theory]
    [InlineData("""{"speed":2,"width":299,"isTopmost":false,"startWithWindows":false}""")]
    [InlineData("""{"speed":2,"width":801,"isTopmost":false,"startWithWindows":false}""")]
    [InlineData("""{"speed":3,"width":400,"isTopmost":false,"startWithWindows":false}""")]
    [InlineData("{")]
    public async Task A_bad_settings_file_gives_the_defaults(string json)
    {
        File.WriteAllText(_temp.File("settings.json"), json);

        Assert.Equal(ClientSettings.Default, await new JsonClientSettingsStore(_temp.File("settings.json")).LoadAsync());
    }

    /// <summary>
    /// Each change is measured against the defaults. The first case changes only speed and width
    /// and needs no PIN, so the defaults have topmost and start-up both on, and turning either one
    /// off needs the PIN.
    /// </summary>
    [Theory]
    [InlineData(DisplaySpeed.Fast, 500, true, true, false)]
    [InlineData(DisplaySpeed.Standard, 360, false, true, true)]
    [InlineData(DisplaySpeed.Standard, 360, true, false, true)]
    public void Only_topmost_and_startup_changes_need_the_pin(DisplaySpeed speed, double width, bool topmost, bool startup, bool expected) =>
        Assert.Equal(expected, ClientSettingsChangePolicy.RequiresPin(ClientSettings.Default, new(speed, width, topmost, startup)));

    /// <summary>
    /// Times are server times. In UTC+8 on a weekday, 08:40 and the last tick before midnight fall
    /// in a break, while 08:50 and the weekend do not. Centring also needs cards and a visible
    /// window.
    /// </summary>
    [Theory]
    [InlineData("2025-03-03T08:40:00+08:00", true, true, true)]
    [InlineData("2025-03-03T08:50:00+08:00", true, true, false)]
    [InlineData("2025-03-08T08:40:00+08:00", true, true, false)]
    [InlineData("2025-03-03T23:59:59.9999999+08:00", true, true, true)]
    [InlineData("2025-03-07T18:10:00+00:00", true, true, false)] // a Friday break in UTC, Saturday 02:10 in China
    [InlineData("2025-03-03T08:45:00+08:00", false, true, false)]
    [InlineData("2025-03-03T08:45:00+08:00", true, false, false)]
    public void Break_centring_follows_the_china_schedule(string serverNow, bool hasCards, bool isVisible, bool expected) =>
        Assert.Equal(expected, BreakTimeDisplayPolicy.ShouldCenter(DateTimeOffset.Parse(serverNow), hasCards, isVisible));

    /// <summary>
    /// The file says StartWithWindows is false while the default is true, so "startup False" proves
    /// that settings loaded before registration. When registryFails is set, the SetEnabled
    /// exception must not stop the refresh that follows it.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Initializer_loads_settings_then_registers_startup_then_refreshes(bool registryFails)
    {
        var log = new List<string>();
        await new JsonClientSettingsStore(_temp.File("settings.json")).SaveAsync(ClientSettings.Default with { StartWithWindows = false });

        await ClientWindowInitializer.InitializeAsync(Controller(new LoggingSource(log)), new RecordingRegistration(log, registryFails), DisplayBoardControllerTests.Now);

        Assert.Equal(new[] { "startup False", "refresh" }, log);
    }

    /// <summary>
    /// Publishing a state only queues an action on the dispatcher list, and the request callback
    /// runs when the test invokes that action. ReloadBindingAfterSuccessAsync reloads the
    /// coordinator only when passed true, so the two calls give one reload.
    /// </summary>
    [Fact]
    public async Task Session_dispatches_state_changes_and_reloads_only_after_success()
    {
        var coordinator = new FakeSyncCoordinator();
        var dispatched = new List<Action>();
        var requests = 0;
        var session = new DisplaySyncWindowSession(new CoordinatorDisplayMessageSource(coordinator), dispatched.Add, () => requests++);

        await session.StartAsync();
        coordinator.Publish(null);
        Assert.Equal(0, requests);
        Assert.Single(dispatched).Invoke();
        await session.ReloadBindingAfterSuccessAsync(false);
        await session.ReloadBindingAfterSuccessAsync(true);
        await session.DisposeAsync();

        Assert.Equal((1, 1, 1, true), (requests, coordinator.Starts, coordinator.Reloads, coordinator.Disposed));
    }

    private DisplayBoardController Controller(IDisplayMessageSource? source = null) => new(
        source ?? new UnconfiguredDisplayMessageSource(),
        new JsonClientSettingsStore(_temp.File("settings.json")),
        new JsonMessageAcknowledgementStore(_temp.File("acks.json")));

    private sealed class LoggingSource(List<string> log) : IDisplayMessageSource
    {
        public Task<DisplaySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        {
            log.Add("refresh");
            return Task.FromResult(new DisplaySnapshot("一班", [], null, false));
        }
    }

    private sealed class RecordingRegistration(List<string> log, bool fails) : IUserStartupRegistration
    {
        /// <summary>
        /// Capture and Restore throw, so the initializer test passes only if it never calls them.
        /// SetEnabled logs before it throws, so a failed registration still shows in the log.
        /// </summary>
        public UserStartupRegistrationState Capture() => throw new NotSupportedException();

        public void Restore(UserStartupRegistrationState state) => throw new NotSupportedException();

        public void SetEnabled(bool enabled)
        {
            log.Add($"startup {enabled}");
            if (fails) throw new UnauthorizedAccessException();
        }
    }
}
