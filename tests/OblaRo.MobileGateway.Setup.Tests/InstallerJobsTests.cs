/*
 * Exercises InstallerEngine end to end on the real machine, creating and deleting the actual
 * Windows services and the folder under common application data. The tests also read back the
 * protected token and appsettings.json. Installation codes come from the collection fixture
 * injected through the primary constructor. Tests needing an installation call EnsureInstalled,
 * and the others start from a full Uninstall, so each one works in any order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace OblaRo.MobileGateway.Setup.Tests;

[Collection("stand-ins")]
public sealed class InstallerJobsTests(StandIns standIns)
{
    private static readonly string InstallDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaRo Mobile Gateway");
    private static readonly string TokenFile = Path.Combine(InstallDirectory, "tunnel-token.protected");
    private readonly InstallerEngine _engine = new();

    /// <summary>
    /// Keeps every progress report in arrival order so a test can check the percent sequence.
    /// </summary>
    private sealed class Recorder : IProgress<InstallProgress>
    {
        public List<InstallProgress> Reports { get; } = new();
        public void Report(InstallProgress value) => Reports.Add(value);
    }

    private void EnsureInstalled()
    {
        // Installs with a fresh code only when the installed setup copy is missing, so an existing
        // install is reused.
        if (!InstallerEngine.IsInstalled) _engine.InstallAutomatic(standIns.NextInstallationCode(), "", "", null);
    }

    private static JsonNode DeviceAccess() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(InstallDirectory, "gateway", "appsettings.json")))!["DeviceAccess"]!;

    private static string TunnelToken() =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), null, DataProtectionScope.LocalMachine));

    /// <summary>
    /// Calls setup's entry point with a single argument and treats its return value as the exit
    /// code.
    /// </summary>
    private static int RunSetup(string argument) =>
        (int)typeof(InstallerEngine).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { argument } })!;

    [Fact]
    public void InstallWithACodeProvisionsStartsBothServicesAndChecksThem()
    {
        _engine.Uninstall(true, null);
        var code = standIns.NextInstallationCode();
        var progress = new Recorder();

        var status = _engine.InstallAutomatic(code, "", "", progress).Status;

        Assert.True(status.ServiceRunning && status.GatewayResponding && status.ProductEdgeReady);
        Assert.True(status.TunnelRunning && status.TunnelConnected);
        Assert.True(status.DeviceAccessEnabled && status.DeviceAccessConfigured);
        Assert.Equal("shop.example.com", status.PublicAddress);
        // The hostname does not answer from the test machine, so Ready stays false even though
        // every service check passes.
        Assert.False(status.PublicAddressReachable);
        Assert.Equal("stand-in-gateway-secret-0123456789abcdef", DeviceAccess()["GatewaySecret"]!.GetValue<string>());
        // The token file must not contain the decrypted token as plain text.
        Assert.DoesNotContain(TunnelToken(), Encoding.UTF8.GetString(File.ReadAllBytes(TokenFile)));
        // Percents must already be in ascending order across the install and verify phases.
        Assert.Equal(progress.Reports.Select(report => report.Percent).OrderBy(percent => percent), progress.Reports.Select(report => report.Percent));
        Assert.Equal(100, progress.Reports.Last().Percent);
        // A code works once. The second redemption fails with the server's own message.
        var used = Assert.Throws<InvalidOperationException>(() => _engine.InstallAutomatic(code, "", "", null));
        Assert.Equal("The installation code is invalid or has already been used.", used.Message);
    }

    [Fact]
    public void UpdateWithABlankCodeKeepsTheTunnelAndTakesTheFilledFields()
    {
        EnsureInstalled();
        var token = TunnelToken();

        // A blank code reuses the stored token while the filled hostname and secret replace the
        // saved values.
        var status = _engine.InstallAutomatic("", "pos.example.com", "replaced-gateway-secret-0123456789abcd", null).Status;

        Assert.Equal(token, TunnelToken());
        Assert.Equal("pos.example.com", InstallerEngine.ReadConfiguredHostname());
        Assert.Equal("replaced-gateway-secret-0123456789abcd", DeviceAccess()["GatewaySecret"]!.GetValue<string>());
        Assert.True(status.ServiceRunning && status.TunnelConnected);
    }

    [Fact]
    public void CheckStatusReadsTheRealServicesAndAddresses()
    {
        EnsureInstalled();
        var running = new InstallerEngine().VerifyStatus(null);
        // Stops only the tunnel through Sc and restarts it afterwards, leaving the gateway
        // running.
        InstallerEngine.Sc("stop", "OblaRoMobileGatewayTunnel");
        var tunnelStopped = new InstallerEngine().VerifyStatus(null);
        InstallerEngine.Sc("start", "OblaRoMobileGatewayTunnel");

        Assert.True(running.ServiceRunning && running.GatewayResponding && running.ProductEdgeReady && running.TunnelConnected);
        Assert.Equal(InstallerEngine.ReadConfiguredHostname(), running.PublicAddress);
        Assert.False(tunnelStopped.TunnelRunning || tunnelStopped.TunnelConnected || tunnelStopped.Ready);
        // The gateway keeps answering while the tunnel is down.
        Assert.True(tunnelStopped.GatewayResponding);
    }

    [Fact]
    public void InstallFromClipboardRedeemsTheCopiedCode()
    {
        _engine.Uninstall(true, null);
        System.Windows.Forms.Clipboard.SetText(standIns.NextInstallationCode());

        Assert.Equal(0, RunSetup("--install-from-clipboard"));
        Assert.True(InstallerEngine.IsInstalled);
        Assert.Equal("shop.example.com", InstallerEngine.ReadConfiguredHostname());
    }

    [Fact]
    public void SilentUpdateReusesTheStoredTokenAndSettings()
    {
        EnsureInstalled();
        var token = TunnelToken();
        var hostname = InstallerEngine.ReadConfiguredHostname();
        // The gateway is stopped first so the assertion shows that --update starts it again.
        InstallerEngine.Sc("stop", "OblaRoMobileGateway");

        Assert.Equal(0, RunSetup("--update"));
        Assert.Equal(token, TunnelToken());
        Assert.Equal(hostname, InstallerEngine.ReadConfiguredHostname());
        Assert.True(new InstallerEngine().VerifyStatus(null).ServiceRunning);
    }

    [Fact]
    public void UninstallRemovesServicesAndFilesAndTheTokenOnlyWhenAsked()
    {
        EnsureInstalled();

        _engine.Uninstall(false, null);
        Assert.False(InstallerEngine.IsInstalled);
        // After RemoveService deleted them, a query of either service name fails.
        Assert.Contains("FAILED 1060", InstallerEngine.Sc("query", "OblaRoMobileGateway").Output);
        Assert.Contains("FAILED 1060", InstallerEngine.Sc("query", "OblaRoMobileGatewayTunnel").Output);
        // Only the two kept files remain, and the installed setup copy is gone.
        Assert.Equal(new[] { "appsettings.json", "tunnel-token.protected" },
            Directory.GetFiles(InstallDirectory, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(name => name));

        // A blank code succeeds because the kept token and settings are reused.
        _engine.Install("");
        Assert.True(InstallerEngine.IsInstalled);
        Assert.False(InstallerEngine.IsRunningFromInstallDirectory());

        _engine.Uninstall(true, null);
        Assert.False(Directory.Exists(InstallDirectory));
        // With everything removed, a blank-code install has no token and asks for an installation
        // code.
        Assert.Contains("Enter the one-time installation code", Assert.Throws<InvalidOperationException>(() => _engine.Install("")).Message);
    }
}
