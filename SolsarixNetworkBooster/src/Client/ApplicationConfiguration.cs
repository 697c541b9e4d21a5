/*
 * Sets process-wide WinForms visual styles, GDI+ text rendering defaults and system-aware DPI
 * scaling before any window is created.
 */
using System.Windows.Forms;

namespace Solsarix.Network.Booster.Client;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
