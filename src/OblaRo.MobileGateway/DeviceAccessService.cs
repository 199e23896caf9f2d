/*
 * Gates mobile devices through a Supabase-backed approval flow. It checks the configuration, signs
 * short-lived approval leases and non-expiring device handles with an HMAC keyed by the gateway
 * secret, and calls two Supabase RPC endpoints: one to request approval and one to submit a device
 * profile. A device is identified by the lowercase SHA-256 hex of a random token.
 * TryResolveDeviceHash turns either a signed v2 handle or a raw token back into that hash. Every
 * member reads options.CurrentValue afresh, so configuration changes take effect on the next call.
 * Configuration problems, rejected responses, timeouts and network or JSON errors surface as
 * DeviceAccessUnavailableException with a short message.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public sealed class DeviceAccessService
{
    /// <summary>
    /// Requires at least two dot-separated labels, each 1 to 63 lowercase letters, digits or
    /// hyphens, not starting or ending with a hyphen. "gateway.example.com" matches; "localhost"
    /// does not. Callers lowercase the hostname before matching because the pattern has no
    /// uppercase ranges.
    /// </summary>
    private static readonly Regex HostnamePattern = new(
        "^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly IHttpClientFactory clientFactory;
    private readonly IOptionsMonitor<DeviceAccessOptions> options;
    private readonly ILogger<DeviceAccessService> logger;

    public DeviceAccessService(IHttpClientFactory clientFactory, IOptionsMonitor<DeviceAccessOptions> options, ILogger<DeviceAccessService> logger)
    {
        this.clientFactory = clientFactory;
        this.options = options;
        this.logger = logger;
    }

    public bool IsEnabled => options.CurrentValue.Enabled;
    /// <summary>
    /// Runs the full Validate, so it also checks the hostname and gateway secret, which
    /// PublicConfiguration's flag skips.
    /// </summary>
    public bool IsConfigured => Validate(options.CurrentValue, out _);
    public DeviceAccessPublicConfiguration PublicConfiguration
    {
        get
        {
            var value = options.CurrentValue;
            // The second field comes from the looser ValidatePublicConfiguration. The gateway
            // secret is never part of this public object.
            return new(
                value.Enabled,
                ValidatePublicConfiguration(value),
                NormalizeUrl(value.SupabaseUrl),
                value.SupabasePublishableKey.Trim(),
                value.SiteHostname.Trim().ToLowerInvariant());
        }
    }
    public int ApprovalLeaseSeconds
    {
        get
        {
            // Clamps the configured lease to 3..30 seconds: 0 becomes 3, 60 becomes 30, and 10
            // stays 10.
            var value = options.CurrentValue.ApprovalLeaseSeconds;
            if (value < 3) return 3;
            if (value > 30) return 30;
            return value;
        }
    }

    public string CreateLease(string deviceHash)
    {
        var leaseExpires = DateTimeOffset.UtcNow.AddSeconds(ApprovalLeaseSeconds).ToUnixTimeSeconds();
        // Lease format is "hash.expiry.signature". With a 10-second lease at unix time 1000, the
        // payload is "<hash>.1010".
        var payload = $"{deviceHash}.{leaseExpires}";
        var signature = Sign(payload, options.CurrentValue.GatewaySecret);
        return payload + "." + signature;
    }

    public bool IsValidLease(string lease, string deviceHash)
    {
        if (string.IsNullOrWhiteSpace(lease)) return false;
        var parts = lease.Split('.');
        // Rejects any lease without exactly three parts, bound to another device, or with a
        // non-numeric expiry. An expiry equal to the current second still passes.
        if (parts.Length != 3 || !string.Equals(parts[0], deviceHash, StringComparison.Ordinal)
            || !long.TryParse(parts[1], out var expiresUnixSeconds)
            || expiresUnixSeconds < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            return false;
        }

        var payload = parts[0] + "." + parts[1];
        // Recomputes the signature with the current secret, so changing GatewaySecret invalidates
        // every outstanding lease and handle. The length check short-circuits before the
        // constant-time comparison.
        var expected = Sign(payload, options.CurrentValue.GatewaySecret);
        var signature = Encoding.ASCII.GetBytes(parts[2]);
        var expectedBytes = Encoding.ASCII.GetBytes(expected);
        return signature.Length == expectedBytes.Length
            && CryptographicOperations.FixedTimeEquals(signature, expectedBytes);
    }

    /// <summary>
    /// Returns a self-validating device handle that does not expire with the
    /// short approval lease.  The HMAC prevents forgery and the embedded
    /// SHA-256 device hash identifies the approved device.
    /// </summary>
    public string CreatePersistentDeviceHandle(string deviceHash)
    {
        // Has no expiry field, so a handle stays valid until the gateway secret changes.
        var payload = "v2." + deviceHash;
        var signature = Sign(payload, options.CurrentValue.GatewaySecret);
        return payload + "." + signature;
    }

    public bool TryResolveDeviceHash(string deviceToken, out string deviceHash)
    {
        deviceHash = "";
        if (string.IsNullOrWhiteSpace(deviceToken)) return false;

        var parts = deviceToken.Split('.');
        // Matches the exact shape HashDeviceToken produces: 64 lowercase hex characters after
        // "v2". A token of this shape with a bad signature returns false and never falls through
        // to the raw-token path.
        if (parts.Length == 3 && parts[0] == "v2" && parts[1].Length == 64
            && parts[1].All(value => char.IsAsciiHexDigit(value) && !char.IsUpper(value)))
        {
            var payload = "v2." + parts[1];
            var expected = Sign(payload, options.CurrentValue.GatewaySecret);
            var signature = Encoding.ASCII.GetBytes(parts[2]);
            var expectedBytes = Encoding.ASCII.GetBytes(expected);
            if (signature.Length == expectedBytes.Length
                && CryptographicOperations.FixedTimeEquals(signature, expectedBytes))
            {
                deviceHash = parts[1];
                return true;
            }
            return false;
        }

        // A raw device token is accepted and hashed.
        if (deviceToken.Length < 40 || deviceToken.Length > 100
            || deviceToken.Any(value => !char.IsAsciiLetterOrDigit(value)
                && value is not ('-' or '_')))
        {
            return false;
        }

        deviceHash = HashDeviceToken(deviceToken);
        return true;
    }

    public async Task<DeviceAccessDecision> RequestAsync(
        string deviceHash,
        string displayName,
        string platform,
        string userAgent,
        CancellationToken cancellationToken)
    {
        var value = options.CurrentValue;
        if (!Validate(value, out var problem)) throw new DeviceAccessUnavailableException(problem);

        // PostgREST maps the JSON body keys to the RPC's argument names, hence the p_ prefixes.
        // The publishable key goes in the apikey header; the gateway secret and normalized
        // hostname go in the body.
        var endpoint = NormalizeUrl(value.SupabaseUrl) + "/rest/v1/rpc/mobile_gateway_request_device";
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.TryAddWithoutValidation("apikey", value.SupabasePublishableKey.Trim());
        request.Content = JsonContent.Create(new
        {
            p_site_hostname = value.SiteHostname.Trim().ToLowerInvariant(),
            p_gateway_secret = value.GatewaySecret,
            p_device_hash = deviceHash,
            p_display_name = displayName,
            p_platform = platform,
            p_user_agent = userAgent
        });

        try
        {
            using var response = await clientFactory.CreateClient("supabase-device-access")
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Logs only the status code. The message passed to callers comes from ReadSafeError.
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Supabase rejected a Mobile Gateway device check with status {StatusCode}.", (int)response.StatusCode);
                throw new DeviceAccessUnavailableException(ReadSafeError(content, response.StatusCode));
            }

            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            // Accepts either a single object or an array, using the first row. An empty array is
            // an error rather than a default decision.
            if (root.ValueKind == JsonValueKind.Array)
            {
                if (root.GetArrayLength() == 0) throw new DeviceAccessUnavailableException("Supabase returned an empty device response.");
                root = root[0];
            }

            var deviceId = ReadGuid(root, "deviceId");
            var requestCode = ReadText(root, "requestCode");
            // ReadText throws if any field is missing or not a string. Only status is lowercased;
            // the other values are kept as returned.
            var status = ReadText(root, "status").ToLowerInvariant();
            var siteName = ReadText(root, "siteName");
            return new DeviceAccessDecision(deviceId, requestCode, status, siteName);
        }
        catch (DeviceAccessUnavailableException)
        {
            // Rethrown untouched so the broader catches below do not replace its specific message.
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, which is how an HttpClient
            // timeout shows up. A genuine caller cancellation propagates unchanged.
            throw new DeviceAccessUnavailableException("Supabase did not answer in time.");
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        {
            logger.LogWarning(exception, "Mobile Gateway could not validate this device with Supabase.");
            throw new DeviceAccessUnavailableException("The device approval service is temporarily unavailable.");
        }
    }


    /// <summary>
    /// Follows the same request pattern as RequestAsync, but a successful response body is ignored.
    /// It therefore catches HttpRequestException and not JsonException.
    /// </summary>
    public async Task SubmitProfileAsync(
        string deviceHash,
        string userName,
        string accessRole,
        CancellationToken cancellationToken)
    {
        var value = options.CurrentValue;
        if (!Validate(value, out var problem)) throw new DeviceAccessUnavailableException(problem);

        var endpoint = NormalizeUrl(value.SupabaseUrl) + "/rest/v1/rpc/mobile_gateway_submit_device_profile";
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.TryAddWithoutValidation("apikey", value.SupabasePublishableKey.Trim());
        request.Content = JsonContent.Create(new
        {
            p_site_hostname = value.SiteHostname.Trim().ToLowerInvariant(),
            p_gateway_secret = value.GatewaySecret,
            p_device_hash = deviceHash,
            p_user_name = userName,
            p_access_role = accessRole
        });

        try
        {
            using var response = await clientFactory.CreateClient("supabase-device-access")
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Supabase rejected a Mobile Gateway device profile with status {StatusCode}.", (int)response.StatusCode);
                throw new DeviceAccessUnavailableException(ReadSafeError(content, response.StatusCode));
            }
        }
        catch (DeviceAccessUnavailableException)
        {
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new DeviceAccessUnavailableException("Supabase did not answer in time.");
        }
        catch (HttpRequestException exception)
        {
            logger.LogWarning(exception, "Mobile Gateway could not save this device profile with Supabase.");
            throw new DeviceAccessUnavailableException("The device approval service is temporarily unavailable.");
        }
    }

    /// <summary>
    /// Always yields 64 lowercase hex characters, the form TryResolveDeviceHash requires inside v2
    /// handles.
    /// </summary>
    public static string HashDeviceToken(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    /// <summary>
    /// 32 random bytes become 43 base64url characters with no padding.
    /// </summary>
    public static string CreateDeviceToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public static (string DeviceName, string Platform) DescribeDevice(string userAgent)
    {
        // The first match wins, so order matters. Android user agents also contain "Linux", which
        // is why Android is tested before Linux; iPhone and iPad are tested before Macintosh.
        if (userAgent.Contains("iPhone", StringComparison.OrdinalIgnoreCase)) return ("iPhone", "iOS");
        if (userAgent.Contains("iPad", StringComparison.OrdinalIgnoreCase)) return ("iPad", "iPadOS");
        if (userAgent.Contains("Android", StringComparison.OrdinalIgnoreCase)) return ("Android device", "Android");
        if (userAgent.Contains("Windows", StringComparison.OrdinalIgnoreCase)) return ("Windows computer", "Windows");
        if (userAgent.Contains("Macintosh", StringComparison.OrdinalIgnoreCase)) return ("Mac computer", "macOS");
        if (userAgent.Contains("Linux", StringComparison.OrdinalIgnoreCase)) return ("Linux computer", "Linux");
        return ("Web browser", "Unknown");
    }

    private static bool Validate(DeviceAccessOptions value, out string problem)
    {
        // Checks run in a fixed order and report only the first failure found. Lengths are
        // measured after trimming.
        if (!value.Enabled)
        {
            problem = "Device approval is not enabled.";
            return false;
        }
        if (!Uri.TryCreate(NormalizeUrl(value.SupabaseUrl), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            problem = "The Supabase URL is missing or invalid.";
            return false;
        }
        if (value.SupabasePublishableKey.Trim().Length < 20)
        {
            problem = "The Supabase publishable key is missing.";
            return false;
        }
        if (!HostnamePattern.IsMatch(value.SiteHostname.Trim().ToLowerInvariant()))
        {
            problem = "The registered public hostname is missing or invalid.";
            return false;
        }
        if (value.GatewaySecret.Trim().Length < 32)
        {
            problem = "The Mobile Gateway site secret is missing.";
            return false;
        }
        problem = "";
        return true;
    }

    private static bool ValidatePublicConfiguration(DeviceAccessOptions value)
    {
        // Omits the hostname and gateway-secret checks that Validate performs.
        return Uri.TryCreate(NormalizeUrl(value.SupabaseUrl), UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && value.SupabasePublishableKey.Trim().Length >= 20;
    }

    private static string Sign(string payload, string secret)
    {
        // The key is the secret's UTF-8 bytes and the payload is hashed as ASCII. The 32-byte
        // result becomes a 43-character base64url string.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(payload)));
    }

    /// <summary>
    /// Strips the '=' padding and swaps '+' and '/' for '-' and '_'. The output never contains '.',
    /// so signed values still split into exactly three parts.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string NormalizeUrl(string value) => value.Trim().TrimEnd('/');

    private static Guid ReadGuid(JsonElement value, string property)
    {
        var raw = ReadText(value, property);
        if (!Guid.TryParse(raw, out var result)) throw new DeviceAccessUnavailableException("Supabase returned an invalid device identifier.");
        return result;
    }

    /// <summary>
    /// Because the kind is checked to be String first, GetString does not return null here, and the
    /// fallback never applies.
    /// </summary>
    private static string ReadText(JsonElement value, string property)
    {
        if (!value.TryGetProperty(property, out var item) || item.ValueKind != JsonValueKind.String)
        {
            throw new DeviceAccessUnavailableException("Supabase did not return " + property + ".");
        }
        return item.GetString() ?? "";
    }

    /// <summary>
    /// Uses the body's "message" only if it is a non-blank string of at most 240 characters.
    /// Unparsable JSON, a non-object root or a non-string message throws inside the try and is
    /// swallowed, giving the status text instead, such as "(403)".
    /// </summary>
    private static string ReadSafeError(string content, System.Net.HttpStatusCode statusCode)
    {
        try
        {
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.TryGetProperty("message", out var message))
            {
                var value = message.GetString();
                if (!string.IsNullOrWhiteSpace(value) && value.Length <= 240) return value;
            }
        }
        catch { }
        return $"The device approval service rejected the request ({(int)statusCode}).";
    }
}
