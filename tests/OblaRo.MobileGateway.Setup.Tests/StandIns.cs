/*
 * Runs the Setup tests against the local stub servers, as one shared xUnit collection fixture. The
 * constructor finds the stubs folder, puts it first on PATH and queues the installation codes from
 * the Supabase stub's data. It then starts each Python stub and waits for its port before going
 * on. Dispose uninstalls again and stops the servers, and test parallelization is turned off
 * because every test shares these fixed ports and the process PATH.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaRo.MobileGateway.Setup.Tests;

// Starts the stand-ins of stubs/ for the Setup tests (Supabase and the Cloudflare API on the ports of App.config,
// Product Edge on its own), puts sc.exe on PATH, and leaves nothing installed at the end.
public sealed class StandIns : IDisposable
{
    private readonly List<Process> _servers = new();
    private readonly Queue<string> _installationCodes;
    public string Stubs { get; }

    public StandIns()
    {
        var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent!;
        Stubs = Path.Combine(root.FullName, "stubs");
        // Prepending means a program in stubs is found before any system program of the same name.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        _installationCodes = new Queue<string>(JsonNode.Parse(File.ReadAllText(Path.Combine(Stubs, "supabase", "data.json")))!["installationCodes"]!
            .AsArray().Select(code => code!["code"]!.GetValue<string>()));
        Start("supabase", 54329);
        Start("cloudflare-api", 8789);
        Start("product-edge", 47831);
        // Uninstalling before any test runs keeps earlier leftovers from changing the results.
        new InstallerEngine().Uninstall(true, null);
    }

    /// <summary>
    /// Each call hands out the next unused code from data.json; Queue.Dequeue throws once every
    /// code has been used.
    /// </summary>
    public string NextInstallationCode() => _installationCodes.Dequeue();

    private void Start(string stub, int port)
    {
        _servers.Add(Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, stub, "server.py")}\" {port}") { UseShellExecute = false })!);
        // Polls the port every 200 ms until a TCP connection succeeds. After attempt 100 (about 20
        // seconds) the filter turns false and the SocketException escapes the constructor.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    public void Dispose()
    {
        new InstallerEngine().Uninstall(true, null);
        foreach (var server in _servers)
        {
            if (!server.HasExited) server.Kill();
        }
    }
}

[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandIns>;
