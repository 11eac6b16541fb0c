/*
 * What the .NET 6 Windows Forms SDK generates for ApplicationConfiguration, written out for net48:
 * visual styles and GDI+ text rendering by default.
 */
namespace Zip;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
