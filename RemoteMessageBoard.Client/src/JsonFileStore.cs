/*
 * Reads and writes the client's small JSON files under the local application data folder, with
 * web-style naming and indented output. A missing or malformed file reads as default. Writes go to
 * a uniquely named temporary file beside the target, which then replaces the target in one move.
 */
using System.Text.Json;

namespace RemoteMessageBoard.Client;

/// <summary>
/// The JSON files under %LocalAppData%\RemoteMessageBoard that the client's stores keep, each
/// written atomically through a temporary file.
/// </summary>
internal static class JsonFileStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string DefaultPath(string fileName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteMessageBoard", fileName);

    /// <summary>A missing file and one that is not valid JSON both read as default.</summary>
    public static async Task<T?> ReadAsync<T>(string filePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath)) return default;
        try
        {
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
            return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public static async Task WriteAsync<T>(string filePath, T value, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(filePath) ?? throw new InvalidOperationException("存储文件需要有效目录。");
        Directory.CreateDirectory(directory);
        // Beside the target, so the move stays in one directory. The GUID keeps overlapping writes
        // apart, and CreateNew throws rather than reuse a file.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            // If serializing or cancellation throws first, the target keeps its old content.
            File.Move(temporaryPath, filePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path is gone, so this only removes leftovers
            // of a failed write.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
