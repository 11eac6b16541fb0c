/*
 * Builds the right-click context menu that Explorer would show for the given files and writes its
 * item tree to a text file, optionally running one item from it. Run turns each path into a shell
 * ID list, binds to the first path's parent folder, and asks that folder for an IContextMenu over
 * all items, which then fills a popup menu. A nested walk logs the top level plus the contents of
 * the submenu titled Zip and every menu below it, and records the command ID of a leaf whose text
 * equals doe. That ID is turned back into a verb offset and passed to InvokeCommand. Failures
 * become a FOUT line in the log instead of an exception, and the log is written after the try
 * block whether or not it succeeded.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace Zip;

/// Werkpaardtest van het WINDOWS-RECHTERKLIKMENU, bovenop de Shell.
/// Opent dezelfde menu's als Verkenner, zodat ik kan zien wat het doet.
///   uitvoer = tekstbestand voor het logboek
///   doe     = menutekst die echt uitgevoerd moet worden (null = alleen opvragen + tonen)
static class MenuProef
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHParseDisplayName(string name, nint bc,
        out nint pidl, uint sfgaoIn, out uint sfgaoOut);

    [DllImport("shell32.dll")]
    static extern int SHBindToParent(nint pidl, ref Guid riid,
        out nint ppv, out nint ppidlLast);

    [DllImport("shell32.dll")]
    static extern nint ILFindLastID(nint pidl);

    [DllImport("user32.dll")]
    static extern nint CreatePopupMenu();

    [DllImport("user32.dll")]
    static extern bool DestroyMenu(nint h);

    [DllImport("user32.dll")]
    static extern int GetMenuItemCount(nint h);

    [DllImport("user32.dll")]
    static extern uint GetMenuItemID(nint h, int pos);

    [DllImport("user32.dll")]
    static extern nint GetSubMenu(nint h, int pos);

    /// <summary>
    /// Used with the MF_BYPOSITION flag (0x400), so the item argument is a position, not a command
    /// ID.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetMenuString(nint h, uint item,
        StringBuilder s, int max, uint flags);

    /// paden = de geselecteerde bestanden (eerste pad = het "actieve" element)
    public static int Run(string uitvoer, string? doe, string[] paden)
    {
        // Collects the whole report; it is only written to disk at the end, so a crash inside the
        // try still leaves the earlier lines in it.
        var log = new StringBuilder();
        nint[] pidls = [];
        nint hMenu = 0;
        try
        {
            // pidl's voor elk pad
            pidls = new nint[paden.Length];
            for (int i = 0; i < paden.Length; i++)
            {
                // Each returned ID list is owned by this method and freed at the end, also when a
                // failing path stops the whole run through Check.
                Check(SHParseDisplayName(Path.GetFullPath(paden[i]), 0,
                    out pidls[i], 0, out _), "pad " + paden[i]);
            }

            // IShellFolder bij de bovenliggende map, pidl's relatief eraan
            var guid = typeof(IShellFolder).GUID;
            // Only the first path picks the folder, so all paths must live in that same folder for
            // the relative IDs below to be valid. An empty path array throws here and ends up as a
            // FOUT line.
            Check(SHBindToParent(pidls[0], ref guid,
                out nint mapPtr, out _), "map");
            var map = (IShellFolder)Marshal.GetObjectForIUnknown(mapPtr);
            // The wrapper holds its own reference, so the raw pointer's is given back.
            Marshal.Release(mapPtr);

            // ILFindLastID points inside the full ID lists, so these need no freeing of their own.
            var relatief = pidls.Select(p => ILFindLastID(p)).ToArray();
            var cmGuid = typeof(IContextMenu).GUID;
            Check(map.GetUIObjectOf(0, (uint)relatief.Length, relatief,
                ref cmGuid, 0, out nint cmPtr), "menu");
            var contextMenu = (IContextMenu)Marshal.GetObjectForIUnknown(cmPtr);
            Marshal.Release(cmPtr);

            hMenu = CreatePopupMenu();
            // Command IDs are handed out from 1 up to 0x7FFF; the later invoke relies on this
            // first value of 1.
            Check(contextMenu.QueryContextMenu(hMenu, 0, 1, 0x7FFF, 0), "opvragen");

            var cm3 = contextMenu as IContextMenu3;
            uint? gevonden = null;

            void Loop(nint hm, int diepte)
            {
                // Sending WM_INITMENUPOPUP lets handlers that fill their submenus lazily add their
                // items before the count is read; handlers without IContextMenu3 are read as they
                // are.
                cm3?.HandleMenuMsg2(WM_INITMENUPOPUP, hm, 0, out _);
                int n = GetMenuItemCount(hm);
                for (int i = 0; i < n; i++)
                {
                    var naam = new StringBuilder(256);
                    GetMenuString(hm, (uint)i, naam, naam.Capacity, 0x400);
                    uint id = GetMenuItemID(hm, i);
                    nint sub = GetSubMenu(hm, i);
                    string tekst = naam.ToString().Replace("&", "");
                    // Skips separators, which have no text and no submenu, but keeps textless
                    // submenus.
                    if (tekst == "" && sub == 0) continue;
                    log.AppendLine(new string(' ', diepte * 2) + tekst
                        + (sub != 0 ? " >" : ""));
                    // Only matches below the top level, so a top-level item with the same text is
                    // never run; with duplicate texts the last match wins.
                    if (doe != null && tekst == doe && sub == 0 && diepte > 0)
                        gevonden = id;
                    // At depth 0 only the Zip submenu is opened; inside it every nested submenu is
                    // walked.
                    if (sub != 0 && (tekst == "Zip" || diepte > 0))
                        Loop(sub, diepte + 1);
                }
            }

            Loop(hMenu, 0);

            if (doe != null)
            {
                if (gevonden == null)
                {
                    log.AppendLine($"NIET GEVONDEN: {doe}");
                }
                else
                {
                    // The verb is the offset from idCmdFirst: an item with ID 5 becomes verb 4.
                    // nShow 1 asks for a normal window.
                    var ci = new CMINVOKECOMMANDINFOEX
                    {
                        cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
                        lpVerb = (nint)(gevonden.Value - 1),
                        lpVerbW = (nint)(gevonden.Value - 1),
                        nShow = 1,
                        fMask = CMF_UNICODE,
                    };
                    // The HRESULT is only logged, not checked, so a failing command does not raise
                    // FOUT.
                    int hr = contextMenu.InvokeCommand(ref ci);
                    log.AppendLine($"uitgevoerd: {doe} (0x{hr:X8})");
                }
            }
        }
        catch (Exception ex) { log.AppendLine("FOUT " + ex.Message); }
        finally
        {
            if (hMenu != 0) DestroyMenu(hMenu);
            foreach (var pidl in pidls) Marshal.FreeCoTaskMem(pidl);
        }
        // The return value is always 0; success or failure can only be read from this file.
        File.WriteAllText(uitvoer, log.ToString());
        return 0;
    }

    /// <summary>
    /// Turns a negative HRESULT into an exception labelled with the step, for example hr -1 at
    /// "map" gives "map: 0xFFFFFFFF".
    /// </summary>
    static void Check(int hr, string wat)
    {
        if (hr < 0) throw new Exception($"{wat}: 0x{hr:X8}");
    }

    // === COM-definities ===
    const int WM_INITMENUPOPUP = 0x0117;
    const int CMF_UNICODE = 0x00004000;

    /// <summary>
    /// Field order and types follow the native layout, so cbSize from Marshal.SizeOf tells the
    /// handler which fields are present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CMINVOKECOMMANDINFOEX
    {
        public int cbSize, fMask;
        public nint hwnd, lpVerb;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpParameters;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpDirectory;
        public int nShow, dwHotKey;
        public nint hIcon;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpTitle;
        public nint lpVerbW;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpParametersW;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpDirectoryW;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpTitleW;
        public POINT ptInvoke;
    }
    struct POINT { public int X, Y; }

    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(nint hmenu, uint indexMenu,
            uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);
        [PreserveSig] int GetCommandString(nuint idcmd, uint uflags,
            nint reserved, StringBuilder name, uint cch);
    }

    /// <summary>
    /// C# COM interfaces cannot inherit their vtable, so the IContextMenu methods are repeated
    /// first to keep HandleMenuMsg2 in the right slot.
    /// </summary>
    [ComImport, Guid("BCFCE0A0-EC17-11d0-8D10-00A0C90F2719"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu3
    {
        [PreserveSig] int QueryContextMenu(nint hmenu, uint indexMenu,
            uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);
        [PreserveSig] int GetCommandString(nuint idcmd, uint uflags,
            nint reserved, StringBuilder name, uint cch);
        [PreserveSig] int HandleMenuMsg(uint uMsg, nint wParam, nint lParam);
        [PreserveSig] int HandleMenuMsg2(uint uMsg, nint wParam, nint lParam,
            out nint result);
    }

    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellFolder
    {
        /// <summary>
        /// Placeholders that only reserve vtable slots, so GetUIObjectOf lands at its native
        /// position; calling them is not supported.
        /// </summary>
        void ParseDisplayName(); void EnumObjects(); void BindToObject();
        void BindToStorage(); void CompareIDs(); void CreateViewObject();
        void GetAttributesOf();
        [PreserveSig] int GetUIObjectOf(nint hwnd, uint cidl,
            [MarshalAs(UnmanagedType.LPArray)] nint[] apidl,
            ref Guid riid, nint rgfReserved, out nint ppv);
        void GetDisplayNameOf(); void SetNameOf();
    }
}
