/*
 * Locates the end record in the last bytes of the stream, follows the zip64 locator when one sits
 * just before it, and then parses as many central directory records as the end record counts into
 * ZipRegel objects in Regels. While reading it also works out _verschuiving, the number of bytes
 * prepended to the archive, and DataBegin adds it to every stored position. Bereik and
 * WachtwoordKlopt both rely on DataBegin to reach an entry's local header. WachtwoordKlopt checks
 * a password with ZipAes for AES entries, or with ZipCrypto plus a CRC of the unpacked data for
 * the old scheme.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text;

namespace Zip;

sealed class ZipInhoud
{
  // De inhoudsopgave van dit bestand: wat er in zit, de namen, en of er een
  // wachtwoord voor nodig is. Lezen we als maar eens, want daarna vinden we
  // elke regel zelf terug.
  static ZipInhoud()
  {
    // .NET only has a few encodings built in, so without this provider GetEncoding(437) in Lees
    // would throw.
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
  }

  // Het soort wachtwoordzetting waarmee dit bestand beschermd is; `null` als
  // het niet versleuteld is. AES wint van de oude, zwakke manier.
  public Versleuteling? Versleuteling =>
    Regels.Any(r => r.Versleuteld && r.Aes) ? Zip.Versleuteling.Aes256
    : Regels.Any(r => r.Versleuteld) ? Zip.Versleuteling.ZipCrypto
    : null;
  // Leest de inhoudsopgave van een open zipbestand.
  public static ZipInhoud Lees(Stream s)
  {
    ZipInhoud inhoud = new();
    long lengte = s.Length;
    // De inhoudsopgave staat ná alle bestanden, helemaal achteraan. We
    // zoeken het begin ervan, want dat weten we niet precies.
    int gezocht = (int)Math.Min(lengte, 65557);
    // The window is the 22-byte fixed end record plus the longest possible 65535-byte comment, so
    // the record must start inside it. A 100-byte file is read whole.
    byte[] staart = new byte[gezocht];
    s.Position = lengte - gezocht;
    s.ReadExactly(staart);
    int einde = -1;
    // The scan runs backwards from the last spot where a full 22-byte record fits, so the match
    // nearest the end of the file is taken.
    for (int i = gezocht - 22; i >= 0; i--)
      if (BinaryPrimitives.ReadUInt32LittleEndian(staart.AsSpan(i)) is 0x06054B50)
      { einde = i; break; }
    if (einde < 0)
      throw new InvalidDataException("Dit is geen zip, of hij is beschadigd.");
    // This turns the index in the buffer into an absolute position in the stream.
    long eind = lengte - gezocht + einde;
    Span<byte> eindkop = staart.AsSpan(einde);
    // Offsets 10, 12 and 16 of the end record hold the total entry count, the directory size and
    // its offset, in 16 and 32 bits.
    long aantal = BinaryPrimitives.ReadUInt16LittleEndian(eindkop[10..]);
    long grootte = BinaryPrimitives.ReadUInt32LittleEndian(eindkop[12..]);
    long begin = BinaryPrimitives.ReadUInt32LittleEndian(eindkop[16..]);
    // This stays -1 without a zip64 locator, and later decides which record marks the end of the
    // directory.
    long zip64Eind = -1;
    // Bij grote bestanden staan deze getallen niet in de inhoudsopgave zelf,
    // maar in een aanvulling: van de bestanden van méér dan vier gigabyte, dat
    // er steeds bij in kan komen.
    if (eind >= 20)
    {
      // The zip64 locator is a fixed 20-byte record directly before the end record, so it is only
      // looked for when at least 20 bytes precede it.
      byte[] slot = new byte[20];
      s.Position = eind - 20;
      s.ReadExactly(slot);
      if (BinaryPrimitives.ReadUInt32LittleEndian(slot) is 0x07064B50) // de verwijzing daarnaar
      {
        // Offset 8 of the locator is the absolute position of the zip64 end record.
        zip64Eind = (long)BinaryPrimitives.ReadUInt64LittleEndian(slot.AsSpan(8));
        byte[] aanvulling = new byte[56];
        s.Position = zip64Eind;
        s.ReadExactly(aanvulling);
        // With bytes prepended that position is unshifted; the 56-byte record then sits directly
        // before the locator, where it is written.
        if (BinaryPrimitives.ReadUInt32LittleEndian(aanvulling) is not 0x06064B50 && eind >= 76)
        {
          zip64Eind = eind - 76;
          s.Position = zip64Eind;
          s.ReadExactly(aanvulling);
        }
        if (BinaryPrimitives.ReadUInt32LittleEndian(aanvulling) is not 0x06064B50) // het slot daarvan
          throw new InvalidDataException("Zip64-slot beschadigd.");
        // Offsets 32, 40 and 48 hold the 64-bit count, size and offset, and they replace the small
        // values even when those were not saturated.
        aantal = (long)BinaryPrimitives.ReadUInt64LittleEndian(aanvulling.AsSpan(32));
        grootte = (long)BinaryPrimitives.ReadUInt64LittleEndian(aanvulling.AsSpan(40));
        begin = (long)BinaryPrimitives.ReadUInt64LittleEndian(aanvulling.AsSpan(48));
      }
    }
    // De getallen in de inhoudsopgave gaan uit van het oorspronkelijke begin.
    // Staat er arkiefgegevens vóór (bij een zelfstarter, de archiefstart), dan
    // klopt dat niet meer, en verschuiven we alles met dat verschil mee.
    long einddeel = zip64Eind >= 0 ? zip64Eind : eind;
    // These values become an array size and a seek position, so they are bounded by the stream
    // length first.
    if (grootte < 0 || grootte > lengte || begin < 0 || begin > lengte)
      throw new InvalidDataException("Inhoudsopgave van de zip is beschadigd.");
    // The directory should end exactly where the (zip64) end record starts. For example, if a
    // 1000-byte stub is prepended, begin says 5000 and the size is 300, but the record sits at
    // 6300, so the shift is 1000.
    inhoud._verschuiving = einddeel - (begin + grootte);
    // A negative difference is treated as no shift at all.
    if (inhoud._verschuiving < 0)
      inhoud._verschuiving = 0;
    // The shifted table must fit within the stream before it is allocated and read.
    if (begin + inhoud._verschuiving > lengte - grootte)
      throw new InvalidDataException("Inhoudsopgave van de zip is beschadigd.");
    byte[] tabel = new byte[grootte];
    s.Position = begin + inhoud._verschuiving;
    s.ReadExactly(tabel);
    Encoding oudeCodering = Encoding.GetEncoding(437);
    // This is the offset of the current record within the table buffer.
    int rij = 0;
    for (long i = 0; i < aantal; i++)
    {
      Span<byte> r = tabel.AsSpan(rij);
      // 46 bytes is the fixed part of a central record. A wrong count or size shows up here as a
      // missing signature.
      if (r.Length < 46 || BinaryPrimitives.ReadUInt32LittleEndian(r) is not 0x02014B50)
        throw new InvalidDataException("Inhoudsopgave van de zip is beschadigd.");
      ZipRegel regel = new()
      {
        Gemaakt = BinaryPrimitives.ReadUInt16LittleEndian(r[4..]),
        Nodig = BinaryPrimitives.ReadUInt16LittleEndian(r[6..]),
        Vlaggen = BinaryPrimitives.ReadUInt16LittleEndian(r[8..]),
        Methode = BinaryPrimitives.ReadUInt16LittleEndian(r[10..]),
        Tijd = BinaryPrimitives.ReadUInt16LittleEndian(r[12..]),
        Datum = BinaryPrimitives.ReadUInt16LittleEndian(r[14..]),
        Crc = BinaryPrimitives.ReadUInt32LittleEndian(r[16..]),
        Ingepakt = BinaryPrimitives.ReadUInt32LittleEndian(r[20..]),
        Grootte = BinaryPrimitives.ReadUInt32LittleEndian(r[24..]),
        IntAttr = BinaryPrimitives.ReadUInt16LittleEndian(r[36..]),
        ExtAttr = BinaryPrimitives.ReadUInt32LittleEndian(r[38..]),
        Lokaal = BinaryPrimitives.ReadUInt32LittleEndian(r[42..])
      };
      int lengteNaam = BinaryPrimitives.ReadUInt16LittleEndian(r[28..]);
      int lengteX = BinaryPrimitives.ReadUInt16LittleEndian(r[30..]);
      int lengteOpmerking = BinaryPrimitives.ReadUInt16LittleEndian(r[32..]);
      regel.Naam = r.Slice(46, lengteNaam).ToArray();
      // Flag bit 11 (0x0800) marks the name as UTF-8; otherwise code page 437 is used.
      regel.Tekst = (regel.Vlaggen & 0x0800) is not 0 ? Encoding.UTF8.GetString(regel.Naam)
        : oudeCodering.GetString(regel.Naam);
      Span<byte> x = r.Slice(46 + lengteNaam, lengteX);
      // Every extra field except the zip64 one is collected here into Extra, where WachtwoordKlopt
      // later finds the AES field 0x9901.
      List<byte> overig = new();
      int len;
      // Fields are id, length, data records. len is set in the body before the step uses it. A
      // tail shorter than 4 bytes is ignored, and a field longer than the area stops the walk.
      for (int j = 0; j + 4 <= x.Length; j += 4 + len)
      {
        ushort kop = BinaryPrimitives.ReadUInt16LittleEndian(x[j..]);
        len = BinaryPrimitives.ReadUInt16LittleEndian(x[(j + 2)..]);
        if (j + 4 + len > x.Length)
          break;
        Span<byte> deel = x.Slice(j + 4, len);
        // 7075: de Unicode-naam. Hoort die bij de gewone naam (de CRC klopt),
        // dan tonen we die; het veld zelf bewaren we, net als de andere velden.
        if (kop is 0x7075 && len > 5 && deel[0] is 1
          && BinaryPrimitives.ReadUInt32LittleEndian(deel[1..]) == Crc32.HashToUInt32(regel.Naam)){
          // The name starts after the version byte and the four-byte CRC, and replaces the text
          // chosen from the flag.
          regel.Tekst = Encoding.UTF8.GetString(deel[5..]);
          overig.AddRange(x.Slice(j, 4 + len).ToArray());
          continue;}
        // 0x0001: de zip64-gegevens. In dit veld staan alleen de waarden die
        // in de kop te klein waren, in deze volgorde: de grootte, de ingepakte
        // grootte, en de plaats van de lokale kop.
        if (kop is 0x0001) {
          // Only saturated values are present, so o advances just past the ones read. If only
          // Lokaal is 0xFFFFFFFF, it is read at offset 0. If the field is too short, the value
          // keeps the marker.
          int o = 0;
          if (regel.Grootte is uint.MaxValue && o + 8 <= len)
          {
            regel.Grootte = (long)BinaryPrimitives.ReadUInt64LittleEndian(deel[o..]);
            o += 8;
          }
          if (regel.Ingepakt is uint.MaxValue && o + 8 <= len)
          {
            regel.Ingepakt = (long)BinaryPrimitives.ReadUInt64LittleEndian(deel[o..]);
            o += 8;
          }
          if (regel.Lokaal is uint.MaxValue && o + 8 <= len)
            regel.Lokaal = (long)BinaryPrimitives.ReadUInt64LittleEndian(deel[o..]);
        } else
          overig.AddRange(x.Slice(j, 4 + len).ToArray());
      }
      // The zip64 field is left out of Extra, because its values now live in the entry itself.
      regel.Extra = overig.ToArray();
      regel.Opmerking = r.Slice(46 + lengteNaam + lengteX, lengteOpmerking).ToArray();
      inhoud.Regels.Add(regel);
      // The next record starts after the 46 fixed bytes and the three variable lengths.
      rij += 46 + lengteNaam + lengteX + lengteOpmerking;
    }
    return inhoud;
  }
  // De verschuiving van de getallen in de inhoudsopgave; bij gewone archieven
  // is die nul.
  long _verschuiving;

  // De regels van de inhoudsopgave, één per bestand.
  public List<ZipRegel> Regels { get; } = new();

  // De plaats, in het archief, waar de ingepakte inhoud van dit bestand
  // begint: na de lokale kop, de naam en de extra velden.
  long DataBegin(Stream s, ZipRegel r, out bool zip64Lokaal)
  {
    // The local header repeats the name and extra lengths, which may differ from the central
    // directory, so the data start is computed from the local values.
    byte[] k = new byte[30]; // de lokale kop van het bestand
    s.Position = r.Lokaal + _verschuiving;
    s.ReadExactly(k);
    if (BinaryPrimitives.ReadUInt32LittleEndian(k) is not 0x04034B50)
      throw new InvalidDataException(r.Tekst + ": lokale kop niet gevonden.");
    int lengteNaam = BinaryPrimitives.ReadUInt16LittleEndian(k.AsSpan(26));
    int lengteX = BinaryPrimitives.ReadUInt16LittleEndian(k.AsSpan(28));
    byte[] x = new byte[lengteX];
    // The extra fields are read after skipping the fixed 30 bytes and the name.
    s.Position = r.Lokaal + _verschuiving + 30 + lengteNaam;
    s.ReadExactly(x);
    zip64Lokaal = false;
    // This walk only records whether a zip64 field is present; Bereik needs that for the
    // descriptor size.
    for (int i = 0; i + 4 <= lengteX;)
    {
      if (BinaryPrimitives.ReadUInt16LittleEndian(x.AsSpan(i)) is 0x0001)
        zip64Lokaal = true; // nodig om de veldlengte straks te kiezen
      i += 4 + BinaryPrimitives.ReadUInt16LittleEndian(x.AsSpan(i + 2));
    }
    return r.Lokaal + _verschuiving + 30 + lengteNaam + lengteX;
  }

  // Het bereik van dit bestand in het archief: van de lokale kop tot na de
  // ingepakte inhoud en een eventuele gegevensomschrijving.
  public (long Begin, long Einde) Bereik(Stream s, ZipRegel r)
  {
    // Ingepakt is the compressed size after any zip64 substitution in Lees.
    long einde = DataBegin(s, r, out bool zip64Lokaal) + r.Ingepakt;
    if ((r.Vlaggen & 8) != 0) // er volgt een gegevensomschrijving, met of zonder kop
    {
      byte[] oms = new byte[4];
      s.Position = einde;
      s.ReadExactly(oms);
      // After the optional signature come a 4-byte CRC and two sizes of 4 or 8 bytes. With a
      // signature and zip64 that is 24 bytes; with neither it is 12.
      bool kop = BinaryPrimitives.ReadUInt32LittleEndian(oms) is 0x08074B50;
      einde += (kop ? 4 : 0) + 4 + (zip64Lokaal ? 16 : 8);
    }
    // Begin gets the same shift that DataBegin applies.
    return (r.Lokaal + _verschuiving, einde);
  }
  // Klopt het wachtwoord voor dit bestand? Eerst de controlewaarde, daarna de
  // echtheidscode (AES) of de CRC van de uitgepakte inhoud (ZipCrypto), want
  // de controle alleen laat af en toe een fout wachtwoord door.
  public bool WachtwoordKlopt(Stream s, ZipRegel r, string wachtwoord)
  {
    long begin = DataBegin(s, r, out _);
    s.Position = begin;
    if (r.Aes)
    {
      // WinZip-AES: eerst de salt en de controlewaarde, daarna de versleutelde
      // inhoud, en tot slot een HMAC-SHA1 van tien bytes daarover.
      int sterkte = 3;
      Span<byte> extra = r.Extra;
      for (int j = 0; j + 4 <= extra.Length;)
      {
        ushort kop = BinaryPrimitives.ReadUInt16LittleEndian(extra[j..]);
        int len = BinaryPrimitives.ReadUInt16LittleEndian(extra[(j + 2)..]);
        // The field data is a 2-byte version and a 2-byte vendor id, followed by the strength byte
        // at data offset 4.
        if (kop is 0x9901 && len >= 5)
          sterkte = extra[j + 4 + 4];
        j += 4 + len;
      }
      // Strengths 1, 2 and 3 give 16, 24 and 32 key bytes. The salt is half of that: 8, 12 or 16
      // bytes.
      int sleutelLengte = sterkte switch { 1 => 16, 2 => 24, _ => 32 };
      byte[] zout = new byte[sleutelLengte / 2];
      byte[] controle = new byte[2];
      s.ReadExactly(zout);
      s.ReadExactly(controle);
      ZipAes.Set sleutels = ZipAes.Sleutels(wachtwoord, zout, sleutelLengte);
      // De controlewaarde van twee bytes volgt alleen uit PBKDF2; een fout
      // wachtwoord valt hier meestal al af, de echtheidscode vangt de rest.
      if (!sleutels.Controle.AsSpan().SequenceEqual(controle))
        return false;
      // Ingepakt also counts the salt, the check value and the 10-byte code. For AES-256 with
      // Ingepakt 1000, 972 bytes of ciphertext remain.
      long ingepakt = r.Ingepakt - zout.Length - 2 - 10;
      if (ingepakt < 0)
        return false;
      using IncrementalHash echtheid = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA1, sleutels.Echtheid);
      // The HMAC covers the ciphertext, so nothing is decrypted; it is streamed in 64 KiB chunks.
      byte[] werk = new byte[65536];
      long nog = ingepakt;
      while (nog > 0)
      {
        int gelezen = s.Read(werk, 0, (int)Math.Min(werk.Length, nog));
        // If the stream ends before the counted ciphertext, the entry cannot match.
        if (gelezen <= 0) return false;
        echtheid.AppendData(werk, 0, gelezen);
        nog -= gelezen;
      }
      byte[] code = new byte[10];
      s.ReadExactly(code);
      // Only the first 10 of the 20 HMAC-SHA1 bytes are stored and compared.
      return echtheid.GetHashAndReset().AsSpan(0, 10).SequenceEqual(code);
    }
    // ZipCrypto: de inhoud begint met een versleutelde kop van twaalf bytes.
    if (r.Ingepakt < 12)
      return false;
    // The reader starts at the data position set above. The 12 header bytes are read through it
    // first, so the key state has advanced past them before any content.
    ZipCryptoLezer lezer = new(new BeperkteStroom(s, r.Ingepakt), ZipCrypto.Sleutels(wachtwoord));
    byte[] versleuteldeKop = new byte[12];
    lezer.ReadExactly(versleuteldeKop);
    // De laatste byte van die kop is de hoogste byte van de CRC, of van de
    // tijd als er een gegevensomschrijving volgt (bit 3).
    byte verwacht = (r.Vlaggen & 0x08) is not 0 ? (byte)(r.Tijd >> 8) : (byte)(r.Crc >> 24);
    // A one-byte check lets about one wrong password in 256 through, which is why the CRC follows.
    if (versleuteldeKop[11] != verwacht)
      return false;
    // Alleen opgeslagen (0) en deflate (8) pakken we hier uit om de CRC te
    // controleren; bij andere methodes houden we het op de controlebyte.
    if (r.Methode is not 0 and not 8)
      return true;
    // A wrong password usually turns the deflate input into garbage; that raises
    // InvalidDataException, which becomes false.
    try
    {
      using Stream decomp = r.Methode is 0
        ? lezer
        : new DeflateStream(lezer, CompressionMode.Decompress);
      // The CRC-32 of all the unpacked bytes must equal the entry's stored CRC.
      Crc32 hash = new();
      byte[] buffer = new byte[65536];
      int aantal;
      while ((aantal = decomp.Read(buffer, 0, buffer.Length)) > 0)
        hash.Append(buffer.AsSpan(0, aantal));
      return hash.GetCurrentHashAsUInt32() == r.Crc;
    }
    catch (InvalidDataException)
    {
      return false;
    }
  }
}
