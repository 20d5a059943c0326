// A stand-in for the board server that the classroom client talks to (the real server is not in this
// repository). It serves one school and one class, keeps every binding, message, code and voice
// request in memory and forgets them all when it stops. It is for development and for trying the
// client: the /stub routes, open to this machine only, do what a teacher would do on the real server.
// Options: --class-name NAME (default 示例班级), --minimum-version X.Y.Z (default 1.0.0), and --urls
// (default https://localhost:5001, served with ASP.NET Core's development certificate).
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;
using RemoteMessageBoard.BoardServer;

var builder = WebApplication.CreateBuilder(args);
// --urls and ASPNETCORE_URLS both land in "urls"; without either it listens where the README says.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("https://localhost:5001");
}
var board = new Board(
    builder.Configuration["class-name"] ?? "示例班级",
    builder.Configuration["minimum-version"] ?? "1.0.0");
// As the usual appsettings.json would: one line per request would bury the bindings logged below.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSingleton(board);
builder.Services.AddSignalR();
// The client reads the operation as its name ("Upsert", "Remove"), not as a number.
builder.Services.ConfigureHttpJsonOptions(options =>
    options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

var app = builder.Build();

// Who may call what, decided before any handler binds its parameters, so a refused caller gets its
// 403, 426 or 401 whatever else is wrong with the request.
app.Use(async (context, next) =>
{
    var path = context.Request.Path;
    if (path.StartsWithSegments("/stub"))
    {
        // Whoever reaches these routes can bind devices and write on the board.
        var remote = context.Connection.RemoteIpAddress;
        if (remote is null || !IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
    }
    var hub = path.StartsWithSegments("/hubs/device-display");
    // Binding carries its version in the body and has no token yet, so its handler checks it.
    if (hub || (path.StartsWithSegments("/api/device") && !path.StartsWithSegments("/api/device/bindings")))
    {
        var version = context.Request.Headers["X-Client-Version"].ToString();
        // On the hub the version is checked only when sent, since a browser's WebSocket cannot
        // send custom headers.
        if (!(hub && version.Length == 0) && !board.Supports(version))
        {
            context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
            return;
        }
        var binding = board.FindLiveBinding(DeviceDisplayHub.DeviceToken(context.Request, hub));
        if (binding is null)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        context.Items[nameof(Binding)] = binding;
    }
    await next(context);
});

var device = app.MapGroup("/api/device");

device.MapPost("/bindings", (BindRequest request) =>
{
    if (!board.Supports(request.ClientVersion)) return Results.StatusCode(StatusCodes.Status426UpgradeRequired);
    var code = request.Code?.Trim() ?? "";
    Binding binding;
    lock (board.Gate)
    {
        if (request.DeviceId == Guid.Empty
            || !board.BindingCodes.TryGetValue(code, out var expiresAt) || expiresAt <= DateTimeOffset.UtcNow)
        {
            return Results.BadRequest();
        }
        // Checked before the code is spent, so once the old binding is revoked the code still binds.
        if (board.Bindings.Exists(b => b.DeviceId == request.DeviceId && !b.Revoked)) return Results.Conflict();
        board.BindingCodes.Remove(code);
        binding = new Binding(Guid.NewGuid(), request.DeviceId, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        board.Bindings.Add(binding);
    }
    // Logged so whoever drives the client by hand can revoke it or issue it a PIN reset code.
    app.Logger.LogInformation("Device {DeviceId} bound as binding {BindingId}", binding.DeviceId, binding.Id);
    return Results.Ok(new
    {
        bindingId = binding.Id, schoolId = board.SchoolId, classId = board.ClassId, deviceId = binding.DeviceId,
        deviceToken = binding.Token, revision = 1, minimumSupportedVersion = board.MinimumVersion, tokenReturned = true,
    });
});

device.MapGet("/display/snapshot", (HttpContext context) =>
{
    lock (board.Gate)
    {
        var now = DateTimeOffset.UtcNow;
        var visible = board.Messages.Values.Where(m => m.ExpiresAt > now).OrderByDescending(m => m.DisplayedAt);
        return Results.Ok(new
        {
            bindingId = BindingOf(context).Id, classId = board.ClassId, className = board.ClassName,
            cursor = board.Events.Count, serverNow = now, messages = visible.ToArray(),
        });
    }
});

device.MapGet("/display/changes", (HttpContext context, long cursor, int? limit) =>
{
    if (cursor < 0 || limit < 1) return Results.BadRequest();
    lock (board.Gate)
    {
        // A cursor past the newest did not come from this board (a restart forgets everything),
        // so the device must start over from a snapshot.
        if (cursor > board.Events.Count) return Results.Conflict();
        var events = board.Events.Skip((int)cursor).Take(limit ?? 200).ToArray();
        var last = cursor + events.Length;
        return Results.Ok(new
        {
            bindingId = BindingOf(context).Id, classId = board.ClassId, fromCursor = cursor, cursor = last,
            serverNow = DateTimeOffset.UtcNow, hasMore = last < board.Events.Count, events,
        });
    }
});

device.MapPost("/management-pin/reset", (HttpContext context, PinResetRequest request) =>
{
    if (!board.Supports(request.ClientVersion)) return Results.StatusCode(StatusCodes.Status426UpgradeRequired);
    var code = request.Code?.Trim() ?? "";
    lock (board.Gate)
    {
        // A code issued for another binding is refused but left usable: it still belongs to the
        // device it was issued for.
        if (!board.PinResetCodes.TryGetValue(code, out var issued)
            || issued.BindingId != BindingOf(context).Id || issued.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return Results.BadRequest();
        }
        board.PinResetCodes.Remove(code);
    }
    return Results.Ok(new { authorized = true });
});

// There is only one class, so every binding's class is the board's class.
device.MapGet("/media/voice-requests", () =>
{
    lock (board.Gate)
    {
        var now = DateTimeOffset.UtcNow;
        board.VoiceRequests.RemoveAll(r => r.ExpiresAt <= now);
        if (board.VoiceRequests.Count == 0) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        var jobs = board.VoiceRequests.Select(r => new { r.Id, board.ClassId, r.ExpiresAt, r.RequestedByName });
        return Results.Ok(new { serverNow = now, jobs = jobs.ToArray() });
    }
});

device.MapGet("/media/voice-requests/{id:guid}/audio", (Guid id) =>
{
    lock (board.Gate)
    {
        return board.VoiceRequests.Find(r => r.Id == id) is { } request
            ? Results.Bytes(request.Audio, request.ContentType)
            : Results.NotFound();
    }
});

// Played or failed, the request is done either way and leaves the list.
device.MapPost("/media/voice-requests/{id:guid}/{outcome:regex(^(played|failure)$)}", (Guid id) =>
{
    lock (board.Gate)
    {
        return board.VoiceRequests.RemoveAll(r => r.Id == id) > 0 ? Results.Ok() : Results.NotFound();
    }
});

app.MapHub<DeviceDisplayHub>("/hubs/device-display");

var stub = app.MapGroup("/stub");

stub.MapPost("/binding-codes", () =>
{
    var code = Board.NewCode();
    lock (board.Gate)
    {
        board.BindingCodes[code] = DateTimeOffset.UtcNow + Board.Lifetime;
    }
    return Results.Ok(new { code });
});

stub.MapPost("/pin-reset-codes", (PinResetCodeRequest request) =>
{
    var code = Board.NewCode();
    lock (board.Gate)
    {
        if (!board.Bindings.Exists(b => b.Id == request.BindingId && !b.Revoked)) return Results.NotFound();
        board.PinResetCodes[code] = (request.BindingId, DateTimeOffset.UtcNow + Board.Lifetime);
    }
    return Results.Ok(new { code });
});

stub.MapPost("/messages", async (PostMessageRequest request, IHubContext<DeviceDisplayHub> hub) =>
{
    // The client drops a message without author or content, or one that expires as it appears.
    if (string.IsNullOrWhiteSpace(request.Author) || string.IsNullOrWhiteSpace(request.Content) || request.Minutes < 1)
    {
        return Results.BadRequest();
    }
    var now = DateTimeOffset.UtcNow;
    var message = new DisplayMessage(
        Guid.NewGuid(), request.Author, request.Content, now, now.AddMinutes(request.Minutes), 1);
    long cursor;
    lock (board.Gate)
    {
        board.Messages.Add(message.Id, message);
        cursor = board.Append(DisplayOperation.Upsert, message.Id, message);
    }
    await AnnounceAsync(hub, cursor);
    return Results.Ok(new { id = message.Id, cursor });
});

stub.MapPut("/messages/{id:guid}", async (Guid id, EditMessageRequest request, IHubContext<DeviceDisplayHub> hub) =>
{
    if (string.IsNullOrWhiteSpace(request.Content)) return Results.BadRequest();
    DisplayMessage message;
    long cursor;
    lock (board.Gate)
    {
        if (!board.Messages.TryGetValue(id, out var old)) return Results.NotFound();
        message = board.Messages[id] = old with { Content = request.Content, Revision = old.Revision + 1 };
        cursor = board.Append(DisplayOperation.Upsert, id, message);
    }
    await AnnounceAsync(hub, cursor);
    return Results.Ok(new { revision = message.Revision, cursor });
});

stub.MapDelete("/messages/{id:guid}", async (Guid id, IHubContext<DeviceDisplayHub> hub) =>
{
    long cursor;
    lock (board.Gate)
    {
        if (!board.Messages.Remove(id)) return Results.NotFound();
        cursor = board.Append(DisplayOperation.Remove, id, null);
    }
    await AnnounceAsync(hub, cursor);
    return Results.Ok(new { cursor });
});

stub.MapPost("/bindings/{id:guid}/revoke", async (Guid id, IHubContext<DeviceDisplayHub> hub) =>
{
    lock (board.Gate)
    {
        // Revoking twice is harmless; the device is told again.
        if (board.Bindings.Find(b => b.Id == id) is not { } binding) return Results.NotFound();
        binding.Revoked = true;
    }
    await hub.Clients.Group(Board.BindingGroup(id)).SendAsync("DeviceRevoked", id);
    return Results.Ok();
});

stub.MapPost("/voice-requests", async (HttpRequest request, string? requestedByName) =>
{
    var contentType = request.ContentType?.Split(';')[0].Trim().ToLowerInvariant();
    if (contentType is not ("audio/wav" or "audio/mpeg"))
    {
        return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
    }
    using var audio = new MemoryStream();
    await request.Body.CopyToAsync(audio);
    // The client refuses audio under 44 bytes (a WAV header) or over 1 MiB, so it could never play.
    if (audio.Length is < 44 or > 1048576) return Results.BadRequest();
    var voice = new VoiceRequest(
        Guid.NewGuid(), audio.ToArray(), contentType, requestedByName, DateTimeOffset.UtcNow + Board.Lifetime);
    lock (board.Gate)
    {
        board.VoiceRequests.Add(voice);
    }
    return Results.Ok(new { id = voice.Id });
});

app.Run();

Task AnnounceAsync(IHubContext<DeviceDisplayHub> hub, long cursor) =>
    hub.Clients.Group(board.ClassGroup).SendAsync("DisplayChanged", cursor);

// The gate above put it there for every /api/device route that reaches a handler.
static Binding BindingOf(HttpContext context) => (Binding)context.Items[nameof(Binding)]!;

// The bodies' commandId (and the binding's expectedRevision, always 1 for a new binding) let a real
// server replay a retried command; the stand-in runs every command it gets, so it reads neither.
record BindRequest(string? Code, Guid DeviceId, string? ClientVersion);

record PinResetRequest(string? Code, string? ClientVersion);

record PinResetCodeRequest(Guid BindingId);

record PostMessageRequest(string? Author, string? Content, int Minutes);

record EditMessageRequest(string? Content);
