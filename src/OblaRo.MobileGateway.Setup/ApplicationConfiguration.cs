/*
 * Applies WinForms visual styles and GDI text rendering before any form is created.
 */
namespace OblaRo.MobileGateway.Setup;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
