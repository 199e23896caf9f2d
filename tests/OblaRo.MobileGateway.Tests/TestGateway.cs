/*
 * Hosts the real Program through WebApplicationFactory, set by in-memory settings, and provides
 * the two helper endpoints the tests talk to. TestGateway points the gateway at a given Product
 * Edge URL and routes its named Supabase HttpClient into FakeSupabase, which records every RPC and
 * answers with a settable status or a custom reply. TestProductEdge is a real Kestrel app on a
 * free loopback port, so the gateway proxies over actual HTTP.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace OblaRo.MobileGateway.Tests;

// The Gateway as Program joins it, in a test host, in front of a small Product Edge on a loopback port and,
// for device approval, an in-test Supabase answering the request_device and submit_device_profile RPCs.
public sealed class TestGateway : WebApplicationFactory<Program>
{
    public const string Secret = "test-gateway-secret-0123456789abcdef";
    private readonly Dictionary<string, string?> _settings;
    public FakeSupabase Supabase { get; } = new();

    public TestGateway(string productEdgeUrl, bool deviceAccess = false, string publishableKey = "sb_publishable_test_0123456789")
    {
        // Device access is off unless asked for. The publishable key can be overridden so a test
        // can make the approval unconfigured.
        _settings = new()
        {
            ["Gateway:ProductEdgeUrl"] = productEdgeUrl,
            ["DeviceAccess:Enabled"] = deviceAccess.ToString(),
            ["DeviceAccess:SupabaseUrl"] = "https://supabase.test",
            ["DeviceAccess:SupabasePublishableKey"] = publishableKey,
            ["DeviceAccess:SiteHostname"] = "shop.example.com",
            ["DeviceAccess:GatewaySecret"] = Secret
        };
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var setting in _settings) builder.UseSetting(setting.Key, setting.Value);
        // Every request the gateway makes through the supabase-device-access client lands in
        // Supabase instead of the network.
        builder.ConfigureTestServices(services => services.AddHttpClient("supabase-device-access")
            .ConfigurePrimaryHttpMessageHandler(() => Supabase));
    }

    /// <summary>
    /// Redirects are not followed, so tests see the gateway's own 302 and Location.
    /// </summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
}

public sealed class FakeSupabase : HttpMessageHandler
{
    public string Status { get; set; } = "pending";
    public Func<HttpResponseMessage>? Answer { get; set; }
    public List<(string Rpc, JsonElement Body)> Calls { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Clone detaches the element from the JsonDocument, so recorded bodies stay readable after
        // this call.
        var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement.Clone();
        // The last URL segment is taken as the RPC name, for example
        // mobile_gateway_submit_device_profile.
        Calls.Add((request.RequestUri!.Segments[^1], body));
        // Answer, when set, replaces the default reply: one row with a fresh GUID, request code
        // Q7K2MX, the current Status and a site name.
        return Answer?.Invoke() ?? new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new[] { new { deviceId = Guid.NewGuid().ToString(), requestCode = "Q7K2MX", status = Status, siteName = "Example Shop" } })
        };
    }
}

// Product Edge for the tests: health, an HTML page, its service worker, an echo that sets a cookie, and a redirect.
public sealed class TestProductEdge : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string Url => _app.Urls.First();

    public TestProductEdge()
    {
        _app = WebApplication.Create();
        // Port 0 lets the OS choose a free port, and Url reads the address the server reports
        // after start.
        _app.Urls.Add("http://127.0.0.1:0");
        _app.MapGet("/health", () => "ok");
        _app.MapGet("/dashboard", () => Results.Content(
            "<html><head><script id=\"vite-plugin-pwa:register-sw\" src=\"/registerSW.js\"></script></head>" +
            "<body><a href=\"http://127.0.0.1:47831/orders\">Orders</a></body></html>", "text/html"));
        _app.MapGet("/sw.js", () => Results.Text("precache();", "application/javascript"));
        _app.MapPost("/echo", async (HttpRequest request, HttpResponse response) =>
        {
            response.Cookies.Append("edge_session", "from-edge");
            return Results.Json(new
            {
                origin = request.Headers.Origin.ToString(),
                cookie = request.Headers.Cookie.ToString(),
                body = await new StreamReader(request.Body).ReadToEndAsync()
            });
        });
        _app.MapGet("/login", () => Results.Redirect("/dashboard"));
        // Blocks until the edge is listening, so the constructor returns a server ready for
        // requests.
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
