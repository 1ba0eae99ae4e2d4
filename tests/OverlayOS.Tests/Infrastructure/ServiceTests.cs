/*
 * These tests exercise four infrastructure services directly, each built with null loggers and no
 * host: the circuit breaker's state changes, the memory cache's get-or-create overloads, how the
 * consent service remembers and revokes answers, and how trusted package signers persist. The
 * circuit breaker and cache tests use only in-memory instances. The consent and signer tests
 * depend on stores that outlive one service instance. The consent test clears every stored consent
 * first, and the signer test reads back through a second instance what the first one wrote.
 */
using Microsoft.Extensions.Logging.Abstractions;
using OverlayOS.Application.Abstractions;
using OverlayOS.Application.Services;
using OverlayOS.Domain.ValueObjects;
using OverlayOS.Infrastructure.Caching;
using OverlayOS.Infrastructure.Resilience;
using OverlayOS.Infrastructure.Security;

namespace OverlayOS.Tests.Infrastructure;

public class ServiceTests
{
    [Fact]
    public async Task Circuit_breaker_opens_after_the_threshold_half_opens_and_closes_on_success()
    {
        // The threshold is two failures and the open period is 200 ms. The first failure leaves
        // the circuit Closed, and the second opens it. While the circuit is open, even a
        // succeeding delegate is refused with CircuitBreakerOpenException.
        var breaker = new CircuitBreaker(2, TimeSpan.FromMilliseconds(200));
        // This throws on every call, giving the breaker a failure to count.
        Task<int> Fail(CancellationToken _) => throw new HttpRequestException("down");

        await Assert.ThrowsAsync<HttpRequestException>(() => breaker.ExecuteAsync(Fail));
        Assert.Equal(CircuitState.Closed, breaker.State);
        await Assert.ThrowsAsync<HttpRequestException>(() => breaker.ExecuteAsync(Fail));
        Assert.Equal(CircuitState.Open, breaker.State);
        await Assert.ThrowsAsync<CircuitBreakerOpenException>(() => breaker.ExecuteAsync(_ => Task.FromResult(1)));

        // Waiting 250 ms, longer than the 200 ms open period, makes State report HalfOpen. A
        // single failed trial then reopens the circuit without needing two failures.
        await Task.Delay(250);
        Assert.Equal(CircuitState.HalfOpen, breaker.State);
        await Assert.ThrowsAsync<HttpRequestException>(() => breaker.ExecuteAsync(Fail));
        Assert.Equal(CircuitState.Open, breaker.State);

        // After the open period passes again, one successful trial returns its value (5) and
        // closes the circuit.
        await Task.Delay(250);
        Assert.Equal(5, await breaker.ExecuteAsync(_ => Task.FromResult(5)));
        Assert.Equal(CircuitState.Closed, breaker.State);
    }

    [Fact]
    public async Task Cache_GetOrCreate_overloads_call_the_factory_once_and_do_not_cache_null()
    {
        // Each pair of calls uses the same key with a different factory. A second call that
        // returned "b" or "d" would mean the factory ran again, so calls must end at 2.
        using var cache = new MemoryCacheService();
        var calls = 0;

        Assert.Equal("a", cache.GetOrCreate("sync", () => { calls++; return "a"; }));
        Assert.Equal("a", cache.GetOrCreate("sync", () => { calls++; return "b"; }));
        Assert.Equal("c", await cache.GetOrCreateAsync<string>("async", () => { calls++; return Task.FromResult<string?>("c"); }));
        Assert.Equal("c", await cache.GetOrCreateAsync<string>("async", () => { calls++; return Task.FromResult<string?>("d"); }));
        Assert.Equal(2, calls);

        // A factory that returns null leaves nothing cached under the key. The next call runs its
        // own factory and stores "e".
        Assert.Null(cache.GetOrCreate<string>("none", () => null));
        Assert.Equal("e", cache.GetOrCreate("none", () => "e"));
    }

    [Fact]
    public async Task Consent_is_remembered_answered_from_the_store_and_revoked()
    {
        var asked = 0;
        // The answer grants Network, denies Camera and asks to be remembered.
        var answer = PermissionConsentResult.Partial(ToolPermission.Network, ToolPermission.Camera, remember: true);
        // The prompt delegate counts how often it is asked and returns the current value of
        // answer. Because the variable is captured, reassigning it later changes what later
        // prompts reply.
        var service = new PermissionConsentService(NullLogger<PermissionConsentService>.Instance,
            (_, _, _, _) => { asked++; return Task.FromResult(answer); });
        service.ClearAllConsents();
        var changes = new List<ConsentChangedEventArgs>();
        service.ConsentChanged += (_, e) => changes.Add(e);

        await service.RequestConsentAsync("com.test.cam", "Cam", ToolPermission.Network | ToolPermission.Camera);
        // The second identical request is answered from the stored consent, so asked stays 1. A
        // partial answer still counts as granted.
        var again = await service.RequestConsentAsync("com.test.cam", "Cam", ToolPermission.Network | ToolPermission.Camera);

        Assert.Equal(1, asked);
        Assert.Equal((true, ToolPermission.Network, ToolPermission.Camera), (again.IsGranted, again.GrantedPermissions, again.DeniedPermissions));
        Assert.True(service.HasConsent("com.test.cam", ToolPermission.Network));
        Assert.False(service.HasConsent("com.test.cam", ToolPermission.Camera));

        // Clipboard is not covered by the stored consent, so the user is prompted again.
        await service.RequestConsentAsync("com.test.cam", "Cam", ToolPermission.Clipboard);
        Assert.Equal(2, asked);

        service.RevokePermissions("com.test.cam", ToolPermission.Network);
        Assert.False(service.HasConsent("com.test.cam", ToolPermission.Network));
        service.RevokeConsent("com.test.cam");
        Assert.Null(service.GetStoredConsent("com.test.cam"));
        Assert.True(changes[^1].WasRevoked);

        // This uses the Guid overload. A cancelled answer grants None and stores nothing, and the
        // earlier consent was already revoked, so no consents remain.
        var toolId = Guid.NewGuid();
        answer = PermissionConsentResult.Cancelled();
        await service.RequestConsentAsync(toolId, "Tool", ToolPermission.Location);
        Assert.Equal(ToolPermission.None, await service.GetGrantedPermissionsAsync(toolId));
        Assert.Empty(service.GetAllConsents());
    }

    [Fact]
    public void Trusted_signers_survive_a_new_instance()
    {
        // Two signers are added and one is removed. The new instance sees only the one that
        // remains, and it matches the fingerprint in lower case.
        var first = new PackageSignatureService(NullLogger<PackageSignatureService>.Instance);
        first.AddTrustedSigner("ABC123", "Test Publisher");
        first.AddTrustedSigner("DEF456", "Other Publisher");
        first.RemoveTrustedSigner("DEF456");

        var second = new PackageSignatureService(NullLogger<PackageSignatureService>.Instance);
        Assert.True(second.IsTrustedSigner("abc123"));
        Assert.False(second.IsTrustedSigner("DEF456"));
        Assert.Equal("Test Publisher", Assert.Single(second.GetTrustedSigners()).CommonName);
    }
}
