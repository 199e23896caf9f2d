/*
 * Runs CloudflareProvisioner.Provision against the API at the CloudflareApiBase configured for the
 * tests, then reads results back through that API to check DNS records, tunnel ingress and Access
 * applications. The collection attribute places these tests with the installer tests, so xUnit
 * runs them one after another.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace OblaRo.MobileGateway.Setup.Tests;

[Collection("stand-ins")]
public sealed class CloudflareProvisionerTests
{
    private const string Token = "cf-stand-in-api-token-0001";
    private readonly CloudflareProvisioner _provisioner = new();

    /// <summary>
    /// Returns the "result" member of a GET response, authorized with the same bearer token given
    /// to Provision.
    /// </summary>
    private static JsonNode Cloudflare(string path)
    {
        using var client = new HttpClient { BaseAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["CloudflareApiBase"]!) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return JsonNode.Parse(client.GetStringAsync(path).GetAwaiter().GetResult())!["result"]!;
    }

    [Fact]
    public void ReusesTheTunnelBehindTheCnameKeepsTheCatchAllLastAndRemovesOnlyTheExactAccessApplication()
    {
        // The input has a scheme, uppercase letters and a trailing slash. The assertions below
        // show it is normalized to pos.example.com.
        var result = _provisioner.Provision(Token, "https://POS.example.com/", null);

        var zone = Cloudflare("zones")[0]!["id"]!.GetValue<string>();
        var cname = Cloudflare($"zones/{zone}/dns_records?name=pos.example.com")[0]!;
        Assert.Equal(cname["content"]!.GetValue<string>(), result.TunnelId + ".cfargotunnel.com");
        Assert.Equal(cname["id"]!.GetValue<string>(), result.DnsRecordId);
        var ingress = Cloudflare($"accounts/{result.AccountId}/cfd_tunnel/{result.TunnelId}/configurations")["config"]!["ingress"]!.AsArray();
        // An empty string stands for the rule without a hostname. It must come last, after the
        // existing office rule and the new pos rule.
        Assert.Equal(new[] { "office.example.com", "pos.example.com", "" }, ingress.Select(rule => rule!["hostname"]?.GetValue<string>() ?? ""));
        // pos is routed to the loopback port the installer probes as the gateway health endpoint.
        Assert.Equal("http://127.0.0.1:47841", ingress[1]!["service"]!.GetValue<string>());
        Assert.Equal("http_status:404", ingress[2]!["service"]!.GetValue<string>());
        var remaining = Cloudflare($"accounts/{result.AccountId}/access/apps?domain=pos.example.com").AsArray();
        // Exactly these two Access applications for the domain must remain after provisioning.
        Assert.Equal(new[] { "POS admin", "POS bookmark" }, remaining.Select(app => app!["name"]!.GetValue<string>()).OrderBy(name => name));
    }

    [Fact]
    public void NeverOverwritesADifferentDnsRecord()
    {
        var error = Assert.Throws<InvalidOperationException>(() => _provisioner.Provision(Token, "www.example.com", null));

        Assert.Contains("already has a different DNS record", error.Message);
        var zone = Cloudflare("zones")[0]!["id"]!.GetValue<string>();
        Assert.Equal("A", Assert.Single(Cloudflare($"zones/{zone}/dns_records?name=www.example.com").AsArray())!["type"]!.GetValue<string>());
    }

    [Fact]
    public void RefusesBadInputAndPassesCloudflareErrorsOn()
    {
        Assert.Equal("The Cloudflare API token cannot contain spaces or line breaks.",
            Assert.Throws<InvalidOperationException>(() => _provisioner.Provision("cf-stand-in api", "shop.example.com", null)).Message);
        Assert.Equal("Enter a complete address such as shop.store.example.",
            Assert.Throws<InvalidOperationException>(() => _provisioner.Provision(Token, "localhost", null)).Message);
        Assert.Equal("Cloudflare: Invalid API Token",
            Assert.Throws<InvalidOperationException>(() => _provisioner.Provision("cf-revoked-token", "shop.example.com", null)).Message);
    }
}
