/*
 * Checks that a PIN hash verifies only its own PIN, and that two hashes of one PIN differ in both
 * salt and hash. It also checks that hashing refuses anything but exactly six ASCII digits.
 */
using RemoteMessageBoard.Client.Security;

namespace RemoteMessageBoard.Tests.Client;

public class ManagementPinHasherTests
{
    private readonly ManagementPinHasher _hasher = new();

    [Fact]
    public void A_hash_verifies_its_own_pin_only_and_is_salted()
    {
        var credential = _hasher.Hash("013579");
        Assert.True(_hasher.Verify("013579", credential));
        Assert.False(_hasher.Verify("013578", credential));
        var again = _hasher.Hash("013579");
        Assert.NotEqual(credential.Salt, again.Salt);
        Assert.NotEqual(credential.Hash, again.Hash);
    }

    /// <summary>
    /// The refused inputs are null, five digits, seven digits, a letter among digits, and six
    /// digits from another script.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("12345")]
    [InlineData("1234567")]
    [InlineData("12a456")]
    [InlineData("١٢٣٤٥٦")]
    public void Hash_refuses_a_malformed_pin(string? pin) => Assert.Throws<ArgumentException>(() => _hasher.Hash(pin!));
}
