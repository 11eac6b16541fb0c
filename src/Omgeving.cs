/*
 * What net48 or Mono's Windows Forms lack: Environment.ProcessPath, the path of the program's own
 * exe (under Mono the process is the mono binary, so the entry assembly's file is taken instead),
 * and the screen's DPI that the windows scale by.
 */
using System.Reflection;

namespace Zip;

static class Omgeving
{
    /// <summary>De dpi van het scherm; 96 waar die niet te vragen is.</summary>
    public static int Dpi { get; } = SchermDpi();

    static int SchermDpi()
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)g.DpiX; }
        catch { return 96; }
    }

    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
