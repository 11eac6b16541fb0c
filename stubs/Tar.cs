/*
 * Stand-in for System.Formats.Tar, which is not served for net48: the few members that Archief
 * calls, handing on to SharpCompress's tar reader. Hard and symbolic links both come back as
 * SymbolicLink, since the reader only gives the link's target.
 */
using SharpCompress.Readers;

namespace System.Formats.Tar;

public enum TarEntryType { V7RegularFile, RegularFile, ContiguousFile, Directory, HardLink, SymbolicLink }

public sealed class TarEntry
{
    readonly IReader _lezer;
    Stream? _data;

    internal TarEntry(IReader lezer)
    {
        _lezer = lezer;
        var e = lezer.Entry;
        Name = e.Key ?? "";
        LinkName = e.LinkTarget ?? "";
        EntryType = e.IsDirectory ? TarEntryType.Directory
            : LinkName != "" ? TarEntryType.SymbolicLink : TarEntryType.RegularFile;
        Length = e.IsDirectory ? 0 : e.Size;
        var t = e.LastModifiedTime ?? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        ModificationTime = t.Kind == DateTimeKind.Local ? new DateTimeOffset(t) : new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc));
    }

    public string Name { get; }
    public string LinkName { get; }
    public TarEntryType EntryType { get; }
    public long Length { get; }
    public DateTimeOffset ModificationTime { get; }
    /// <summary>Geldig tot de volgende GetNextEntry.</summary>
    public Stream? DataStream => EntryType == TarEntryType.RegularFile ? _data ??= _lezer.OpenEntryStream() : null;
}

public sealed class TarReader : IDisposable
{
    readonly Stream? _kopie;
    readonly IReader _lezer;

    /// <summary>The reader cannot start on a stream that does not seek (it rewinds), so such a stream is copied to a temporary file first.</summary>
    public TarReader(Stream stream)
    {
        if (!stream.CanSeek)
        {
            _kopie = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose);
            stream.CopyTo(_kopie);
            _kopie.Position = 0;
        }
        _lezer = SharpCompress.Readers.Tar.TarReader.OpenReader(_kopie ?? stream, new ReaderOptions { LeaveStreamOpen = true });
    }

    public TarEntry? GetNextEntry(bool copyData) => _lezer.MoveToNextEntry() ? new TarEntry(_lezer) : null;

    public void Dispose() { _lezer.Dispose(); _kopie?.Dispose(); }
}
