using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteMessageBoard.Client.Display;

/// <summary>按 Windows 用户保存确认状态，进程重启后仍能隐藏已确认修订。</summary>
public sealed class JsonMessageAcknowledgementStore : IMessageAcknowledgementStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _filePath;

    public JsonMessageAcknowledgementStore(string? filePath = null) => _filePath = filePath
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteMessageBoard", "acknowledged-messages.json");

    public async Task<IReadOnlyList<AcknowledgedMessage>> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_filePath)) return Array.Empty<AcknowledgedMessage>();
        try
        {
            await using var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var loaded = await JsonSerializer.DeserializeAsync<AcknowledgedMessage[]>(stream, Options, cancellationToken);
            // Drops entries with an empty id, a non-positive revision or an unset expiry, and
            // keeps one entry per id and revision pair.
            return loaded?.Where(message => message.Id != Guid.Empty && message.Revision > 0 && message.ExpiresAt != default)
                .DistinctBy(message => (message.Id, message.Revision))
                .ToArray() ?? Array.Empty<AcknowledgedMessage>();
        }
        catch (JsonException)
        {
            return Array.Empty<AcknowledgedMessage>();
        }
    }

    public async Task SaveAsync(IReadOnlyList<AcknowledgedMessage> messages, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(messages);
        var directory = Path.GetDirectoryName(_filePath) ?? throw new InvalidOperationException("确认收到文件需要有效目录。");
        Directory.CreateDirectory(directory);
        // The temporary file sits in the same directory so the final move replaces the target in
        // one step, and a random name keeps concurrent saves apart.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(_filePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, messages, Options, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            // Readers see either the old file or the complete new one, never a partly written
            // file.
            File.Move(temporaryPath, _filePath, overwrite: true);
        }
        finally
        {
            // Removes the temporary file when serialization or the move fails; after a successful
            // move it no longer exists.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
