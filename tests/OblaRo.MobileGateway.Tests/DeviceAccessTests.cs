/*
 * Drives the device-approval gate through a TestGateway with device access on, with FakeSupabase
 * playing the approval backend. Each test registers the same raw token, sets FakeSupabase.Status
 * or Answer, and reads the access header, cookies, pages and recorded RPC calls. The browser
 * client keeps cookies between requests, so the device cookie and the lease carry from one step to
 * the next. The last two tests build DeviceAccessService directly to check token hashing, signed
 * device handles and leases without the host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace OblaRo.MobileGateway.Tests;

public sealed class DeviceAccessTests : IAsyncLifetime
{
    private const string RawToken = "k3v9QzT1wXy7Lm2Np5Rs8Uv0Ab4Cd6Ef_Gh-Ij1Kl3";
    /// <summary>
    /// A new edge and gateway per test class instance, so Supabase status, calls and cookies never
    /// leak between tests.
    /// </summary>
    private readonly TestProductEdge _edge = new();
    private TestGateway _gateway = null!;
    private HttpClient _browser = null!;

    public Task InitializeAsync()
    {
        _gateway = new TestGateway(_edge.Url, deviceAccess: true);
        _browser = _gateway.Browser();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _gateway.DisposeAsync();
        await _edge.DisposeAsync();
    }

    /// <summary>
    /// Returns the handle from the JSON answer; the device cookie it sets stays in _browser for the
    /// following requests.
    /// </summary>
    private async Task<string> RegisterAsync()
    {
        var response = await _browser.PostAsJsonAsync("/gateway/device/register", new { deviceToken = RawToken });
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("handle").GetString()!;
    }

    /// <summary>
    /// Gives an empty string when the gateway sent no access header, so asserts compare plain
    /// strings.
    /// </summary>
    private static string Access(HttpResponseMessage response) =>
        response.Headers.TryGetValues("X-OblaRo-Mobile-Gateway-Access", out var values) ? values.Single() : "";

    [Fact]
    public async Task GateRegistersWaitsAndLetsTheApprovedPhoneThroughOnItsLease()
    {
        // With no device cookie, the gate answers with the registration page instead of the
        // dashboard.
        var unknown = await _browser.GetAsync("/dashboard");
        Assert.Equal("registration", Access(unknown));
        Assert.Contains("/gateway/device/register", await unknown.Content.ReadAsStringAsync());

        await RegisterAsync();
        var waiting = await _browser.GetAsync("/dashboard");
        Assert.Equal("pending", Access(waiting));
        // Q7K2MX is the request code FakeSupabase returns by default, shown so the owner can match
        // the request.
        Assert.Contains("Q7K2MX", await waiting.Content.ReadAsStringAsync());

        _gateway.Supabase.Status = "approved";
        var approved = await _browser.GetAsync("/dashboard");
        Assert.Contains("/_gateway/client.js", await approved.Content.ReadAsStringAsync());
        // Approval is swapped for a gp_mobile_lease cookie carried by the browser client from here
        // on.
        Assert.Contains(approved.Headers.GetValues("Set-Cookie"), value => value.StartsWith("gp_mobile_lease="));

        _gateway.Supabase.Status = "denied";
        // Once the lease is held, the dashboard loads without another Supabase call, so the later
        // denied status is never seen while the lease lasts.
        var calls = _gateway.Supabase.Calls.Count;
        Assert.Equal(HttpStatusCode.OK, (await _browser.GetAsync("/dashboard")).StatusCode);
        Assert.Equal(calls, _gateway.Supabase.Calls.Count);
    }

    [Fact]
    public async Task DeniedPhoneStaysOut()
    {
        await RegisterAsync();
        _gateway.Supabase.Status = "denied";

        var response = await _browser.GetAsync("/dashboard");

        Assert.Equal("denied", Access(response));
        Assert.Contains("has been refused", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ApprovalPageWaitsThenMovesOnToTheDashboard()
    {
        await RegisterAsync();
        var waiting = await _browser.GetAsync("/gateway/device");
        _gateway.Supabase.Status = "approved";
        var approved = await _browser.GetAsync("/gateway/device");

        Assert.Contains("Waiting for the owner", await waiting.Content.ReadAsStringAsync());
        // AllowAutoRedirect is off in Browser, so the 302 to the dashboard is seen as sent.
        Assert.Equal(HttpStatusCode.Redirect, approved.StatusCode);
        Assert.Equal("/dashboard", approved.Headers.Location!.ToString());
    }

    [Fact]
    public async Task StatusTellsTheWaitingPageWhereTheRequestStands()
    {
        var unregistered = await _browser.GetAsync("/gateway/device/status");
        await RegisterAsync();
        var status = await _browser.GetFromJsonAsync<JsonElement>("/gateway/device/status");

        // Status without a registered device answers 409.
        Assert.Equal(HttpStatusCode.Conflict, unregistered.StatusCode);
        Assert.Equal("pending", status.GetProperty("status").GetString());
        Assert.Equal("Q7K2MX", status.GetProperty("request_code").GetString());
    }

    [Fact]
    public async Task RegisterSetsTheDeviceCookieAndRefusesAnInvalidToken()
    {
        var registered = await _browser.PostAsJsonAsync("/gateway/device/register", new { deviceToken = RawToken });
        var handle = (await registered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("handle").GetString()!;
        var invalid = await _browser.PostAsJsonAsync("/gateway/device/register", new { deviceToken = "short" });

        // The handle starts with v2. and the device hash. Its remaining characters are not
        // compared here, and the direct service test below covers them.
        Assert.Equal("v2." + DeviceAccessService.HashDeviceToken(RawToken), handle[..67]);
        // The device cookie holds the same handle that the JSON answer returns.
        Assert.Contains(registered.Headers.GetValues("Set-Cookie"), value => value.StartsWith("gp_mobile_device=" + handle));
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
    }

    [Fact]
    public async Task IdentityGivesTheRegisteredHandleBackToTheBrowser()
    {
        var unregistered = await _browser.GetAsync("/gateway/device/identity");
        var handle = await RegisterAsync();
        var identity = await _browser.GetFromJsonAsync<JsonElement>("/gateway/device/identity");

        Assert.Equal(HttpStatusCode.Unauthorized, unregistered.StatusCode);
        Assert.Equal(handle, identity.GetProperty("deviceToken").GetString());
    }

    [Fact]
    public async Task ProfileChecksNameAndRoleThenGoesToSupabase()
    {
        await RegisterAsync();
        // A blank name, a 121-character name and an unknown role are each refused with 400 before
        // any Supabase call.
        var noName = await _browser.PostAsJsonAsync("/gateway/device/profile", new { userName = " ", accessRole = "owner" });
        var longName = await _browser.PostAsJsonAsync("/gateway/device/profile", new { userName = new string('a', 121), accessRole = "owner" });
        var badRole = await _browser.PostAsJsonAsync("/gateway/device/profile", new { userName = "Anna", accessRole = "admin" });
        var sent = await _browser.PostAsJsonAsync("/gateway/device/profile", new { userName = " Anna ", accessRole = "Store_Administrator" });

        Assert.All(new[] { noName, longName, badRole }, response => Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode));
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        // Assert.Single proves that registration and the three refused posts made no RPC, and only
        // the valid post did.
        var (rpc, body) = Assert.Single(_gateway.Supabase.Calls);
        Assert.Equal("mobile_gateway_submit_device_profile", rpc);
        // The name arrives trimmed and the role lower-cased. The device is identified by its hash,
        // never the raw token.
        Assert.Equal("Anna", body.GetProperty("p_user_name").GetString());
        Assert.Equal("store_administrator", body.GetProperty("p_access_role").GetString());
        Assert.Equal(DeviceAccessService.HashDeviceToken(RawToken), body.GetProperty("p_device_hash").GetString());
    }

    [Fact]
    public async Task ResetForgetsThisDevice()
    {
        await RegisterAsync();
        var reset = await _browser.PostAsync("/gateway/device/reset", null);

        // An empty gp_mobile_device value clears the cookie, so the next page falls back to
        // registration.
        Assert.Contains(reset.Headers.GetValues("Set-Cookie"), value => value.StartsWith("gp_mobile_device=;"));
        Assert.Equal("registration", Access(await _browser.GetAsync("/dashboard")));
    }

    [Fact]
    public async Task PublicConfigurationKeepsTheSecretOut()
    {
        var text = await _browser.GetStringAsync("/gateway/device/config");

        Assert.Contains("\"siteHostname\":\"shop.example.com\"", text);
        Assert.Contains("\"configured\":true", text);
        // The public config names the site but must not contain the gateway secret.
        Assert.DoesNotContain(TestGateway.Secret, text);
    }

    [Fact]
    public async Task ClientScriptKeepsTheIdentityAndReloadsWhenTheGateAnswers()
    {
        var response = await _browser.GetAsync("/_gateway/client.js");
        // Builds a Node program that stubs window, localStorage, location.reload, XMLHttpRequest
        // and fetch, then appends the gateway's client script. The stub fetch always returns
        // deviceToken v2.handle and adds a pending access header only for /gated. After 50 ms the
        // script should have stored the handle, not reloaded for /api/orders, and reloaded exactly
        // once for /gated.
        var page = """
            const stored = {}; let reloads = 0;
            global.window = global;
            global.localStorage = { setItem: (key, value) => stored[key] = value };
            global.location = { reload: () => reloads++ };
            global.XMLHttpRequest = function () {}; XMLHttpRequest.prototype.send = () => {};
            window.fetch = async url => ({ ok: true, json: async () => ({ deviceToken: 'v2.handle' }),
              headers: new Map(url === '/gated' ? [['X-OblaRo-Mobile-Gateway-Access', 'pending']] : []) });
            """ + await response.Content.ReadAsStringAsync() + """
            setTimeout(async () => {
              await fetch('/api/orders'); const before = reloads; await fetch('/gated');
              console.log(JSON.stringify({ stored: Object.values(stored), before, after: reloads }));
            }, 50);
            """;
        // node reads the program from standard input because of "-". Closing the input lets it run
        // and print its single JSON line.
        using var node = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("node", "-")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        await node.StandardInput.WriteAsync(page);
        node.StandardInput.Close();

        Assert.Equal("text/javascript", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("{\"stored\":[\"v2.handle\"],\"before\":0,\"after\":1}", (await node.StandardOutput.ReadToEndAsync()).Trim());
    }

    [Fact]
    public async Task UnconfiguredApprovalAnswers503()
    {
        // A publishable key this short leaves the approval unconfigured, so the page and the
        // status endpoint both answer 503.
        await using var gateway = new TestGateway(_edge.Url, deviceAccess: true, publishableKey: "short");
        var browser = gateway.Browser();

        var page = await browser.GetAsync("/dashboard");
        var status = await browser.GetAsync("/gateway/device/status");

        Assert.Equal(HttpStatusCode.ServiceUnavailable, page.StatusCode);
        Assert.Contains("has not been configured", await page.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, status.StatusCode);
    }

    [Fact]
    public async Task SupabaseDownOrAnsweringBadlyGivesThe503Page()
    {
        await RegisterAsync();
        // Three failures in turn: an exception, a 200 whose deviceId is not a GUID, and a 400 with
        // a message. Each ends in 503, and the status endpoint passes the backend's message
        // through.
        _gateway.Supabase.Answer = () => throw new HttpRequestException("connection refused");
        var down = await _browser.GetAsync("/dashboard");
        _gateway.Supabase.Answer = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { deviceId = "not-a-guid", requestCode = "X", status = "approved", siteName = "S" }) };
        var bad = await _browser.GetAsync("/dashboard");
        _gateway.Supabase.Answer = () => new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = JsonContent.Create(new { message = "This Mobile Gateway site is not registered." }) };
        var refused = await _browser.GetAsync("/gateway/device/status");

        Assert.Equal(HttpStatusCode.ServiceUnavailable, down.StatusCode);
        Assert.Contains("temporarily unavailable", await down.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, bad.StatusCode);
        Assert.Contains("invalid device identifier", await bad.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, refused.StatusCode);
        Assert.Equal("This Mobile Gateway site is not registered.", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    /// <summary>
    /// The first constructor argument is passed as null, and options come from FixedOptions, so no
    /// host is needed.
    /// </summary>
    private static DeviceAccessService Service(string secret = TestGateway.Secret) => new(null!,
        new FixedOptions(new DeviceAccessOptions { Enabled = true, GatewaySecret = secret }), NullLogger<DeviceAccessService>.Instance);

    /// <summary>
    /// Returns the same options for every name. OnChange registers nothing, since the values never
    /// change.
    /// </summary>
    private sealed class FixedOptions(DeviceAccessOptions value) : IOptionsMonitor<DeviceAccessOptions>
    {
        public DeviceAccessOptions CurrentValue => value;
        public DeviceAccessOptions Get(string? name) => value;
        public IDisposable? OnChange(Action<DeviceAccessOptions, string?> listener) => null;
    }

    [Fact]
    public void RawTokensAreHashedAndOnlyHandlesSignedWithThisSecretResolve()
    {
        var service = Service();
        Assert.True(service.TryResolveDeviceHash(RawToken, out var hash));
        var handle = service.CreatePersistentDeviceHandle(hash);

        Assert.Equal(DeviceAccessService.HashDeviceToken(RawToken), hash);
        Assert.True(service.TryResolveDeviceHash(handle, out var resolved));
        Assert.Equal(hash, resolved);
        // A handle signed with a different secret does not resolve.
        Assert.False(Service("another-gateway-secret-0123456789abcdef").TryResolveDeviceHash(handle, out _));
        // Swapping the last character (A becomes B, anything else becomes A) breaks the signature,
        // so the altered handle is refused.
        Assert.False(service.TryResolveDeviceHash(handle[..^1] + (handle[^1] == 'A' ? 'B' : 'A'), out _));
        // A 39-character prefix of the raw token is refused, and so is the token with a dot in
        // place of its underscore.
        Assert.False(service.TryResolveDeviceHash(RawToken[..39], out _));
        Assert.False(service.TryResolveDeviceHash(RawToken.Replace('_', '.'), out _));
    }

    [Fact]
    public void LeaseHoldsForItsDeviceUntilItExpiresAndCannotBeAltered()
    {
        var service = Service();
        var hash = DeviceAccessService.HashDeviceToken(RawToken);
        var lease = service.CreateLease(hash);
        // Builds a lease in the same form as CreateLease: hash, Unix expiry a second in the past,
        // and a base64url HMAC-SHA256 of "hash.expiry" without padding. Because the signature is
        // valid, only the expiry can cause the rejection.
        var expired = hash + "." + DateTimeOffset.UtcNow.AddSeconds(-1).ToUnixTimeSeconds();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(TestGateway.Secret));
        expired += "." + Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(expired))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var parts = lease.Split('.');

        Assert.True(service.IsValidLease(lease, hash));
        Assert.False(service.IsValidLease(lease, DeviceAccessService.HashDeviceToken(RawToken + "x")));
        Assert.False(service.IsValidLease(expired, hash));
        // Adding 3600 to the expiry while keeping the old signature fails, because the signature
        // covers the expiry.
        Assert.False(service.IsValidLease($"{parts[0]}.{long.Parse(parts[1]) + 3600}.{parts[2]}", hash));
        Assert.False(Service("another-gateway-secret-0123456789abcdef").IsValidLease(lease, hash));
    }
}
