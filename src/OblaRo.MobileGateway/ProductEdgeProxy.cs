/*
 * A reverse proxy that forwards phone requests to the product edge at the configured
 * ProductEdgeUrl, using the named "product-edge" HttpClient. ForwardAsync builds the outgoing
 * request through CreateProxyRequest and BuildUri, then copies back the status and headers, minus
 * hop-by-hop ones and with caching turned off, and then the body. Uncompressed text or JavaScript
 * bodies are read whole and rewritten, so loopback edge origins become the public origin the phone
 * used. For HTML, the gateway script is also injected. Options are read through CurrentValue on
 * each call, so a configuration change applies to the next request. IsProductEdgeReadyAsync is a
 * separate health probe.
 */
using System.Net;
using Microsoft.Extensions.Options;

namespace OblaRo.MobileGateway;

public sealed class ProductEdgeProxy
{
    // These headers must not leak across the hop between branch phone -> branch LAN edge.
    private static readonly HashSet<string> RequestHeadersToReplace = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host",
        "Origin",
        "Referer",
        "Connection",
        "Proxy-Connection",
        "Keep-Alive",
        "Transfer-Encoding",
        "TE",
        "Trailer",
        "Upgrade",
        "Accept-Encoding",
        "X-Forwarded-For",
        "X-Forwarded-Host",
        "X-Forwarded-Proto"
    };

    /// <summary>
    /// Hop-by-hop headers are dropped when copying the edge's response. Content-Encoding is not in
    /// this set; ForwardAsync removes it on its own.
    /// </summary>
    private static readonly HashSet<string> ResponseHeadersToSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection",
        "Proxy-Connection",
        "Keep-Alive",
        "Transfer-Encoding",
        "TE",
        "Trailer",
        "Upgrade"
    };

    private readonly IHttpClientFactory _clientFactory;
    private readonly IOptionsMonitor<GatewayOptions> _options;
    private readonly ILogger<ProductEdgeProxy> _logger;

    public ProductEdgeProxy(
        IHttpClientFactory clientFactory,
        IOptionsMonitor<GatewayOptions> options,
        ILogger<ProductEdgeProxy> logger)
    {
        _clientFactory = clientFactory;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Returns true only when the edge's /health answers with exactly 200; any exception, including
    /// cancellation, yields false rather than propagating.
    /// </summary>
    public async Task<bool> IsProductEdgeReadyAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildUri("/health", QueryString.Empty));
            using var response = await _clientFactory
                .CreateClient("product-edge")
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch
        {
            return false;
        }
    }

    public async Task ForwardAsync(HttpContext context)
    {
        // Unlike the health probe, failures here propagate to the caller. ResponseHeadersRead lets
        // the body stream instead of being buffered first.
        using var request = CreateProxyRequest(context);
        using var response = await _clientFactory
            .CreateClient("product-edge")
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);

        // Status and headers must all be set before any body is written, because they are sent
        // with the first body bytes.
        context.Response.StatusCode = (int)response.StatusCode;
        CopyResponseHeaders(response.Headers, context.Response.Headers);
        CopyResponseHeaders(response.Content.Headers, context.Response.Headers);
        context.Response.Headers.Remove("Content-Encoding");
        // This runs after the copies so that it overrides whatever caching headers the edge
        // returned.
        ApplyLiveResponseHeaders(context.Response.Headers);

        if (ShouldRewriteApplicationOrigin(response))
        {
            // MediaType carries no parameters, so "text/html; charset=utf-8" still counts as HTML.
            var isHtml = response.Content.Headers.ContentType?.MediaType is "text/html";
            var rewritten = RewriteApplicationOrigin(await response.Content.ReadAsStringAsync(context.RequestAborted), context.Request, isHtml);
            // The rewritten text differs in length from the edge's body, so the edge's
            // Content-Length would be wrong.
            context.Response.Headers.Remove("Content-Length");
            await context.Response.WriteAsync(rewritten, context.RequestAborted);
        }
        else
        {
            await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
        }
    }

    private HttpRequestMessage CreateProxyRequest(HttpContext context)
    {
        var request = new HttpRequestMessage(
            new HttpMethod(context.Request.Method),
            BuildUri(context.Request.Path, context.Request.QueryString));

        // A request gets a body if any of these holds. For example, a GET with no Content-Length,
        // Transfer-Encoding or Content-Type is sent without content.
        var hasBody = (context.Request.ContentLength ?? 0) > 0 ||
                      context.Request.Headers.ContainsKey("Transfer-Encoding") ||
                      context.Request.Headers.ContainsKey("Content-Type");
        if (hasBody)
        {
            request.Content = new StreamContent(context.Request.Body);
        }

        foreach (var header in context.Request.Headers)
        {
            if (RequestHeadersToReplace.Contains(header.Key)) continue;
            // Headers the request collection rejects, such as Content-Type, are retried as content
            // headers, but only when there is content. Otherwise they are dropped.
            if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()) && request.Content is not null)
            {
                request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }
        }

        // The phone sends its own Origin. The local edge must see the till's Origin,
        // or it rejects the request on its own address.
        if (context.Request.Headers.ContainsKey("Origin"))
        {
            request.Headers.TryAddWithoutValidation(
                "Origin",
                _options.CurrentValue.ProductEdgeUrl.TrimEnd('/'));
        }

        // Replace the browser's per-request cache headers on the gateway hop,
        // so the edge never answers from a cache.
        request.Headers.Remove("Cache-Control");
        // Remove comes first because TryAddWithoutValidation appends to existing values instead of
        // replacing them.
        request.Headers.TryAddWithoutValidation("Cache-Control", "no-store, no-cache, max-age=0");
        request.Headers.Remove("Pragma");
        request.Headers.TryAddWithoutValidation("Pragma", "no-cache");
        // This marker header is added to every forwarded request.
        request.Headers.TryAddWithoutValidation("X-OblaRo-Mobile-Gateway", "1");

        return request;
    }

    private Uri BuildUri(PathString path, QueryString query)
    {
        var baseUri = _options.CurrentValue.ProductEdgeUrl.TrimEnd('/');
        return new Uri(baseUri + path.Value + query.Value, UriKind.Absolute);
    }

    private static bool ShouldRewriteApplicationOrigin(HttpResponseMessage response)
    {
        // Compressed bodies are passed through untouched, because string replacement would corrupt
        // the encoded bytes.
        if (response.Content.Headers.ContentEncoding.Count > 0) return false;

        var mediaType = response.Content.Headers.ContentType?.MediaType;
        if (mediaType is null) return false;

        // For example, "text/css" and "application/javascript" qualify, while "application/json"
        // and "image/png" do not.
        return mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
               mediaType.Contains("javascript", StringComparison.OrdinalIgnoreCase);
    }

    private static string RewriteApplicationOrigin(string content, HttpRequest request, bool isHtml)
    {
        var publicOrigin = ReadPublicOrigin(request);
        // When no public origin can be formed, the body is returned unchanged, and that includes
        // /sw.js.
        if (publicOrigin is null) return content;
        if (request.Path.Equals("/sw.js", StringComparison.OrdinalIgnoreCase))
        {
            // Served at the edge service worker's URL: drops all caches, then
            // unregisters itself and reloads the open windows.
            return """
                self.addEventListener('install', event => event.waitUntil(self.skipWaiting()));
                self.addEventListener('activate', event => event.waitUntil((async () => {
                  for (const key of await caches.keys()) await caches.delete(key);
                  await self.clients.claim();
                  await self.registration.unregister();
                  const windows = await self.clients.matchAll({ type: 'window' });
                  for (const client of windows) client.navigate(client.url);
                })()));
                """;
        }

        // Rewrite the edge's local origin to the public LAN origin in
        // JavaScript/CSS/HTML, so the phone does not point at 127.0.0.1.
        var rewritten = content
            .Replace("http://127.0.0.1:47831", publicOrigin, StringComparison.OrdinalIgnoreCase)
            .Replace("http://localhost:47831", publicOrigin, StringComparison.OrdinalIgnoreCase);
        // The regex removes only an empty script element whose id matches; a registration script
        // with inline code inside it is not matched.
        if (isHtml)
        {
            // Drop the edge's service worker registration, so its precache
            // is never created from a gateway page.
            rewritten = System.Text.RegularExpressions.Regex.Replace(
                rewritten,
                "<script[^>]*id=[\"']vite-plugin-pwa:register-sw[\"'][^>]*>\\s*</script>",
                "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            // Inject the gateway client script once.
            if (!rewritten.Contains("data-oblaro-mobile-gateway", StringComparison.OrdinalIgnoreCase))
            {
                // Only a bare "<head>" tag is matched, and every occurrence is replaced. A head
                // tag with attributes gets no script. The marker attribute stops a second
                // injection when the page already contains it.
                rewritten = rewritten.Replace(
                    "<head>",
                    "<head><script src=\"/_gateway/client.js\" data-oblaro-mobile-gateway></script>",
                    StringComparison.OrdinalIgnoreCase);
            }
        }
        return rewritten;
    }

    private static void ApplyLiveResponseHeaders(IHeaderDictionary headers)
    {
        // Never let the browser cache gateway responses.
        headers.CacheControl = "no-store, no-cache, max-age=0, must-revalidate";
        headers.Pragma = "no-cache";
        headers.Expires = "0";
        // Dropping Age and the validators means the browser has nothing to send in a conditional
        // request.
        headers.Remove("Age");
        headers.Remove("ETag");
        headers.Remove("Last-Modified");
    }

    private static string? ReadPublicOrigin(HttpRequest request)
    {
        // Only the first listed value is used, so "https, http" gives "https". Any other value,
        // including "HTTPS", falls back to the connection's own scheme.
        var proto = request.Headers["X-Forwarded-Proto"].FirstOrDefault()?.Split(',')[0].Trim();
        var scheme = proto is "http" or "https" ? proto : request.Scheme;
        return Uri.TryCreate($"{scheme}://{request.Host.Value}", UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Authority)
            : null;
    }

    private static void CopyResponseHeaders(
        IEnumerable<KeyValuePair<string, IEnumerable<string>>> source,
        IHeaderDictionary target)
    {
        foreach (var item in source)
        {
            if (ResponseHeadersToSkip.Contains(item.Key)) continue;
            // Assignment replaces earlier values, so in the second call a content header overrides
            // a same-named header copied from the first.
            target[item.Key] = item.Value.ToArray();
        }
    }
}
