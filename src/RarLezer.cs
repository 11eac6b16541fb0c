/*
 * Reads RAR archives through the native UnRAR API by way of P/Invoke, with archive headers and
 * open-data kept in unmanaged buffers at fixed offsets. Open builds an instance that opens the
 * archive with a callback and keeps the handle. Callers then loop: Volgende reads the next header
 * into the shared buffer, and Overslaan or Uitpakken acts on that entry. During extraction the
 * callback streams data into the current target, answers password requests and records a missing
 * volume. Fout uses that recorded state to turn library codes into exceptions.
 * HeeftVersleuteldeKoppen is a separate byte-level check that needs no DLL.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Zip;

/// <summary>
/// Leest rar-archieven met UnRAR64.dll, ook archieven waarvan de bestandsnamen versleuteld zijn (`rar -hp`);
/// SharpCompress kan alleen archieven openen waarvan de koppen onversleuteld zijn.
/// Uitgepakte inhoud komt binnen via de callback (UCM_PROCESSDATA) en wordt naar een stream geschreven.
/// </summary>
internal sealed class RarLezer : IDisposable
{
    const string Dll = "UnRAR64.dll";
    const int OmList = 0, OmExtract = 1;
    const int Skip = 0, Test = 1;
    const uint UcmChangeVolume = 0, UcmProcessData = 1, UcmNeedPassword = 2, UcmChangeVolumeW = 3,
               UcmNeedPasswordW = 4, UcmLargeDict = 5;
    const int ErarEndArchive = 10, ErarNoMemory = 11, ErarBadData = 12, ErarBadArchive = 13,
              ErarUnknownFormat = 14, ErarEOpen = 15, ErarMissingPassword = 22, ErarBadPassword = 24,
              ErarLargeDict = 25;

    // RARHeaderDataEx: grootte en posities van de gebruikte velden
    const int KopGrootte = 10244;
    const int PosNaamW = 4096, PosVlaggen = 6144, PosIngepakt = 6148, PosGrootte = 6156, PosDosTijd = 6172,
              PosRedir = 6248, PosMtime = 6268;

    const uint RhdfEncrypted = 0x04, RhdfSolid = 0x10, RhdfDirectory = 0x20;

    /// <summary>
    /// h is the archive handle that every native call uses, and kop is one header buffer that each
    /// Volgende call overwrites, so a header's fields must be read before the next call.
    /// </summary>
    readonly nint h, kop;
    /// <summary>
    /// Held in a field so the delegate stays reachable while the native library keeps the function
    /// pointer made from it; a collected delegate would leave that pointer invalid.
    /// </summary>
    readonly Terugroep terug;
    readonly string? wachtwoord;
    /// <summary>
    /// doel is non-null only inside Uitpakken, fout holds the first exception raised in the
    /// callback, and the two flags are set by the callback and read later by Fout.
    /// </summary>
    Stream? doel;
    Exception? fout;
    bool deelOntbreekt, wachtwoordGevraagd;

    public bool KoppenVersleuteld { get; }
    public bool Solide { get; }

    [DllImport(Dll)] static extern nint RAROpenArchiveEx(nint data);
    [DllImport(Dll)] static extern int RARCloseArchive(nint h);
    [DllImport(Dll)] static extern int RARReadHeaderEx(nint h, nint kop);
    [DllImport(Dll, CharSet = CharSet.Unicode)]
    static extern int RARProcessFileW(nint h, int handeling, string? map, string? naam);
    [DllImport(Dll)] static extern int RARGetDllVersion();

    public static string Versie()
    {
        try { return $"UnRAR.dll (API {RARGetDllVersion()})"; } catch { return "UnRAR.dll ontbreekt"; }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int Terugroep(uint bericht, nint gebruiker, nint p1, nint p2);

    unsafe RarLezer(string bestand, string? wachtwoord, int modus)
    {
        this.wachtwoord = wachtwoord;
        terug = Terug;

        nint d = Marshal.AllocHGlobal(176);        // RAROpenArchiveDataEx
        nint naam = Marshal.StringToHGlobalUni(bestand);
        try
        {
            // Zeroing the 176 bytes leaves every field that is not written below at zero.
            new Span<byte>((void*)d, 176).Clear();
            Marshal.WriteIntPtr(d, 8, naam);       // .ArcNameW
            Marshal.WriteInt32(d, 16, modus);      // .OpenMode
            Marshal.WriteIntPtr(d, 48, Marshal.GetFunctionPointerForDelegate(terug)); // .Callback

            h = RAROpenArchiveEx(d);
            int code = Marshal.ReadInt32(d, 20);   // .OpenResult
            uint flags = (uint)Marshal.ReadInt32(d, 44);

            KoppenVersleuteld = (flags & 0x80) != 0;
            Solide = (flags & 0x08) != 0;

            // A null handle with OpenResult 0 still counts as a failure and is reported as
            // ErarBadArchive.
            if (h == 0)
                throw Fout(code == 0 ? ErarBadArchive : code, "openen");
        }
        finally
        {
            // Both buffers are freed whether or not the open succeeded.
            Marshal.FreeHGlobal(naam);
            Marshal.FreeHGlobal(d);
        }

        // Allocated only after a successful open, so a failed constructor leaves nothing for
        // Dispose to free.
        kop = Marshal.AllocHGlobal(KopGrootte);
    }

    /// <summary>Gooit <see cref="NietOndersteundException"/> als UnRAR64.dll ontbreekt.</summary>
    public static RarLezer Open(string bestand, string? wachtwoord, bool uitpakken = false)
    {
        try { return new RarLezer(bestand, wachtwoord, uitpakken ? OmExtract : OmList); }
        catch (DllNotFoundException)
        {
            throw new NietOndersteundException("UnRAR.dll ontbreekt bij Zip; daarmee opent Zip rar-archieven " +
                "met versleutelde bestandsnamen. Installeer Zip opnieuw.");
        }
    }

    /// <summary>
    /// Called from inside the native calls, where a return of 1 continues, -1 aborts and 0 is the
    /// answer for messages not handled here; exceptions must not escape into native code, so they
    /// are caught below.
    /// </summary>
    unsafe int Terug(uint bericht, nint gebruiker, nint p1, nint p2)
    {
        try
        {
            switch (bericht)
            {
            case UcmNeedPasswordW:
                wachtwoordGevraagd = true;
                if (wachtwoord == null) return -1;
                // p2 is the buffer size in characters and the terminating NUL counts, so "abc"
                // needs 4; a password that does not fit aborts instead of being truncated.
                int bufGrootte = (int)p2;
                char[] buf = (wachtwoord + "\0").ToCharArray();
                if (buf.Length > bufGrootte) return -1;
                Marshal.Copy(buf, 0, p1, buf.Length);
                return 1;
            case UcmNeedPassword:
                wachtwoordGevraagd = true;
                return -1;
            case UcmProcessData:
                // Chunks that arrive while no target is set are acknowledged and dropped.
                if (doel != null)
                    doel.Write(new ReadOnlySpan<byte>((void*)p1, (int)p2));
                return 1;
            case UcmChangeVolumeW:
            case UcmChangeVolume:
                if ((int)p2 == 0)               // volgend deel niet gevonden
                {
                    deelOntbreekt = true;
                    return -1;
                }
                return 1;
            case UcmLargeDict:
                return 1;                       // groot woordenboek toestaan
            default:
                return 0;
            }
        }
        catch (Exception e)
        {
            // Only the first exception is kept; Uitpakken rethrows it after the native call
            // returns.
            fout ??= e;
            return -1;      // afbreken
        }
    }

    public unsafe Kop? Volgende()
    {
        // Cleared first so a field the library leaves unwritten reads as zero and not as data from
        // the previous entry.
        new Span<byte>((void*)kop, KopGrootte).Clear();
        int code = RARReadHeaderEx(h, kop);
        if (code == ErarEndArchive) return null;
        if (code != 0) throw Fout(code, "lezen");

        string naam = Marshal.PtrToStringUni(kop + PosNaamW) ?? "";
        uint vlaggen = (uint)Marshal.ReadInt32(kop, PosVlaggen);
        // Each 64-bit value is built from two 32-bit halves with the low half treated as unsigned,
        // so low 0xFFFFFFFF and high 1 give 8589934591.
        long ingepakt = (uint)Marshal.ReadInt32(kop, PosIngepakt) | (long)(uint)Marshal.ReadInt32(kop, PosIngepakt + 4) << 32;
        long grootte = (uint)Marshal.ReadInt32(kop, PosGrootte) | (long)(uint)Marshal.ReadInt32(kop, PosGrootte + 4) << 32;
        long mtime = (uint)Marshal.ReadInt32(kop, PosMtime) | (long)(uint)Marshal.ReadInt32(kop, PosMtime + 4) << 32;
                                                // 100ns sinds 1601; anders DOS-tijd
        DateTime? tijd = null;
        // A zero mtime falls back to the packed DOS time, and an out-of-range value from either
        // source leaves tijd null.
        if (mtime > 0)
        {
            try { tijd = DateTime.FromFileTime(mtime); } catch { }
        }
        else
        {
            uint dos = (uint)Marshal.ReadInt32(kop, PosDosTijd);
            try
            {
                // DOS layout, from the high bits down: year minus 1980, month, day, hour, minute
                // and seconds divided by two; a value with month 0 throws and is ignored.
                tijd = new DateTime((int)(dos >> 25) + 1980, (int)(dos >> 21) & 15, (int)(dos >> 16) & 31,
                                    (int)(dos >> 11) & 31, (int)(dos >> 5) & 63, ((int)dos & 31) * 2);
            }
            catch { }
        }

        bool koppeling = Marshal.ReadInt32(kop, PosRedir) != 0;     // koppeling (redir-type gezet)
        bool map = (vlaggen & RhdfDirectory) != 0;
        // Sizes are forced to 0 for directories.
        return new Kop(naam, map, map ? 0 : grootte, map ? 0 : ingepakt, tijd, (vlaggen & RhdfEncrypted) != 0, koppeling);
    }

    public void Overslaan()
    {
        doel = null;
        int code = RARProcessFileW(h, Skip, null, null);
        if (code != 0) throw Fout(code, "overslaan");
    }

    public void Uitpakken(Stream doel)
    {
        this.doel = doel;
        fout = null;
        try
        {
            // Test mode makes the library decompress without writing files, so the content only
            // reaches doel through the callback.
            int code = RARProcessFileW(h, Test, null, null);   // Test: de inhoud komt binnen via UCM_PROCESSDATA
            // An exception from the callback, such as a failed write to doel, takes priority over
            // the return code and is rethrown with its original stack trace.
            if (fout != null) ExceptionDispatchInfo.Capture(fout).Throw();
            if (code != 0) throw Fout(code, "uitpakken");
        }
        finally { this.doel = null; }
    }

    /// <summary>
    /// Arms are tested in order: password codes first, then bad data or a bad archive that is read
    /// as a wrong password when one was given and requested or the headers are encrypted, then any
    /// code while a volume is missing, then the remaining codes.
    /// </summary>
    Exception Fout(int code, string wat) => code switch
    {
        ErarMissingPassword => new WachtwoordNodigException(false),
        ErarBadPassword => new WachtwoordNodigException(true),
        ErarBadData or ErarBadArchive when wachtwoord != null && (wachtwoordGevraagd || KoppenVersleuteld) =>
            new WachtwoordNodigException(true),
        _ when deelOntbreekt => new NietOndersteundException("Een deel van het archief ontbreekt. Zet alle delen in dezelfde map."),
        ErarBadData => new InvalidDataException("Het archief is beschadigd (controlegetal klopt niet)."),
        ErarBadArchive or ErarUnknownFormat => new InvalidDataException("Dit is geen rar-archief, of het is beschadigd."),
        ErarEOpen => new IOException("Het archief kan niet geopend worden."),
        ErarNoMemory => new OutOfMemoryException("Niet genoeg geheugen om dit rar-archief uit te pakken."),
        ErarLargeDict => new NietOndersteundException("Dit rar-archief heeft een woordenboek dat te groot is voor deze pc."),
        _ => new IOException($"UnRAR gaf fout {code} bij {wat}."),
    };

    public void Dispose()
    {
        // The handle is closed only if the open produced one; kop is freed in every case.
        if (h != 0) RARCloseArchive(h);
        Marshal.FreeHGlobal(kop);
    }

    /// <summary>
    /// Controleert aan de eerste bytes of de koppen van het archief versleuteld zijn met `rar -hp`:
    /// bij RAR 5 is de eerste kop na de handtekening een versleutelingskop, bij RAR 2.9–4 staat de vlag in de hoofdkop.
    /// Gooit geen uitzondering; bij een onbekend formaat of een leesfout is de uitkomst false.
    /// </summary>
    public static bool HeeftVersleuteldeKoppen(string bestand)
    {
        try
        {
            using FileStream s = File.OpenRead(bestand);
            byte[] b = new byte[32];
            int n = s.Read(b, 0, b.Length);
            byte[] r50 = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00 }, r47 = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 };
            if (n >= 16 && b.AsSpan(0, 8).SequenceEqual(r50))
            {
                // In the RAR 5 layout the 8-byte signature is followed by a 4-byte CRC32, so the
                // header-size vint starts at index 12 and the header-type vint follows it.
                int i = 12; LeesVint(b, ref i);                        // na de CRC32: kopgrootte
                return LeesVint(b, ref i) == 4;                        // koptype 4 = versleutelingskop
            }
            if (n >= 14 && b.AsSpan(0, 7).SequenceEqual(r47))
                return b[9] == 0x73 && (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(10)) & 0x80) != 0;
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads a little-endian varint of 7 bits per byte, where a set high bit means another byte
    /// follows; 0x85 0x01 gives 5 + (1 &lt;&lt; 7) = 133. It stops at the end of the array and
    /// returns what it has gathered so far.
    /// </summary>
    internal static long LeesVint(byte[] b, ref int i)
    {
        long uit = 0;
        int bit = 0;
        while (i < b.Length)
        {
            byte hulp = b[i++];
            uit |= (long)(hulp & 0x7F) << bit;
            if ((hulp & 0x80) == 0) break;
            bit += 7;
        }
        return uit;
    }

    public sealed record Kop(string Pad, bool IsMap, long Grootte, long Ingepakt, DateTime? Tijd, bool Versleuteld,
                             bool Koppeling);
}
