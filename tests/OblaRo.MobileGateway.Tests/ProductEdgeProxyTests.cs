/*
 * Checks what the gateway does to Product Edge traffic on its way to and from the phone, with
 * device access off. The first test checks that absolute loopback links in HTML are rewritten to
 * the public origin taken from Host and X-Forwarded-Proto, the PWA register script is removed and
 * the client script is added once. The other tests check that the edge's service worker is swapped
 * for one that unregisters itself, that bodies, cookies and Origin cross in both directions, and
 * that redirects reach the browser unfollowed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace OblaRo.MobileGateway.Tests;

public sealed class ProductEdgeProxyTests : IAsyncLifetime
{
    private readonly TestProductEdge _edge = new();
    private TestGateway _gateway = null!;

    public Task InitializeAsync()
    {
        _gateway = new TestGateway(_edge.Url);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _gateway.DisposeAsync();
        await _edge.DisposeAsync();
    }

    [Fact]
    public async Task DashboardReachesThePhoneWithThePublicOriginAndOneClientScript()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/dashboard");
        request.Headers.Host = "shop.example.com";
        request.Headers.Add("X-Forwarded-Proto", "https");

        var response = await _gateway.Browser().SendAsync(request);
        var html = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("href=\"https://shop.example.com/orders\"", html);
        Assert.DoesNotContain("127.0.0.1:47831", html);
        Assert.DoesNotContain("register-sw", html);
        // Splitting on the script path and dropping the first piece leaves one element per
        // occurrence, so Single means exactly one client script.
        Assert.Single(html.Split("/_gateway/client.js")[1..]);
        Assert.True(response.Headers.CacheControl!.NoStore);
    }

    [Fact]
    public async Task HealthAnswersAndTellsWhetherProductEdgeIsReady()
    {
        var up = await _gateway.Browser().GetFromJsonAsync<JsonElement>("/gateway-health");
        // Nothing is expected to listen on port 1, so health still answers 200 but reports
        // productEdgeReady as false.
        await using var noEdge = new TestGateway("http://127.0.0.1:1");
        var down = await noEdge.Browser().GetAsync("/gateway-health");

        Assert.True(up.GetProperty("productEdgeReady").GetBoolean());
        Assert.False(up.GetProperty("deviceAccessEnabled").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, down.StatusCode);
        Assert.False((await down.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("productEdgeReady").GetBoolean());
    }

    [Fact]
    public async Task EdgeServiceWorkerIsReplacedByTheCleanUpWorker()
    {
        var script = await _gateway.Browser().GetStringAsync("/sw.js");

        Assert.DoesNotContain("precache", script);
        Assert.Contains("self.registration.unregister()", script);
    }

    [Fact]
    public async Task BodyCookiesAndOriginPassBothWays()
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/echo") { Content = JsonContent.Create(new { total = 12 }) };
        request.Headers.Add("Origin", "https://shop.example.com");
        request.Headers.Add("Cookie", "pos_session=from-phone");

        var response = await _gateway.Browser().SendAsync(request);
        var echo = await response.Content.ReadFromJsonAsync<JsonElement>();
        // A second Browser client has its own cookie store, so an empty cookie shows the gateway
        // keeps no phone's cookies for another.
        var otherPhone = await (await _gateway.Browser().PostAsync("/echo", null)).Content.ReadFromJsonAsync<JsonElement>();

        // Origin is rewritten to the edge's own URL before forwarding, while the cookie and JSON
        // body arrive unchanged.
        Assert.Equal(_edge.Url, echo.GetProperty("origin").GetString());
        Assert.Equal("pos_session=from-phone", echo.GetProperty("cookie").GetString());
        Assert.Equal("{\"total\":12}", echo.GetProperty("body").GetString());
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), value => value.StartsWith("edge_session=from-edge"));
        Assert.Equal("", otherPhone.GetProperty("cookie").GetString());
    }

    [Fact]
    public async Task RedirectIsPassedToTheBrowserRatherThanFollowed()
    {
        var response = await _gateway.Browser().GetAsync("/login");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/dashboard", response.Headers.Location!.ToString());
    }
}
