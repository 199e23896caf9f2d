/*
 * Provisions, through the Cloudflare REST API, a tunnel that publishes a hostname to a gateway
 * listening on the local loopback address. Provision runs a fixed sequence: it verifies the bearer
 * token, picks the zone and account covering the hostname, reuses or creates a tunnel, rewrites
 * its ingress rules, ensures a proxied CNAME, deletes exact-match self-hosted Access applications,
 * and then fetches the connector token. Every call goes through Send, which blocks on the HTTP
 * request, unwraps the API envelope's result and turns any failure into InvalidOperationException.
 * One DNS lookup is shared by tunnel reuse and the CNAME check, so both decisions see the same
 * records.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OblaRo.MobileGateway.Setup;

/// <summary>
/// Identifiers gathered by Provision; GatewaySecret keeps its empty default because Provision never
/// passes it.
/// </summary>
internal sealed record CloudflareProvisioningResult(
    string TunnelToken,
    string Hostname,
    string AccountId,
    string ZoneId,
    string TunnelId,
    string DnsRecordId,
    string GatewaySecret = "");

internal sealed class CloudflareProvisioner
{
    /// <summary>
    /// Read once from app settings. The trailing slash matters because every path below is relative
    /// and resolves against BaseAddress, so a base without it would lose its last segment.
    /// </summary>
    private static readonly string ApiBase = System.Configuration.ConfigurationManager.AppSettings["CloudflareApiBase"] ?? "https://api.cloudflare.com/client/v4/";
    private const string GatewayOrigin = "http://127.0.0.1:47841";

    /// <summary>
    /// Throws InvalidOperationException on the first failed step and does not roll back earlier
    /// steps, so a rerun relies on the reuse paths in FindReusableTunnel and EnsureDnsRecord to
    /// continue without duplicates.
    /// </summary>
    internal CloudflareProvisioningResult Provision(string suppliedApiToken, string suppliedHostname, IProgress<InstallProgress>? progress)
    {
        var apiToken = suppliedApiToken.Trim();
        if (string.IsNullOrWhiteSpace(apiToken))
        {
            throw new InvalidOperationException("Enter a Cloudflare API token for the one-time automatic setup.");
        }
        // The token goes into the Authorization header, so inner whitespace is rejected here
        // rather than failing later as a header or API error.
        if (apiToken.Any(char.IsWhiteSpace))
        {
            throw new InvalidOperationException("The Cloudflare API token cannot contain spaces or line breaks.");
        }

        var hostname = NormalizeHostname(suppliedHostname);
        using var client = new HttpClient
        {
            BaseAddress = new Uri(ApiBase),
            Timeout = TimeSpan.FromSeconds(30)
        };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("OblaRo-MobileGateway-Setup/1.0");

        progress?.Report(new InstallProgress(4, "Validating Cloudflare authorization..."));
        // The result is discarded; the call only has to succeed, since Send throws when the token
        // is rejected.
        _ = Send(client, HttpMethod.Get, "user/tokens/verify", allowNotFound: false);

        progress?.Report(new InstallProgress(8, "Finding the Cloudflare domain..."));
        var zone = FindZone(client, hostname);
        var zoneId = RequiredText(zone, "id", "Cloudflare did not return the zone ID.");
        // The account ID comes from the zone object, so tunnels and Access applications are
        // handled under the account that owns the domain.
        var account = zone["account"] as JsonObject ?? throw new InvalidOperationException("Cloudflare did not return the account for this domain.");
        var accountId = RequiredText(account, "id", "Cloudflare did not return the account ID.");

        progress?.Report(new InstallProgress(12, "Creating or reusing the secure tunnel..."));
        // Read once and passed to both FindReusableTunnel and EnsureDnsRecord so the two decisions
        // agree on the same records.
        var existingDns = ReadDnsRecords(client, zoneId, hostname);
        var tunnel = FindReusableTunnel(client, accountId, hostname, existingDns) ?? CreateTunnel(client, accountId, BuildTunnelName(hostname));
        var tunnelId = RequiredText(tunnel, "id", "Cloudflare did not return the tunnel ID.");

        progress?.Report(new InstallProgress(16, "Connecting the public address to Product Edge..."));
        ConfigureTunnel(client, accountId, tunnelId, hostname);
        var dnsRecordId = EnsureDnsRecord(client, zoneId, hostname, tunnelId, existingDns);

        progress?.Report(new InstallProgress(18, "Removing the Cloudflare Access code from this address..."));
        RemoveExactAccessApplications(client, accountId, hostname);

        progress?.Report(new InstallProgress(19, "Obtaining the protected tunnel credential..."));
        var tokenNode = Send(client, HttpMethod.Get, $"accounts/{Escape(accountId)}/cfd_tunnel/{Escape(tunnelId)}/token");
        // The token endpoint's result is a bare JSON string rather than an object, hence
        // GetValue<string>.
        var tunnelToken = tokenNode?.GetValue<string>()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(tunnelToken))
        {
            throw new InvalidOperationException("Cloudflare created the tunnel but did not return its connector token.");
        }

        return new CloudflareProvisioningResult(tunnelToken, hostname, accountId, zoneId, tunnelId, dnsRecordId);
    }

    /// <summary>
    /// Only the first page of up to 50 active zones is examined. A zone matches when it equals the
    /// hostname or is a dot-suffix of it, and the longest name wins: for shop.store.example with
    /// zones example and store.example, store.example is chosen.
    /// </summary>
    private static JsonObject FindZone(HttpClient client, string hostname)
    {
        var result = Send(client, HttpMethod.Get, "zones?status=active&per_page=50") as JsonArray
            ?? throw new InvalidOperationException("Cloudflare did not return any domains.");
        return result.OfType<JsonObject>()
            .Where(zone =>
            {
                var name = Text(zone, "name");
                return hostname.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                    hostname.EndsWith("." + name, StringComparison.OrdinalIgnoreCase);
            })
            .OrderByDescending(zone => Text(zone, "name").Length)
            .FirstOrDefault() ?? throw new InvalidOperationException($"The domain for {hostname} is not available to this API token. Give the token Zone DNS Edit access to that domain.");
    }

    private static JsonArray ReadDnsRecords(HttpClient client, string zoneId, string hostname)
    {
        return Send(client, HttpMethod.Get, $"zones/{Escape(zoneId)}/dns_records?name={Escape(hostname)}&per_page=100") as JsonArray ?? new JsonArray();
    }

    /// <summary>
    /// Prefers the tunnel already targeted by a CNAME for this hostname; a 404 for that tunnel
    /// moves on to the next record. Failing that, it matches a non-deleted tunnel by the name
    /// BuildTunnelName gives, and null tells the caller to create one.
    /// </summary>
    private static JsonObject? FindReusableTunnel(HttpClient client, string accountId, string hostname, JsonArray existingDns)
    {
        foreach (var record in existingDns.OfType<JsonObject>())
        {
            if (!Text(record, "type").Equals("CNAME", StringComparison.OrdinalIgnoreCase) ||
                !TryReadTunnelId(Text(record, "content"), out var tunnelId))
            {
                continue;
            }
            if (Send(client, HttpMethod.Get, $"accounts/{Escape(accountId)}/cfd_tunnel/{Escape(tunnelId)}", allowNotFound: true) is JsonObject tunnel)
            {
                return tunnel;
            }
        }

        var tunnelName = BuildTunnelName(hostname);
        var tunnels = Send(client, HttpMethod.Get, $"accounts/{Escape(accountId)}/cfd_tunnel?is_deleted=false&per_page=100") as JsonArray;
        return tunnels?.OfType<JsonObject>().FirstOrDefault(value => Text(value, "name").Equals(tunnelName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// config_src cloudflare makes the ingress configurable through the API, which ConfigureTunnel
    /// then writes. The random 32-byte secret is not kept; the result carries the connector token
    /// fetched at the end of Provision instead.
    /// </summary>
    private static JsonObject CreateTunnel(HttpClient client, string accountId, string name)
    {
        var request = new JsonObject
        {
            ["name"] = name,
            ["config_src"] = "cloudflare",
            ["tunnel_secret"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        };
        return Send(client, HttpMethod.Post, $"accounts/{Escape(accountId)}/cfd_tunnel", request) as JsonObject
            ?? throw new InvalidOperationException("Cloudflare did not return the new tunnel.");
    }

    /// <summary>
    /// Ingress rules are matched in order and a rule without a hostname catches everything, so the
    /// rule for this hostname must sit before the first catch-all. For [a.example, catch-all 404]
    /// and hostname b.example the result is [a.example, b.example, catch-all 404].
    /// </summary>
    private static void ConfigureTunnel(HttpClient client, string accountId, string tunnelId, string hostname)
    {
        var path = $"accounts/{Escape(accountId)}/cfd_tunnel/{Escape(tunnelId)}/configurations";
        var current = Send(client, HttpMethod.Get, path, allowNotFound: true) as JsonObject;
        // A 404 or a missing config starts from an empty object; the clone detaches the node so it
        // can be edited and re-parented.
        var config = current?["config"]?.DeepClone() as JsonObject ?? new JsonObject();
        var ingress = config["ingress"] as JsonArray ?? new JsonArray();
        var ordered = new JsonArray();
        var desiredRule = new JsonObject { ["hostname"] = hostname, ["service"] = GatewayOrigin };
        var replaced = false;
        foreach (var rule in ingress)
        {
            if (rule is not JsonObject jsonRule)
            {
                continue;
            }
            var ruleHost = Text(jsonRule, "hostname");
            if (ruleHost.Equals(hostname, StringComparison.OrdinalIgnoreCase))
            {
                // Any earlier rule for the same hostname is dropped so the desired rule is the
                // only one for it.
                continue;
            }
            if (!replaced && string.IsNullOrWhiteSpace(ruleHost))
            {
                ordered.Add(desiredRule.DeepClone());
                replaced = true;
            }
            ordered.Add(jsonRule.DeepClone());
        }
        if (!replaced)
        {
            ordered.Add(desiredRule);
        }
        // If no catch-all existed, the desired rule was appended last and a 404 catch-all is added
        // after it.
        if (!ordered.OfType<JsonObject>().Any(rule => string.IsNullOrWhiteSpace(Text(rule, "hostname"))))
        {
            ordered.Add(new JsonObject { ["service"] = "http_status:404" });
        }
        config["ingress"] = ordered;
        Send(client, HttpMethod.Put, path, new JsonObject { ["config"] = config });
    }

    /// <summary>
    /// Any existing record with this name, of any type, blocks creation; only a CNAME whose
    /// content, ignoring a trailing dot, equals &lt;tunnelId&gt;.cfargotunnel.com is accepted and
    /// its ID returned. Anything else throws before writing, leaving the zone unchanged.
    /// </summary>
    private static string EnsureDnsRecord(HttpClient client, string zoneId, string hostname, string tunnelId, JsonArray existingDns)
    {
        var target = tunnelId + ".cfargotunnel.com";
        var existing = existingDns.OfType<JsonObject>().ToArray();
        if (existing.Length > 0)
        {
            var exact = existing.FirstOrDefault(record =>
                Text(record, "type").Equals("CNAME", StringComparison.OrdinalIgnoreCase) &&
                Text(record, "content").TrimEnd('.').Equals(target, StringComparison.OrdinalIgnoreCase));
            if (exact is null)
            {
                throw new InvalidOperationException($"The address {hostname} already has a different DNS record. Choose another subdomain; nothing was overwritten.");
            }
            return RequiredText(exact, "id", "Cloudflare did not return the existing DNS record ID.");
        }

        var request = new JsonObject
        {
            ["type"] = "CNAME",
            ["name"] = hostname,
            ["content"] = target,
            ["ttl"] = 1,
            ["proxied"] = true
        };
        var result = Send(client, HttpMethod.Post, $"zones/{Escape(zoneId)}/dns_records", request) as JsonObject
            ?? throw new InvalidOperationException("Cloudflare did not return the new DNS record.");
        return RequiredText(result, "id", "Cloudflare did not return the new DNS record ID.");
    }

    private static void RemoveExactAccessApplications(HttpClient client, string accountId, string hostname)
    {
        // The query asks for exact matches, and the loop filters again locally: only self_hosted
        // apps whose domain, ignoring a trailing slash, equals the hostname are deleted.
        var apps = Send(client, HttpMethod.Get, $"accounts/{Escape(accountId)}/access/apps?domain={Escape(hostname)}&exact=true&per_page=100") as JsonArray ?? new JsonArray();
        foreach (var app in apps.OfType<JsonObject>())
        {
            if (!Text(app, "type").Equals("self_hosted", StringComparison.OrdinalIgnoreCase) ||
                !Text(app, "domain").TrimEnd('/').Equals(hostname, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var appId = RequiredText(app, "id", "Cloudflare did not return the Access application ID.");
            _ = Send(client, HttpMethod.Delete, $"accounts/{Escape(accountId)}/access/apps/{Escape(appId)}");
        }
    }

    /// <summary>
    /// Blocks the calling thread on the request. With allowNotFound a 404 returns null before
    /// parsing; otherwise success needs both a 2xx status and "success": true in the envelope.
    /// Unparseable bodies leave document null and so count as failures, reported by status code.
    /// </summary>
    private static JsonNode? Send(HttpClient client, HttpMethod method, string relativePath, JsonNode? body = null, bool allowNotFound = false)
    {
        using var request = new HttpRequestMessage(method, relativePath);
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }
        using var response = client.Send(request);
        var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (allowNotFound && response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        JsonObject? document = null;
        try { document = JsonNode.Parse(text) as JsonObject; } catch { }
        var success = document?["success"]?.GetValue<bool>() == true;
        if (!response.IsSuccessStatusCode || !success)
        {
            var errors = document?["errors"] as JsonArray;
            // Joins the non-empty error messages with spaces; with none, the message falls back to
            // the numeric status code.
            var messages = errors is null ? "" : string.Join(" ", errors.OfType<JsonObject>().Select(error => Text(error, "message")).Where(value => value.Length > 0));
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(messages)
                ? $"Cloudflare rejected the setup request ({(int)response.StatusCode})."
                : "Cloudflare: " + messages);
        }
        // Returns a detached copy of "result", which may be an object, an array, a string or null.
        return document?["result"]?.DeepClone();
    }

    private static string NormalizeHostname(string value)
    {
        var trimmed = value.Trim();
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absolute))
        {
            trimmed = absolute.Host;
        }
        trimmed = trimmed.Trim().Trim('.').ToLowerInvariant();
        if (trimmed.Length < 4 || !trimmed.Contains('.') || Uri.CheckHostName(trimmed) != UriHostNameType.Dns)
        {
            throw new InvalidOperationException("Enter a complete address such as shop.store.example.");
        }
        return trimmed;
    }

    /// <summary>
    /// Builds the name from the machine name and the first hostname label, turning every character
    /// that is not a letter, digit or dash into a dash. Machine PC_01 with shop.store.example gives
    /// oblaro-pc-01-shop; names over 64 characters are cut and trailing dashes trimmed.
    /// </summary>
    private static string BuildTunnelName(string hostname)
    {
        var prefix = hostname.Split('.')[0].ToLowerInvariant();
        var safe = new string(("oblaro-" + Environment.MachineName + "-" + prefix).ToLowerInvariant()
            .Select(value => char.IsLetterOrDigit(value) || value == '-' ? value : '-').ToArray());
        return safe.Length <= 64 ? safe : safe[..64].TrimEnd('-');
    }

    /// <summary>
    /// Accepts content such as &lt;guid&gt;.cfargotunnel.com. with an optional trailing dot; the
    /// part before the suffix must parse as a GUID.
    /// </summary>
    private static bool TryReadTunnelId(string content, out string tunnelId)
    {
        var value = content.Trim().TrimEnd('.');
        if (!value.EndsWith(".cfargotunnel.com", StringComparison.OrdinalIgnoreCase))
        {
            tunnelId = "";
            return false;
        }
        var candidate = value[..^".cfargotunnel.com".Length];
        if (!Guid.TryParse(candidate, out _))
        {
            tunnelId = "";
            return false;
        }
        tunnelId = candidate;
        return true;
    }

    private static string RequiredText(JsonObject value, string key, string message)
    {
        var text = Text(value, key);
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text;
        }
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Missing keys and JSON nulls both yield an empty string, which RequiredText treats as absent.
    /// </summary>
    private static string Text(JsonObject value, string key) => value[key]?.GetValue<string>()?.Trim() ?? "";

    /// <summary>
    /// Escapes IDs and hostnames so they stay single path segments or query values.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);
}
