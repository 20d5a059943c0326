using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;

namespace RemoteMessageBoard.BoardServer;

// The contract's JSON shapes; web defaults write the names in camelCase.
public sealed record DisplayMessage(
    Guid Id, string Author, string Content, DateTimeOffset DisplayedAt, DateTimeOffset ExpiresAt, int Revision);

public enum DisplayOperation { Upsert, Remove }

public sealed record DisplayEvent(
    long Cursor, DisplayOperation Operation, Guid MessageId, DisplayMessage? Message, DateTimeOffset OccurredAt);

public sealed record Binding(Guid Id, Guid DeviceId, string Token)
{
    public bool Revoked { get; set; }
}

public sealed record VoiceRequest(
    Guid Id, byte[] Audio, string ContentType, string? RequestedByName, DateTimeOffset ExpiresAt);

/// <summary>
/// The one class's board, devices, codes and voice requests. Handlers hold Gate around every use
/// of the collections, so requests on any thread see one consistent board.
/// </summary>
public sealed class Board
{
    // Codes and voice requests last ten minutes: long enough to type a code or to be played at
    // the next break, short enough that a forgotten one stops working.
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private readonly Version _minimumVersion;

    public Board(string className, string minimumVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(className);
        ClassName = className;
        MinimumVersion = minimumVersion;
        _minimumVersion = ParseVersion(minimumVersion)
            ?? throw new ArgumentException($"Minimum version '{minimumVersion}' is not a version.");
    }

    public Lock Gate { get; } = new();
    public Guid SchoolId { get; } = Guid.NewGuid();
    public Guid ClassId { get; } = Guid.NewGuid();
    public string ClassName { get; }
    public string MinimumVersion { get; }
    public string ClassGroup => $"class:{ClassId}";
    // Codes are read off a screen and typed, so letter case does not matter.
    public Dictionary<string, DateTimeOffset> BindingCodes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, (Guid BindingId, DateTimeOffset ExpiresAt)> PinResetCodes { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<Binding> Bindings { get; } = [];
    public Dictionary<Guid, DisplayMessage> Messages { get; } = [];
    // The event with cursor N sits at index N - 1, so the newest cursor is the count.
    public List<DisplayEvent> Events { get; } = [];
    public List<VoiceRequest> VoiceRequests { get; } = [];

    public static string BindingGroup(Guid bindingId) => $"binding:{bindingId}";

    // No 0/O or 1/I, which are easy to mistype.
    public static string NewCode() => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);

    public bool Supports(string? clientVersion) =>
        ParseVersion(clientVersion) is { } version && version >= _minimumVersion;

    public Binding? FindLiveBinding(string? token)
    {
        lock (Gate)
        {
            return Bindings.Find(b => !b.Revoked && b.Token == token);
        }
    }

    /// <summary>Records one change of the board and returns its cursor; the caller holds Gate.</summary>
    public long Append(DisplayOperation operation, Guid messageId, DisplayMessage? message)
    {
        Events.Add(new DisplayEvent(Events.Count + 1, operation, messageId, message, DateTimeOffset.UtcNow));
        return Events.Count;
    }

    // Missing parts count as zero, because System.Version ranks "1.0" below "1.0.0".
    private static Version? ParseVersion(string? text) =>
        Version.TryParse(text, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
}

/// <summary>
/// Devices join their class's group for DisplayChanged and their binding's group for
/// DeviceRevoked. The gate in Program.cs has already refused unknown and revoked tokens.
/// </summary>
public sealed class DeviceDisplayHub(Board board) : Hub
{
    public override async Task OnConnectedAsync()
    {
        // Looked up again rather than carried over, since the binding may be revoked in between.
        var binding = board.FindLiveBinding(DeviceToken(Context.GetHttpContext()!.Request, hub: true));
        if (binding is null)
        {
            Context.Abort();
            return;
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, board.ClassGroup);
        await Groups.AddToGroupAsync(Context.ConnectionId, Board.BindingGroup(binding.Id));
    }

    public static string? DeviceToken(HttpRequest request, bool hub)
    {
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return header["Bearer ".Length..].Trim();
        // SignalR puts the token in the query string where it cannot set a header (WebSocket and
        // server-sent events in a browser); only the hub accepts it there.
        return hub ? request.Query["access_token"].ToString() : null;
    }
}
