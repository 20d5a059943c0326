using System.Diagnostics;
using System.Globalization;
using RemoteMessageBoard.Client.Settings;

namespace RemoteMessageBoard.Client.Display;

/// <summary>
/// What the board window shows: the class, the server's clock and the messages not yet confirmed,
/// together with the window's settings.
/// </summary>
public sealed class DisplayBoardController
{
    private static readonly TimeSpan HighlightWindow = TimeSpan.FromMinutes(10);
    private readonly IDisplayMessageSource _source;
    private readonly JsonClientSettingsStore _settingsStore;
    private readonly IMessageAcknowledgementStore _acknowledgementStore;
    /// <summary>
    /// Each card has its own button, so two confirmations can overlap; one at a time, neither
    /// saves a list that lacks the other.
    /// </summary>
    private readonly SemaphoreSlim _acknowledgementGate = new(1, 1);
    private IReadOnlyList<AcknowledgedMessage>? _acknowledged;
    private IReadOnlyList<DisplayMessageDto> _messages = [];
    private TimeSpan _serverOffset;

    public DisplayBoardController(
        IDisplayMessageSource source,
        JsonClientSettingsStore settingsStore,
        IMessageAcknowledgementStore? acknowledgementStore = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(settingsStore);
        _source = source;
        _settingsStore = settingsStore;
        _acknowledgementStore = acknowledgementStore ?? new JsonMessageAcknowledgementStore();
    }

    public ClientSettings Settings { get; private set; } = ClientSettings.Default;

    public string ClassName { get; private set; } = string.Empty;

    public bool IsOffline { get; private set; }

    public string EmptyStateText { get; private set; } = "正在同步留言";

    public DateTimeOffset ServerNow { get; private set; } = DateTimeOffset.Now;

    public IReadOnlyList<DisplayCardPresentation> Cards { get; private set; } = [];

    public async Task LoadSettingsAsync(CancellationToken cancellationToken = default) =>
        Settings = await _settingsStore.LoadAsync(cancellationToken);

    public async Task UpdateSettingsAsync(ClientSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _settingsStore.SaveAsync(settings, cancellationToken);
        Settings = settings;
    }

    public async Task RefreshAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        _acknowledged ??= await _acknowledgementStore.LoadAsync(cancellationToken);
        var snapshot = await _source.GetSnapshotAsync(cancellationToken);
        // The server's lead over the local clock is kept so Tick can run the server's clock on
        // between refreshes.
        _serverOffset = (snapshot.ServerNow ?? now) - now;
        ClassName = snapshot.ClassName;
        IsOffline = snapshot.IsOffline;
        EmptyStateText = snapshot.EmptyStateText;
        _messages = [.. snapshot.Messages.Where(message => message.Status == DisplayMessageStatus.Active)];
        Tick(now);
    }

    public void Tick(DateTimeOffset now)
    {
        // The coordinator's time is in UTC; the clock shows the classroom's own time.
        ServerNow = (now + _serverOffset).ToLocalTime();
        Cards = [.. _messages.Where(message => message.ExpiresAt > ServerNow && !IsAcknowledged(message)).Select(ToCard)];
    }

    /// <summary>
    /// The card leaves only once the acknowledgement is saved, so a failed save keeps it on the
    /// board to be confirmed again.
    /// </summary>
    public async Task<bool> AcknowledgeAsync(Guid id, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await _acknowledgementGate.WaitAsync(cancellationToken);
        try
        {
            var card = Cards.FirstOrDefault(shown => shown.Id == id);
            if (card is null)
            {
                return false;
            }

            var expiresAt = _messages.First(message => message.Id == id).ExpiresAt;
            // Entries expired by the server's clock, as Tick judges the cards, are dropped as each
            // new one is saved, so the file does not grow.
            AcknowledgedMessage[] acknowledged =
            [
                new(id, card.Revision, expiresAt),
                .. (_acknowledged ?? []).Where(message => message.ExpiresAt > now + _serverOffset)
            ];
            await _acknowledgementStore.SaveAsync(acknowledged, cancellationToken);
            _acknowledged = acknowledged;
            Cards = [.. Cards.Where(shown => shown.Id != id)];
            return true;
        }
        finally
        {
            _acknowledgementGate.Release();
        }
    }

    /// <summary>The cards stay until they expire, so a lost connection does not empty the board.</summary>
    public void RecordClientFailure(Exception exception, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(exception);
        IsOffline = true;
        EmptyStateText = "留言同步失败，正在重试";
        Tick(now);
        // Only the type name is traced, as the sync coordinator does, so no message text is logged.
        Trace.TraceError("留言板刷新失败，异常类型：{0}", exception.GetType().Name);
    }

    public void RecordNonSyncFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        Trace.TraceError("留言板操作失败，异常类型：{0}", exception.GetType().Name);
    }

    private bool IsAcknowledged(DisplayMessageDto message) =>
        _acknowledged?.Any(acknowledged => acknowledged.Id == message.Id && acknowledged.Revision == message.Revision) == true;

    private DisplayCardPresentation ToCard(DisplayMessageDto message) => new(
        message.Id,
        message.Author,
        message.Content,
        message.PublishedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
        message.PublishedAt <= ServerNow && message.PublishedAt > ServerNow - HighlightWindow,
        message.Revision);
}
