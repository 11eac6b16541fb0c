/*
 * Turns file names and the stock folder into indices in a Windows Forms ImageList, using the icons
 * Windows itself shows. Map and Bestand check a per-instance cache first; on a miss they ask the
 * shell for an index into the system image list. Add then copies that icon out of the extra-large
 * system image list, scales it to this instance's size, appends it and caches the new index, or
 * -1. The system image-list handle is static, so all instances share it. Type asks the shell for a
 * type name on every call, without caching.
 */
using System.Runtime.InteropServices;

namespace Zip;

/// <summary>
/// Krijgt het echte pictogram van een bestandstype uit de Windows-systeem-imagelijst
/// (SHGetFileInfo) — nooit een eigen voorstelling of approximatie. Alleen namen
/// en extensies worden naar de shell gestuurd; er wordt niets aan bestanden
/// geopend of gewijzigd.
/// Pictogrammen komen in 32 bpp; Windows 7+.
/// </summary>
public sealed class ShellIcons
{
#pragma warning disable SYSLIB1054
    [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);
    [DllImport("shell32.dll", EntryPoint = "SHGetStockIconInfo")]
    private static extern int SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO psii);
    [DllImport("shell32.dll", EntryPoint = "SHGetImageList")]
    private static extern int SHGetImageList(int iImageList, ref Guid riid, out IntPtr ppv);
    [DllImport("comctl32.dll", EntryPoint = "ImageList_GetIcon")]
    private static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, int flags);
    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr hIcon);
#pragma warning restore SYSLIB1054
    private const uint SHGFI_SYSICONINDEX = 0x4000, SHGFI_USEFILEATTRIBUTES = 0x10, SHGFI_TYPENAME = 0x400;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint SHGSI_SYSICONINDEX = 0x4000;
    private const int SHIL_EXTRALARGE = 2;
    private const int ILD_TRANSPARENT = 0x01;
    private const uint SIID_FOLDER = 3;
    /// <summary>
    /// Edge length in pixels for both the ImageList and each scaled bitmap.
    /// </summary>
    private readonly int _size;
    /// <summary>
    /// Fetched on the first Add that finds it zero, then reused by every instance.
    /// </summary>
    private static IntPtr _bigList;
    /// <summary>
    /// Field order and the fixed 260 and 80 character buffers must match the native layout, or
    /// marshalling reads the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHSTOCKICONINFO
    {
        public uint cbSize;
        public IntPtr hIcon;
        public int iSysImageIndex;
        public int iIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;
    }
    public ImageList Images { get; } = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
    /// <summary>
    /// Case-insensitive, so "a.TXT" and "b.txt" share one entry. Failures are stored as -1, so the
    /// shell is not asked again for them.
    /// </summary>
    private readonly Dictionary<string, int> _cache = new(StringComparer.OrdinalIgnoreCase);
    public ShellIcons(int size)
    {
        _size = size;
        Images.ImageSize = new Size(size, size);
    }
    /// <summary>De map-icoon (onafhankelijk van het mapnaam).</summary>
    public int Map() => Stock("map", SIID_FOLDER);
    /// <summary>Het icoon bij een bestandsnaam, op extensie aan de shell gevraagd.</summary>
    public int Bestand(string naam)
    {
        // A name without an extension gives "", so all such names share the key "ext:" and the
        // shell is asked about plain "x". For example, "Readme.TXT" gives the key "ext:.TXT" and
        // the query "x.TXT".
        string ext = Path.GetExtension(naam);
        string key = "ext:" + ext;
        if (_cache.TryGetValue(key, out int ix)) return ix;
        var info = new SHFILEINFO();
        // With USEFILEATTRIBUTES the shell judges only the name and attribute, so the dummy "x"
        // name never has to exist on disk.
        SHGetFileInfo("x" + ext, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info),
            SHGFI_USEFILEATTRIBUTES | SHGFI_SYSICONINDEX);
        return Add(key, info.iIcon);
    }
    /// <summary>De "Type"-kolom van de shell (zelfde woordenschat als Verkenner).</summary>
    public static string Type(string naam)
    {
        var info = new SHFILEINFO();
        SHGetFileInfo("x" + Path.GetExtension(naam), FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info),
            SHGFI_USEFILEATTRIBUTES | SHGFI_TYPENAME);
        return info.szTypeName ?? "";
    }
    private int Stock(string key, uint id)
    {
        if (_cache.TryGetValue(key, out int ix)) return ix;
        // cbSize must be filled in before the call, or the shell rejects the structure.
        var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
        SHGetStockIconInfo(id, SHGSI_SYSICONINDEX, ref info);
        return Add(key, info.iSysImageIndex);
    }
    /// <summary>
    /// Het systeem-pictogram bij een systeem-imagelijst-index in 32 bpp (met
    /// transparantie) in de lijst; -1 als de shell niets gaf.
    /// </summary>
    private int Add(string key, int sysIndex)
    {
        int ix = -1;
        if (_bigList == IntPtr.Zero)
        {
            var iid = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"); // IID_IImageList
            SHGetImageList(SHIL_EXTRALARGE, ref iid, out _bigList);
        }
        // A missing list or a negative index skips the lookup, and Add then caches -1.
        var handle = _bigList != IntPtr.Zero && sysIndex >= 0
            ? ImageList_GetIcon(_bigList, sysIndex, ILD_TRANSPARENT)
            : IntPtr.Zero;
        if (handle != IntPtr.Zero)
        {
            // The extra-large icon is drawn down to _size with bicubic filtering. The ImageList
            // keeps the small bitmap, so only the icon and the big bitmap are disposed.
            using (var icon = Icon.FromHandle(handle))
            using (var big = icon.ToBitmap())
            {
                var small = new Bitmap(_size, _size);
                using (var g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(big, new Rectangle(0, 0, _size, _size));
                }
                Images.Images.Add(small);
            }
            // Icon.FromHandle does not take ownership of the handle, so it has to be destroyed
            // here.
            DestroyIcon(handle);
            // Images are only appended, so the new image is the last one.
            ix = Images.Images.Count - 1;
        }
        _cache[key] = ix;
        return ix;
    }
}
