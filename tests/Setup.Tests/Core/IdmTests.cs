using System.Net;
using Microsoft.IdentityModel.Tokens;
using Setup.Core.Services.Idm;

namespace Setup.Tests.Core;

public class IdmTests
{
    static IdmTests()
    {
        // The browser stand-in answers the sign-in page's redirect like a desktop browser.
        var browser = Path.Combine(TestSupport.RepoRoot, "stubs", "browser");
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // The check stops the folder from being prepended again if PATH already contains it; the
        // change applies to the whole test process.
        if (!path.Contains(browser))
            Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + path);
    }

    [Fact]
    public async Task InteractiveSignInCarriesTheEmail()
    {
        using var idm = new StubServer(new[] { "idm", "--email", "ada@lorsalin.example" });
        // The result must succeed and carry the email the stub was started with, plus a refresh
        // token.
        var result = await new IdmInteractiveLogin().LoginAsync(idm.BaseUrl + "/", "setup", "openid email", default);
        Assert.True(result.Success, result.Error);
        Assert.Equal("ada@lorsalin.example", result.Email);
        Assert.NotNull(result.RefreshToken);
    }

    /// <summary>
    /// The login is started without being awaited so that this method can answer the prompt while
    /// the login polls. An answer of "" approves, "&amp;deny=1" declines, and null never answers,
    /// leaving the code to run out.
    /// </summary>
    private static async Task<IdmLoginResult> DeviceLogin(StubServer idm, string? answer)
    {
        var lines = new Lines();
        var login = new IdmDeviceLogin().LoginAsync(idm.BaseUrl, "setup-device", "openid", lines, default);
        if (answer != null)
        {
            // The assertion makes the test fail, instead of hanging, if the "Enter code" prompt
            // never appears.
            Assert.True(TestSupport.WaitUntil(() => lines.All.Any(l => l.Contains("Enter code"))));
            // The code is the last space-separated word on the prompt line, so a line ending in
            // "Enter code XYZ" gives "XYZ".
            var code = lines.All.First(l => l.Contains("Enter code")).Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
            await Task.Delay(1500); // let at least one poll come back pending first
            using var http = new HttpClient();
            await http.GetStringAsync($"{idm.BaseUrl}/device?user_code={code}{answer}");
        }
        return await login;
    }

    [Fact]
    public async Task DeviceSignInIsPendingUntilApproved()
    {
        using var idm = new StubServer(new[] { "idm", "--email", "dev@lorsalin.example" });
        var result = await DeviceLogin(idm, "");
        Assert.True(result.Success, result.Error);
        Assert.Equal("dev@lorsalin.example", result.Email);
    }

    [Fact]
    public async Task DeclinedAndExpiredDeviceCodesEndWithTheirMessages()
    {
        // The short device-code lifetime is what lets the unanswered login below finish.
        using var idm = new StubServer(new[] { "idm", "--device-lifetime", "3" });
        var declined = await DeviceLogin(idm, "&deny=1");
        Assert.False(declined.Success);
        Assert.Equal("sign-in was declined", declined.Error);

        var expired = await DeviceLogin(idm, null);
        Assert.False(expired.Success);
        // Either wording is accepted, because the login may end through the code expiring or
        // through the client giving up.
        Assert.Matches("expired|timed out", expired.Error);
    }

    /// <summary>
    /// Fakes the key and revocation endpoints. A path ending in "license-pubkey" gets a set with
    /// one key, "k1", and any other path gets a list revoking "ABC-1". Calls counts every request,
    /// and setting Fail turns each answer into 503.
    /// </summary>
    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Calls;
        public bool Fail;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            if (Fail) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            var body = request.RequestUri!.AbsolutePath.EndsWith("license-pubkey")
                ? "{\"keys\":[{\"kty\":\"oct\",\"kid\":\"k1\",\"k\":\"c2VjcmV0\"}]}"
                : "{\"updated\":\"2026-12-01\",\"sequence\":3,\"revokedLicenseIds\":[\"ABC-1\"]}";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }
    }

    [Fact]
    public async Task KeysAndRevocationsAreCachedAndAStaleCopyOutlivesAFailedRefresh()
    {
        var handler = new CountingHandler();
        var cached = new IdmKeyRefreshClient(new IdmEndpointOptions { BaseUrl = "https://idm.test/" }, new HttpClient(handler));
        Assert.Equal("k1", (await cached.GetJwkSetAsync()).Keys.Single().Kid);
        await cached.GetJwkSetAsync();
        Assert.True(await cached.IsJtiRevokedAsync("abc-1"));
        Assert.False(await cached.IsJtiRevokedAsync("XYZ"));
        // Two key reads and two revocation checks make only two requests, one per endpoint, so
        // later calls reuse the first answers. "abc-1" matching "ABC-1" shows that the revocation
        // lookup ignores case.
        Assert.Equal(2, handler.Calls);

        // A zero TTL makes every call refresh; a failed refresh returns the last good copy.
        var stale = new IdmKeyRefreshClient(new IdmEndpointOptions { BaseUrl = "https://idm.test", PubkeyTtlHours = 0, RevocationTtlHours = 0 }, new HttpClient(handler));
        await stale.GetJwkSetAsync();
        await stale.GetRevokedJtisAsync();
        handler.Fail = true;
        Assert.Equal("k1", (await stale.GetJwkSetAsync()).Keys.Single().Kid);
        Assert.Contains("ABC-1", await stale.GetRevokedJtisAsync());

        // Fail is already true when this client starts, so it never gets a good copy and both
        // reads throw.
        var empty = new IdmKeyRefreshClient(new IdmEndpointOptions { BaseUrl = "https://idm.test" }, new HttpClient(handler));
        await Assert.ThrowsAsync<InvalidOperationException>(() => empty.GetJwkSetAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => empty.GetRevokedJtisAsync());
    }
}
