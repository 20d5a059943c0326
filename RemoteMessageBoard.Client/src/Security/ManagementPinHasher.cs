using System.Security.Cryptography;
using System.Text;

namespace RemoteMessageBoard.Client.Security;

/// <summary>A salted PBKDF2-SHA256 hash of the management PIN; the PIN itself is never stored.</summary>
public sealed record ManagementPinCredential(byte[] Salt, byte[] Hash, int Iterations);

public sealed class ManagementPinHasher
{
    private const int Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>Takes exactly six ASCII digits; anything else throws ArgumentException.</summary>
    public ManagementPinCredential Hash(string pin)
    {
        if (!IsWellFormed(pin))
        {
            throw new ArgumentException("管理 PIN 必须为 6 位数字。", nameof(pin));
        }

        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return new ManagementPinCredential(salt, Derive(pin, salt, Iterations, HashBytes), Iterations);
    }

    public bool Verify(string pin, ManagementPinCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        // Compared in fixed time, so the time taken does not tell how much of a guess matched.
        return IsWellFormed(pin)
            && CryptographicOperations.FixedTimeEquals(
                Derive(pin, credential.Salt, credential.Iterations, credential.Hash.Length),
                credential.Hash);
    }

    private static bool IsWellFormed(string? pin) => pin is { Length: 6 } && pin.All(char.IsAsciiDigit);

    private static byte[] Derive(string pin, byte[] salt, int iterations, int length) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256, length);
}

/// <summary>Where the management PIN's credential is kept.</summary>
public interface IManagementPinCredentialStore
{
    /// <summary>Null when no PIN has been set yet.</summary>
    Task<ManagementPinCredential?> LoadAsync(CancellationToken cancellationToken = default);

    Task ReplaceAsync(ManagementPinCredential credential, CancellationToken cancellationToken = default);
}
