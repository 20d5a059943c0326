/*
 * Covers the JSON PIN credential store and the authorizer that prompts for a PIN. The store must
 * round-trip a credential across instances and verify against it. With no stored PIN, the
 * authorizer keeps asking for a new PIN and its confirmation until they are valid and match, then
 * stores it. With a stored PIN, it keeps asking until a match or a cancel. A scripted prompt
 * returns preset answers and records the error text shown on each prompt.
 */
using RemoteMessageBoard.Client.Security;

namespace RemoteMessageBoard.Tests.Client.Security;

public sealed class ManagementPinTests
{
    /// <summary>
    /// These are the exact error texts the authorizer is expected to show after a wrong PIN and
    /// after a bad new PIN.
    /// </summary>
    private const string WrongPin = "PIN 不正确，请重试。";
    private const string BadNewPin = "PIN 必须为 6 位数字且两次输入一致。";

    [Fact]
    public async Task Store_round_trips_the_credential_and_verifies_against_it()
    {
        using var temp = new TempDirectory();
        var hasher = new ManagementPinHasher();
        var store = new JsonManagementPinCredentialStore(temp.File("pin.json"), hasher);
        Assert.Null(await store.LoadAsync());
        // With no file yet, loading gives null and any PIN fails verification.
        Assert.False(await store.VerifyAsync("123456"));

        var credential = hasher.Hash("123456");
        await store.ReplaceAsync(credential);

        // A second store instance on the same path shows that the credential was written to disk
        // and not only held in memory.
        var reopened = new JsonManagementPinCredentialStore(temp.File("pin.json"), hasher);
        Assert.Equal(credential.Hash, (await reopened.LoadAsync())!.Hash);
        Assert.True(await reopened.VerifyAsync("123456"));
        Assert.False(await reopened.VerifyAsync("654321"));
    }

    [Fact]
    public async Task Without_a_stored_pin_a_new_one_is_asked_until_valid_and_stored()
    {
        using var temp = new TempDirectory();
        // The scripted pairs are five digits twice, then two different PINs, then a valid matching
        // pair. The first prompt shows no error and each retry shows `BadNewPin`.
        var (authorizer, store, prompt) = Create(temp, null, ("12345", "12345"), ("123456", "654321"), ("123456", "123456"));

        Assert.True(await authorizer.AuthorizeAsync());

        Assert.Equal([null, BadNewPin, BadNewPin], prompt.Errors);
        Assert.True(await store.VerifyAsync("123456"));
    }

    [Fact]
    public async Task Cancelling_the_first_pin_fails_and_stores_nothing()
    {
        using var temp = new TempDirectory();
        // The cast makes `params` receive a one-element array holding null, which cancels the
        // first prompt, instead of a null array.
        var (authorizer, store, _) = Create(temp, null, (object?)null);

        Assert.False(await authorizer.AuthorizeAsync());
        Assert.Null(await store.LoadAsync());
    }

    /// <summary>
    /// The cases are: the right PIN at once; a wrong PIN then the right one; a wrong PIN then a
    /// cancel, which makes authorization fail.
    /// </summary>
    [Theory]
    [InlineData(true, "123456")]
    [InlineData(true, "000000", "123456")]
    [InlineData(false, "000000", null)]
    public async Task Stored_pin_is_asked_again_after_a_wrong_one_until_it_matches_or_is_cancelled(bool expected, params string?[] answers)
    {
        using var temp = new TempDirectory();
        var (authorizer, _, prompt) = Create(temp, "123456", answers);

        Assert.Equal(expected, await authorizer.AuthorizeAsync());
        // Only the first prompt comes without an error, and each later prompt carries `WrongPin`.
        Assert.Equal(answers.Select((_, i) => i == 0 ? null : WrongPin), prompt.Errors);
    }

    private static (ManagementPinAuthorizer, JsonManagementPinCredentialStore, ScriptedPrompt) Create(TempDirectory temp, string? storedPin, params object?[] answers)
    {
        var hasher = new ManagementPinHasher();
        var store = new JsonManagementPinCredentialStore(temp.File("pin.json"), hasher);
        if (storedPin is not null) store.ReplaceAsync(hasher.Hash(storedPin)).GetAwaiter().GetResult();
        var prompt = new ScriptedPrompt(answers);
        // The same JSON store fills both store parameters of the authorizer.
        return (new ManagementPinAuthorizer(store, store, hasher, prompt), store, prompt);
    }

    /// <summary>Gives its answers in order (null cancels) and keeps the error text each prompt showed.</summary>
    private sealed class ScriptedPrompt(object?[] answers) : IManagementPinPrompt
    {
        /// <summary>
        /// The queue hands out answers in script order. Asking more often than the script allows
        /// makes `Dequeue` throw `InvalidOperationException`, which fails the test.
        /// </summary>
        private readonly Queue<object?> _answers = new(answers);

        public List<string?> Errors { get; } = [];

        public string? RequestPin(string? errorMessage)
        {
            Errors.Add(errorMessage);
            return (string?)_answers.Dequeue();
        }

        public (string Pin, string Confirmation)? RequestNewPin(string? errorMessage)
        {
            Errors.Add(errorMessage);
            // The boxed tuple is unboxed back to a nullable tuple; a null answer becomes null and
            // stands for a cancel.
            return ((string, string)?)_answers.Dequeue();
        }
    }
}
