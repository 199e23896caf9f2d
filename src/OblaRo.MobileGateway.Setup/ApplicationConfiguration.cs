using System.Text.Json;
using System.Text.Json.Nodes;

namespace OblaRo.MobileGateway.Setup;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
