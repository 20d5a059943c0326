/*
 * Tests DeviceProvisioningCoordinator with the test class itself as the binding service and PIN
 * store, plus an in-memory credential store. _reply sets the fake server's answer, and _calls
 * records every bind request. _onPinSave runs just before a PIN is stored, so a test can check the
 * order of saves or make the PIN save fail.
 */
using RemoteMessageBoard.Client.Device;
using RemoteMessageBoard.Client.Security;
using B = RemoteMessageBoard.Client.Device.DeviceBindingFailure;
using P = RemoteMessageBoard.Client.Device.DeviceProvisioningFailure;

namespace RemoteMessageBoard.Tests.Client;

/// <summary>The test is the coordinator's binding service and PIN store.</summary>
public class DeviceProvisioningCoordinatorTests : IDeviceBindingService, IManagementPinCredentialStore
{
    private static readonly DeviceBindingCredential Credential = new(Guid.NewGuid(), Guid.NewGuid(), "token");
    private readonly InMemoryDeviceCredentialStore _store = new();
    private readonly List<(string Code, Guid DeviceId)> _calls = [];
    private readonly List<ManagementPinCredential> _pins = [];
    private DeviceBindingResult _reply = DeviceBindingResult.Success(Credential);
    private Action _onPinSave = () => { };

    Task<DeviceBindingResult> IDeviceBindingService.BindAsync(string bindingCode, Guid deviceId, CancellationToken ct)
    {
        _calls.Add((bindingCode, deviceId));
        return Task.FromResult(_reply);
    }

    /// <summary>
    /// Returns the most recent PIN saved, or null when none has been saved.
    /// </summary>
    Task<ManagementPinCredential?> IManagementPinCredentialStore.LoadAsync(CancellationToken ct) =>
        Task.FromResult(_pins.LastOrDefault());

    Task IManagementPinCredentialStore.ReplaceAsync(ManagementPinCredential credential, CancellationToken ct)
    {
        _onPinSave();
        _pins.Add(credential);
        return Task.CompletedTask;
    }

    private DeviceProvisioningCoordinator Coordinator(IDeviceCredentialStore? store = null) => new(this, store ?? _store, this, new());

    /// <summary>
    /// Runs one bind and returns only its failure. The defaults are valid input, so a failure here
    /// comes from the server reply or from the stores.
    /// </summary>
    private async Task<P> Fail(string code = "CODE", string pin = "123456", string confirmation = "123456", IDeviceCredentialStore? store = null) =>
        (await Coordinator(store).BindAsync(code, pin, confirmation)).Failure;

    [Fact]
    public async Task Binds_trimmed_code_saves_binding_then_pin()
    {
        // 128 characters is accepted here, and the bad-input test shows that 129 is refused.
        var code = new string('7', 128);
        // The hook runs inside the PIN save, so it proves the binding was already stored when the
        // PIN was written.
        _onPinSave = () => Assert.Same(Credential, _store.Binding);

        Assert.True((await Coordinator().BindAsync($"  {code} ", "024680", "024680")).IsSuccess);
        Assert.Equal((code, _store.DeviceId), Assert.Single(_calls));
        // The stored PIN is a hash that ManagementPinHasher verifies, not the digits themselves.
        Assert.True(new ManagementPinHasher().Verify("024680", Assert.Single(_pins)));
    }

    /// <summary>
    /// An empty or 129-character code, a confirmation that differs, or a PIN with a letter is each
    /// refused before any call reaches the fake server.
    /// </summary>
    [Theory]
    [InlineData(0, "123456", "123456")]
    [InlineData(129, "123456", "123456")]
    [InlineData(6, "123456", "654321")]
    [InlineData(6, "12a456", "12a456")]
    public async Task Bad_input_never_reaches_the_server(int codeLength, string pin, string confirmation)
    {
        Assert.Equal(P.InvalidInput, await Fail(new string('7', codeLength), pin, confirmation));
        Assert.Empty(_calls);
    }

    [Fact]
    public async Task A_bound_device_is_refused_locally()
    {
        _store.Binding = Credential;
        Assert.Equal(P.AlreadyBound, await Fail());
        Assert.Empty(_calls);
    }

    [Theory]
    [InlineData(B.InvalidCode, P.InvalidCode)]
    [InlineData(B.Unauthorized, P.Unauthorized)]
    [InlineData(B.Conflict, P.Conflict)]
    [InlineData(B.UpgradeRequired, P.UpgradeRequired)]
    [InlineData(B.RateLimited, P.RateLimited)]
    [InlineData(B.OutcomeUnknown, P.OutcomeUnknown)]
    public async Task Binding_failures_are_mapped(B failure, P expected)
    {
        // Each server failure maps to the matching provisioning failure, and no binding is stored.
        _reply = DeviceBindingResult.Rejected(failure);
        Assert.Equal(expected, await Fail());
        Assert.Null(_store.Binding);
    }

    [Fact]
    public async Task Persistence_failures_are_reported()
    {
        // A binding that cannot be saved stops before any PIN is written. A PIN that cannot be
        // saved leaves the stored binding in place and reports its own failure.
        Assert.Equal(P.BindingPersistenceFailed, await Fail(store: new UnsavableStore()));
        Assert.Empty(_pins);
        _onPinSave = () => throw new IOException();
        Assert.Equal(P.PinPersistenceFailed, await Fail());
        Assert.Same(Credential, _store.Binding);
    }

    private sealed class UnsavableStore : IDeviceCredentialStore
    {
        /// <summary>
        /// Loading returns null so the coordinator gets past the already-bound check and reaches
        /// the save that throws.
        /// </summary>
        public Task<DeviceBindingCredential?> LoadBindingAsync(CancellationToken ct) => Task.FromResult<DeviceBindingCredential?>(null);
        public Task SaveBindingAsync(DeviceBindingCredential credential, CancellationToken ct) => throw new IOException();
        public Task ClearBindingAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<Guid> GetOrCreateDeviceIdAsync(CancellationToken ct) => Task.FromResult(Guid.NewGuid());
    }
}
