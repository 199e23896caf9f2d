/*
 * Installs, updates, checks and removes the mobile gateway on Windows. It uses sc.exe for the
 * services and keeps files in a fixed folder under common application data, including
 * appsettings.json and a DPAPI-protected tunnel token. InstallAutomatic either redeems a one-time
 * code and lets CloudflareProvisioner create the tunnel, or reuses the stored token. It then stops
 * both services, copies the packaged files, rewrites the DeviceAccess settings section, and
 * registers and starts the gateway and tunnel services before calling VerifyStatus. Uninstall
 * removes the services and deletes files, optionally keeping the settings and token for a later
 * blank-code install.
 */
using System.Configuration;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OblaRo.MobileGateway.Setup;

/// <summary>
/// Percent drives a progress bar. An install reports 2, 20, 35, 50, 65 and 80, and VerifyStatus
/// continues with 85, 90, 95 and 100, so the values only rise.
/// </summary>
internal sealed record InstallProgress(int Percent, string Message);

internal sealed record InstallResult(GatewayStatus Status);

/// <summary>
/// Each flag comes from one probe in VerifyStatus. PublicAddress is the configured hostname, or
/// empty when none is stored.
/// </summary>
internal sealed record GatewayStatus(
    bool ServiceRunning,
    bool GatewayResponding,
    bool ProductEdgeReady,
    bool TunnelRunning,
    bool TunnelConnected,
    string PublicAddress,
    bool PublicAddressReachable,
    bool DeviceAccessEnabled,
    bool DeviceAccessConfigured)
{
    /// <summary>
    /// Two checks are conditional. With PublicAddress "" reachability is not required, and with
    /// DeviceAccessEnabled false the configured flag is not required. So running services plus
    /// hostname "shop.example.com" that does not answer gives Ready false.
    /// </summary>
    public bool Ready => ServiceRunning && GatewayResponding && ProductEdgeReady && TunnelRunning && TunnelConnected
        && (PublicAddress.Length == 0 || PublicAddressReachable)
        && (!DeviceAccessEnabled || DeviceAccessConfigured);
}

internal sealed class InstallerEngine
{
    private const string GatewayService = "OblaRoMobileGateway";
    private const string TunnelService = "OblaRoMobileGatewayTunnel";
    /// <summary>
    /// cloudflared serves its metrics and /ready on this loopback address. The address is passed as
    /// --metrics when the tunnel service is created, and VerifyStatus probes it.
    /// </summary>
    private const string TunnelMetrics = "127.0.0.1:47842";
    /// <summary>
    /// This is the health endpoint mapped in the gateway's Program.cs. Its JSON fields feed
    /// GatewayStatus.
    /// </summary>
    private const string GatewayHealth = "http://127.0.0.1:47841/gateway-health";

    /// <summary>
    /// The install folder is fixed, independent of where setup runs from. The installer tests build
    /// the same path.
    /// </summary>
    private static readonly string InstallDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaRo Mobile Gateway");
    private static readonly string GatewayDirectory = Path.Combine(InstallDirectory, "gateway");
    private static readonly string GatewaySettings = Path.Combine(GatewayDirectory, "appsettings.json");
    private static readonly string TunnelTokenFile = Path.Combine(InstallDirectory, "tunnel-token.protected");
    private static readonly string Connector = Path.Combine(InstallDirectory, "cloudflared.exe");
    /// <summary>
    /// The presence of this copy of setup is what IsInstalled checks. Uninstall deletes it in both
    /// modes.
    /// </summary>
    private static readonly string InstalledSetup = Path.Combine(InstallDirectory, "OblaRo.MobileGateway.Setup.exe");
    private static readonly string SetupExecutable = typeof(InstallerEngine).Assembly.Location;
    /// <summary>
    /// The packaged gateway folder and cloudflared.exe are read from beside the running setup.
    /// </summary>
    private static readonly string SetupDirectory = AppContext.BaseDirectory;
    /// <summary>
    /// One shared client is used for all probes and the redemption call. Each request gives up
    /// after 10 s, which also bounds every try inside Answer.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static bool IsInstalled => File.Exists(InstalledSetup);

    /// <summary>
    /// AppContext.BaseDirectory ends with a separator while InstallDirectory does not, so the
    /// separator is trimmed before the case-insensitive comparison.
    /// </summary>
    public static bool IsRunningFromInstallDirectory() =>
        string.Equals(Path.GetFullPath(SetupDirectory).TrimEnd(Path.DirectorySeparatorChar), InstallDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns "" when appsettings.json, its DeviceAccess section or a string SiteHostname is
    /// missing.
    /// </summary>
    public static string ReadConfiguredHostname() => Text(ReadDeviceAccessSettings(), "SiteHostname");

    /// <summary>
    /// The current hostname is passed so a blank-code install keeps it. With a code,
    /// InstallAutomatic ignores the hostname argument and takes the redeemed one.
    /// </summary>
    public void Install(string installationCode) =>
        InstallAutomatic(installationCode, ReadConfiguredHostname(), "", null);

    public InstallResult InstallAutomatic(string installationCode, string requestedHostname, string siteSecret, IProgress<InstallProgress>? progress)
    {
        // This must run before CopyDirectory overwrites appsettings.json with the packaged copy.
        // Otherwise the existing hostname and secret would be lost.
        var deviceAccess = ReadDeviceAccessSettings();
        string tunnelToken;
        // A blank code means update. The stored token is reused, or the install fails when none
        // was ever saved.
        if (string.IsNullOrWhiteSpace(installationCode))
        {
            tunnelToken = ReadTunnelToken() ?? throw new InvalidOperationException(
                "No tunnel is installed on this computer yet. Enter the one-time installation code from Gateway Administration.");
            // Only filled fields replace stored ones. For example, " POS.Example.com " becomes
            // "pos.example.com", while a blank hostname leaves the stored value unchanged.
            if (!string.IsNullOrWhiteSpace(requestedHostname)) deviceAccess["SiteHostname"] = requestedHostname.Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(siteSecret)) deviceAccess["GatewaySecret"] = siteSecret.Trim();
        }
        else
        {
            progress?.Report(new InstallProgress(2, "Redeeming the installation code..."));
            var redeemed = RedeemInstallationCode(installationCode.Trim());
            // The record returned by Provision is copied with its GatewaySecret replaced by the
            // secret that came with the redeemed code.
            var provisioned = new CloudflareProvisioner().Provision(Text(redeemed, "cloudflareApiToken"), Text(redeemed, "hostname"), progress)
                with { GatewaySecret = Text(redeemed, "gatewaySecret") };
            tunnelToken = provisioned.TunnelToken;
            deviceAccess["SiteHostname"] = provisioned.Hostname;
            deviceAccess["GatewaySecret"] = provisioned.GatewaySecret;
        }
        // Both paths end with device access enabled. The Supabase values come from setup's own
        // configuration and become "" when absent.
        deviceAccess["Enabled"] = true;
        deviceAccess["SupabaseUrl"] = ConfigurationManager.AppSettings["SupabaseUrl"] ?? "";
        deviceAccess["SupabasePublishableKey"] = ConfigurationManager.AppSettings["SupabasePublishableKey"] ?? "";

        // Both services stop before their files are overwritten. StopService waits at most about
        // 30 s each and goes on even if a service is still running.
        progress?.Report(new InstallProgress(20, "Stopping the running Gateway services..."));
        StopService(TunnelService);
        StopService(GatewayService);

        progress?.Report(new InstallProgress(35, "Installing the Gateway files..."));
        // Existing files are overwritten. Files already in the target that the package lacks stay
        // in place.
        CopyDirectory(Path.Combine(SetupDirectory, "gateway"), GatewayDirectory);
        File.Copy(Path.Combine(SetupDirectory, "cloudflared.exe"), Connector, overwrite: true);
        // When setup runs from the install folder, source and target are the same file, so the
        // copy is skipped.
        if (!IsRunningFromInstallDirectory())
        {
            File.Copy(SetupExecutable, InstalledSetup, overwrite: true);
            if (File.Exists(SetupExecutable + ".config")) File.Copy(SetupExecutable + ".config", InstalledSetup + ".config", overwrite: true);
        }

        progress?.Report(new InstallProgress(50, "Saving the Gateway settings and the protected tunnel token..."));
        // The freshly copied packaged file is parsed. Every section except DeviceAccess therefore
        // comes from the package, and only DeviceAccess carries the earlier values.
        var settings = JsonNode.Parse(File.ReadAllText(GatewaySettings))!.AsObject();
        settings["DeviceAccess"] = deviceAccess;
        File.WriteAllText(GatewaySettings, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // LocalMachine scope ties the encryption to this computer rather than to the account
        // running setup. That lets ReadTunnelToken decrypt it on a later run under another
        // account.
        File.WriteAllBytes(TunnelTokenFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(tunnelToken), null, DataProtectionScope.LocalMachine));

        progress?.Report(new InstallProgress(65, "Starting the Gateway service..."));
        // StartService creates the service or reconfigures an existing one, so repeated installs
        // reuse the same service names.
        StartService(GatewayService, "OblaRo Mobile Gateway", Quote(Path.Combine(GatewayDirectory, "OblaRo.MobileGateway.exe")));
        progress?.Report(new InstallProgress(80, "Starting the Cloudflare tunnel..."));
        // The tunnel token is embedded in the service's command line, after the quoted connector
        // path and the metrics address.
        StartService(TunnelService, "OblaRo Mobile Gateway Tunnel",
            $"{Quote(Connector)} tunnel --no-autoupdate --metrics {TunnelMetrics} run --token {tunnelToken}");
        // VerifyStatus continues the progress sequence from 85 to 100.
        return new InstallResult(VerifyStatus(progress));
    }

    public GatewayStatus VerifyStatus(IProgress<InstallProgress>? progress)
    {
        progress?.Report(new InstallProgress(85, "Checking the Gateway service and Product Edge..."));
        var serviceRunning = IsRunning(GatewayService);
        // The health endpoint is tried up to 40 times 500 ms apart, roughly 20 s plus request
        // time, giving a just-started service time to answer. It is skipped entirely when the
        // service is not running.
        var health = serviceRunning ? Answer(GatewayHealth, attempts: 40) : null;
        // Without a health answer an empty object stands in, so the three health-derived flags all
        // come out false.
        var healthJson = health is null ? new JsonObject() : JsonNode.Parse(health)!.AsObject();

        progress?.Report(new InstallProgress(90, "Checking the Cloudflare tunnel..."));
        var tunnelRunning = IsRunning(TunnelService);
        // The connection check needs a running tunnel, and the && short-circuit skips the 40 tries
        // when the service is stopped.
        var tunnelConnected = tunnelRunning && Answer($"http://{TunnelMetrics}/ready", attempts: 40) is not null;

        progress?.Report(new InstallProgress(95, "Checking the public address..."));
        var hostname = ReadConfiguredHostname();
        // The public address is tried once, with no retry. An empty hostname gives false, and
        // Ready ignores the flag in that case.
        var publicAddressReachable = hostname.Length > 0 && Answer($"https://{hostname}/gateway-health", attempts: 1) is not null;

        progress?.Report(new InstallProgress(100, "Status checked."));
        return new GatewayStatus(
            serviceRunning,
            health is not null,
            healthJson["productEdgeReady"]?.GetValue<bool>() == true,
            tunnelRunning,
            tunnelConnected,
            hostname,
            publicAddressReachable,
            healthJson["deviceAccessEnabled"]?.GetValue<bool>() == true,
            healthJson["deviceAccessConfigured"]?.GetValue<bool>() == true);
    }

    public void Uninstall(bool removeSettings, IProgress<InstallProgress>? progress)
    {
        progress?.Report(new InstallProgress(10, "Stopping and removing the Cloudflare tunnel service..."));
        // The tunnel is removed before the gateway, the same order install uses to stop them.
        RemoveService(TunnelService);
        progress?.Report(new InstallProgress(35, "Stopping and removing the Gateway service..."));
        RemoveService(GatewayService);

        progress?.Report(new InstallProgress(60, removeSettings
            ? "Removing the Gateway files, settings and protected tunnel token..."
            : "Removing the Gateway files..."));
        try
        {
            if (Directory.Exists(InstallDirectory))
            {
                // The keep list holds full paths. While the settings file is kept, its gateway
                // folder and the install folder still contain files, so neither folder is deleted.
                DeleteExcept(InstallDirectory, removeSettings ? Array.Empty<string>() : new[] { TunnelTokenFile, GatewaySettings });
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // By this point both services are already removed. Only file deletion failures are
            // wrapped, with the folder named in the message.
            throw new InvalidOperationException($"Some Gateway files in {InstallDirectory} could not be removed: {exception.Message}");
        }

        progress?.Report(new InstallProgress(100, removeSettings
            ? "Mobile Gateway, its settings and the protected tunnel token were removed."
            : "Mobile Gateway was removed. Its settings and the protected tunnel token were kept for a later update."));
    }

    private static JsonObject RedeemInstallationCode(string installationCode)
    {
        var supabaseUrl = (ConfigurationManager.AppSettings["SupabaseUrl"] ?? "").TrimEnd('/');
        // Calls a Supabase REST RPC with the code as p_installation_code. The publishable key
        // below goes in the apikey header.
        using var request = new HttpRequestMessage(HttpMethod.Post, supabaseUrl + "/rest/v1/rpc/mobile_gateway_redeem_installation_code")
        {
            Content = new StringContent(new JsonObject { ["p_installation_code"] = installationCode }.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.TryAddWithoutValidation("apikey", ConfigurationManager.AppSettings["SupabasePublishableKey"]);
        using var response = Http.Send(request);
        JsonObject? document = null;
        // A body that is not JSON or not an object leaves document null. That case falls through
        // to the status-code message instead of throwing a parse error.
        try { document = JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()) as JsonObject; } catch (JsonException) { }
        // A 400 carrying {"message":"The installation code is invalid or has already been used."}
        // throws that text. A 502 with an HTML body throws "... could not be redeemed (502)." A
        // success without a JSON object also throws.
        if (!response.IsSuccessStatusCode || document is null)
        {
            var message = document is null ? "" : Text(document, "message");
            throw new InvalidOperationException(message.Length > 0
                ? message
                : $"The installation code could not be redeemed ({(int)response.StatusCode}).");
        }
        return document;
    }

    private static JsonObject ReadDeviceAccessSettings()
    {
        if (!File.Exists(GatewaySettings)) return new JsonObject();
        // DeepClone detaches the section from its parsed parent. A JsonNode can have only one
        // parent, and InstallAutomatic later assigns this object into another document.
        return JsonNode.Parse(File.ReadAllText(GatewaySettings))?["DeviceAccess"]?.DeepClone() as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// Returns null when no token file exists. InstallAutomatic turns that into the "enter the
    /// installation code" error for a blank code.
    /// </summary>
    private static string? ReadTunnelToken() => File.Exists(TunnelTokenFile)
        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TunnelTokenFile), null, DataProtectionScope.LocalMachine))
        : null;

    private static void StartService(string name, string displayName, string binaryPath)
    {
        // sc query exits 0 only for a registered service, so "config" updates an existing one and
        // "create" registers a new one. Both set auto start.
        var exists = Sc("query", name).ExitCode == 0;
        Require(Sc(exists ? "config" : "create", name, "binPath=", binaryPath, "start=", "auto", "DisplayName=", displayName), name);
        // On failure the service restarts after 5000 ms, up to three times. The failure count
        // resets after 86400 s, one day, without failures.
        Require(Sc("failure", name, "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/5000"), name);
        Require(Sc("start", name), name);
    }

    private static void StopService(string name)
    {
        // A stop request that fails is not checked. Up to 60 polls at 500 ms give about 30 s of
        // waiting, after which the caller proceeds anyway.
        if (!IsRunning(name)) return;
        Sc("stop", name);
        for (var attempt = 0; attempt < 60 && IsRunning(name); attempt++) Thread.Sleep(500);
    }

    private static void RemoveService(string name)
    {
        // An unregistered service is skipped, so uninstalling twice does not fail.
        if (Sc("query", name).ExitCode != 0) return;
        StopService(name);
        Require(Sc("delete", name), name);
    }

    /// <summary>
    /// sc query prints a STATE line with RUNNING for a running service. A failed query has no such
    /// text and counts as not running.
    /// </summary>
    private static bool IsRunning(string name) => Sc("query", name).Output.Contains("RUNNING");

    /// <summary>
    /// Each argument is quoted, so a binary path with its own quotes and arguments reaches sc as
    /// one value. Output is read to the end before WaitForExit so a full pipe cannot block the
    /// process.
    /// </summary>
    internal static (int ExitCode, string Output) Sc(params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("sc.exe", string.Join(" ", arguments.Select(Quote)))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static void Require((int ExitCode, string Output) result, string service)
    {
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"Windows could not configure the {service} service: {result.Output.Trim()}");
        }
    }

    /// <summary>
    /// Returns the body of the first successful response, or null. Timeouts and connection errors
    /// count as failed tries. With attempts 40 there are at most 39 sleeps of 500 ms, and with
    /// attempts 1 there is one try and no sleep.
    /// </summary>
    private static string? Answer(string url, int attempts)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var response = Http.GetAsync(url).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode) return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
            }
            if (attempt >= attempts) return null;
            Thread.Sleep(500);
        }
    }

    private static void CopyDirectory(string source, string target)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // The relative path is cut after the source folder and its separator. For source
            // C:\pkg\gateway, the file C:\pkg\gateway\wwwroot\a.js becomes wwwroot\a.js under the
            // target.
            var destination = Path.Combine(target, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Works depth-first: files first, then subfolders, then the folder itself only if it ended up
    /// empty. Keep entries must match full paths exactly.
    /// </summary>
    private static void DeleteExcept(string directory, string[] keep)
    {
        foreach (var file in Directory.GetFiles(directory).Where(file => !keep.Contains(file))) File.Delete(file);
        foreach (var child in Directory.GetDirectories(directory)) DeleteExcept(child, keep);
        if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes inner quotes with a backslash. For example,
    /// C:\a "b" becomes "C:\a \"b\"".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Returns the trimmed string at key, or "" when the key is missing, null or not a string.
    /// </summary>
    private static string Text(JsonObject value, string key) =>
        value[key] is JsonValue item && item.TryGetValue<string>(out var text) ? text.Trim() : "";
}
