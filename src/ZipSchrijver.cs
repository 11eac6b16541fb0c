/*
 * Writes a zip archive to a seekable stream one entry at a time. For each entry, the local header
 * goes out first with the checksum and sizes left blank. The content is then streamed through
 * optional Deflate and then AES or ZipCrypto encryption, and the header is patched in place by
 * seeking back. Every written or copied entry is kept in a list, which Sluit turns into the
 * central directory and end records, adding zip64 records when counts, sizes or offsets overflow.
 * Sluit must come after the last entry.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Zip;

/// <summary>
/// Schrijft een zip-bestand, ook met regels die ongewijzigd uit een ander zip-bestand worden overgenomen.
/// Versleuteling met AES 256 of ZipCrypto.
/// </summary>
sealed class ZipSchrijver(Stream uit, string? wachtwoord, Versleuteling soort)
{
	/// <summary>
	/// 0xF0000000 is 4,026,531,840 bytes (3.75 GiB). The choice is made from the source length
	/// before writing, and Schrijf throws if a non-zip64 entry still reaches 0xFFFFFFFF.
	/// </summary>
	const long Zip64Grens = 0xF0000000;   // boven 3,75 GB wordt het in zip64 geschreven, met wat speling voorop

	/// <summary>
	/// Seeking is required because headers are patched after their content is written and a failed
	/// entry is cut off with SetLength.
	/// </summary>
	readonly Stream _uit = uit.CanSeek ? uit : throw new ArgumentException("Zip schrijven kan alleen naar een bestand.");
	/// <summary>
	/// Entries in write order; Sluit writes one central directory record for each, in this order.
	/// </summary>
	readonly List<ZipRegel> _centraal = [];
	/// <summary>
	/// An empty password counts as no password, so nothing is encrypted.
	/// </summary>
	readonly string? _wachtwoord = string.IsNullOrEmpty(wachtwoord) ? null : wachtwoord;
	readonly Versleuteling _soort = soort;

	/// <summary>Aantal regels dat tot nu toe is geschreven.</summary>
	public int Aantal => _centraal.Count;

	/// <summary>Een (lege) map.</summary>
	public void Map(string naam, DateTime tijd)
	{
		// The trailing slash is what marks a directory entry, and it is also what ZipRegel.IsMap
		// checks.
		var regel = Nieuw(naam + "/", tijd);
		// 0x10 is the MS-DOS directory attribute; version 20 means 2.0. Method, CRC and sizes stay
		// zero, so this header needs no later patching.
		regel.ExtAttr = 0x10;       // Map
		regel.Nodig = 20;
		regel.Lokaal = _uit.Position;
		SchrijfLokaal(regel, false);
		Voeg(regel);
	}

	/// <summary>Een bestand, waarvan de inhoud uit de bron wordt gelezen.</summary>
	public void Bestand(string naam, DateTime tijd, Stream bron, bool inpakken, CompressionLevel niveau,
	                          Action<int>? gelezen, CancellationToken ct)
	{
		// A non-seekable source has no known length: long.MaxValue forces zip64 and keeps the
		// empty-file shortcut and AE-2 from applying.
		var groot = bron.CanSeek ? bron.Length - bron.Position : long.MaxValue;
		var zip64 = groot >= Zip64Grens;
		var aes = _wachtwoord is not null && _soort == Versleuteling.Aes256;
		var zc = _wachtwoord is not null && _soort == Versleuteling.ZipCrypto;

		// Een leeg bestand inpakken is verspilling: het bevat niets om te verkleinen, en de inpakker voegt dan zelfs het afsluitende blok toe waardoor het een stukje groter wordt.
		if (groot == 0)
		{
			inpakken = false;
		}

		// 8 is Deflate, 0 is stored.
		var methode = (ushort)(inpakken ? 8 : 0);

		// Bij ZipCrypto eindigt de versleutelde kop met de hoogste byte van de checksum, die al vóór de inhoud nodig is:
		// de bron wordt daarom eerst een keer helemaal gelezen om de checksum te bepalen.
		var crcVooraf = 0u;
		if (zc)
		{
			if (!bron.CanSeek)
			{
				throw new ArgumentException("ZipCrypto kan alleen vanuit een bestand.");
			}
			var begin = bron.Position;
			var bepaal = new Crc32();
			var buffer = new byte[65536];
			int aantal;
			while ((aantal = bron.Read(buffer)) > 0)
			{
				ct.ThrowIfCancellationRequested();
				bepaal.Append(buffer.AsSpan(0, aantal));
			}
			crcVooraf = bepaal.GetCurrentHashAsUInt32();
			bron.Position = begin;
		}
		// Heel kleine bestanden met AES worden als AE-2 geschreven, zonder checksum.
		var ae2 = aes && groot < 20;
		// With AES the entry method is 99 and the real method travels in the AES extra field.
		var regel = Nieuw(naam, tijd);
		// Bit 0 of the general purpose flags marks an encrypted entry.
		regel.Vlaggen |= (ushort)(_wachtwoord is not null ? 1 : 0);
		regel.Methode = aes ? (ushort)99 : methode;
		// 51 (5.1) is needed for AES, 45 (4.5) for zip64, and 20 otherwise; AES wins even if the
		// entry is also zip64.
		regel.Nodig = aes ? (ushort)51 : zip64 ? (ushort)45 : (ushort)20;
		regel.ExtAttr = 0x20;       // Archief
		if (aes)
		{
			regel.Extra = [.. regel.Extra, .. AesVeld(ae2 ? 2 : 1, methode)];
		}
		// Recorded before writing so Schrijf can seek back to patch the header and the catch below
		// can truncate to it.
		regel.Lokaal = _uit.Position;
		// The failed entry is never added to _centraal, so after truncation no trace of it remains
		// in the archive.
		try
		{
			Schrijf(regel, zip64, bron, inpakken, niveau, methode, aes, zc, ae2, crcVooraf, gelezen, ct);
		}
		catch
		{
			// Halve regel weghalen: de kop en wat er al van de inhoud stond.
			_uit.SetLength(regel.Lokaal);
			_uit.Position = regel.Lokaal;
			throw;
		}
		Voeg(regel);
	}

	void Schrijf(ZipRegel r, bool zip64, Stream bron, bool inpakken, CompressionLevel niveau, ushort methode,
						bool aes, bool zc, bool ae2, uint crcVooraf, Action<int>? gelezen, CancellationToken ct)
	{
		// De checksum en de groottes staan in de lokale kop, maar zijn pas bekend na het schrijven: ze worden op het laatst ingevuld.
		var naam = r.Tekst;
		// The header goes out with zero CRC and sizes, or all-ones sizes for zip64.
		SchrijfLokaal(r, zip64);
		// Measured before the salt and verifier, so Ingepakt also counts them, the trailing
		// authentication code and any ZipCrypto header.
		var ingepaktBegin = _uit.Position;
		var crcBerekenen = new Crc32();
		long grootte = 0;

		// Het sluiten van de inpakker of de versleutelaar mag de uitvoer zelf niet sluiten.
		Stream uitvoer = new NietSluiten(_uit);
		AesSchrijver? aesSchrijver = null;
		if (aes)
		{
			// A 16-byte salt and a 32-byte key length belong to AES-256.
			var zout = RandomNumberGenerator.GetBytes(16);
			var sleutels = ZipAes.Sleutels(_wachtwoord!, zout, 32);
			// Salt and password verifier are written straight to _uit, unencrypted, ahead of the
			// encrypted data.
			_uit.Write(zout);
			_uit.Write(sleutels.Controle);
			uitvoer = aesSchrijver = new AesSchrijver(uitvoer, sleutels.Sleutel, sleutels.Echtheid);
		}
		else if (zc)
		{
			var zcSchrijver = new ZipCryptoSchrijver(uitvoer, ZipCrypto.Sleutels(_wachtwoord!));
			zcSchrijver.Kop((byte)(crcVooraf >> 24));
			uitvoer = zcSchrijver;
		}
		// The compressor sits on top of the encryptor, so data is compressed first and then
		// encrypted.
		Stream inpakker = inpakken ? new DeflateStream(uitvoer, niveau, leaveOpen: true) : uitvoer;
		try
		{
			var buffer = new byte[65536];
			int aantal;
			while ((aantal = bron.Read(buffer)) > 0)
			{
				ct.ThrowIfCancellationRequested();
				crcBerekenen.Append(buffer.AsSpan(0, aantal));
				inpakker.Write(buffer, 0, aantal);
				grootte += aantal;
				gelezen?.Invoke(aantal);
			}
		}
		finally
		{
			// Disposing the compressor writes out its last block before the sizes are measured;
			// NietSluiten keeps _uit itself open.
			inpakker.Dispose();
		}
		if (aesSchrijver is not null)
		{
			// The authentication code follows the encrypted data and falls inside the compressed
			// size.
			_uit.Write(aesSchrijver.Code());
		}

		var ingepaktEind = _uit.Position;
		r.Ingepakt = ingepaktEind - ingepaktBegin;
		r.Grootte = grootte;
		var crc = crcBerekenen.GetCurrentHashAsUInt32();

		// Bij ZipCrypto zit de vooraf bepaalde checksum al in de versleutelde kop; is de bron intussen veranderd, dan klopt die niet meer.
		if (zc && crc != crcVooraf)
		{
			throw new IOException(naam + " veranderde tijdens het inpakken.");
		}
		// Bij AE-2 staat de checksum op nul; de echtheidscode neemt zijn rol over.
		r.Crc = ae2 ? 0 : crc;
		if (!zip64)
		{
			// Valt het tijdens het inpakken toch boven 4 GB uit, dan is het kwijt: er is niets meer ingereserveerd om het voren te vertellen, en een archief dat uitpakkers niet begrijpen is erger dan geen archief.
			if (r.Ingepakt >= 0xFFFFFFFFL || r.Grootte >= 0xFFFFFFFFL)
			{
				throw new IOException(naam + " werd tijdens het inpakken groter dan 4 GB.");
			}
		}

		// De checksum, de ingepakte en de ongepakte grootte worden nu in de lokale kop ingevuld.
		Span<byte> getal = stackalloc byte[12];
		BinaryPrimitives.WriteUInt32LittleEndian(getal, r.Crc);
		// For zip64 the 32-bit fields stay 0xFFFFFFFF, telling readers to use the zip64 extra
		// field.
		BinaryPrimitives.WriteUInt32LittleEndian(getal[4..], zip64 ? uint.MaxValue : (uint)r.Ingepakt);
		BinaryPrimitives.WriteUInt32LittleEndian(getal[8..], zip64 ? uint.MaxValue : (uint)r.Grootte);
		// Offset 14 of a local header is the CRC, followed by the compressed and uncompressed
		// sizes.
		_uit.Position = r.Lokaal + 14;
		_uit.Write(getal);
		if (zip64)
		{
			Span<byte> afmetingen = stackalloc byte[16];
			BinaryPrimitives.WriteInt64LittleEndian(afmetingen, r.Grootte);
			BinaryPrimitives.WriteInt64LittleEndian(afmetingen[8..], r.Ingepakt);
			// The 30-byte fixed part, the name, then 4 bytes of extra field id and size reach the
			// zip64 data; for a 5-byte name that is Lokaal + 39, where the uncompressed size comes
			// before the compressed one.
			_uit.Position = r.Lokaal + 30 + r.Naam.Length + 4;
			_uit.Write(afmetingen);
		}
		// Back to the end so the next entry is appended after this one.
		_uit.Position = ingepaktEind;
	}

	/// <summary>Een regel uit een ander zip-bestand ongewijzigd overnemen, zonder uit te pakken of te ontsleutelen.</summary>
	public void KopieerRuw(ZipRegel bronRegel, Stream bronZip, ZipInhoud inhoud, CancellationToken ct)
	{
		// The bytes between the two positions that Bereik returns are copied as they are, and
		// r.Lokaal points where the first of them lands.
		var (beginIngepakt, eindIngepakt) = inhoud.Bereik(bronZip, bronRegel);
		// A memberwise clone: CRC, sizes, flags and method come from the source entry, and the
		// byte arrays are shared with it.
		var r = bronRegel.Kopie();
		r.Lokaal = _uit.Position;
		bronZip.Position = beginIngepakt;
		var buffer = new byte[65536];
		var over = eindIngepakt - beginIngepakt;
		while (over > 0)
		{
			ct.ThrowIfCancellationRequested();
			var aantal = bronZip.Read(buffer, 0, (int)Math.Min(buffer.Length, over));
			// A read returning nothing before the range is exhausted means the source file ends
			// early.
			if (aantal <= 0)
			{
				throw new InvalidDataException("De zip is korter dan zijn inhoudsopgave zegt.");
			}
			_uit.Write(buffer, 0, aantal);
			over -= aantal;
		}
		Voeg(r);
	}

	void Voeg(ZipRegel r) => _centraal.Add(r);

	ZipRegel Nieuw(string naam, DateTime tijd)
	{
		// Alleen ASCII: de naam zonder vlag; anders in UTF-8 met bit 11.
		var ascii = naam.All(c => c < 128);
		var (dosTijd, dosDatum) = DosTijd(tijd);
		// Gemaakt 63 means version 6.3 with host 0 (MS-DOS) in the high byte.
		var r = new ZipRegel
		{
			Naam = ascii ? Encoding.ASCII.GetBytes(naam) : Encoding.UTF8.GetBytes(naam),
			Tekst = naam,
			Vlaggen = (ushort)(ascii ? 0 : 0x0800),
			Gemaakt = 63,
			Tijd = dosTijd,
			Datum = dosDatum,
		};
		// Met ZipCrypto komt de naam in de OEM-codetabel als die hem precies kan weergeven.
		if (!ascii && _wachtwoord is not null && _soort == Versleuteling.ZipCrypto)
		{
			var code = Oem();
			byte[]? bytes;
			try
			{
				bytes = code?.GetBytes(naam);
			}
			catch (EncoderFallbackException)
			{
				bytes = null;
			}
			// Only a name that survives the round trip exactly is stored in the OEM code page;
			// otherwise it stays UTF-8 with bit 11.
			if (bytes is not null && code!.GetString(bytes) == naam)
			{
				// De UTF-8-naam gaat mee in een extra veld: versie 1, de checksum van de OEM-naam, dan de naam zelf.
				var utf8 = Encoding.UTF8.GetBytes(naam);
				// 2 bytes id, 2 bytes size, 1 byte version, 4 bytes CRC, then the name; a 3-byte
				// UTF-8 name gives 12 bytes with size 8.
				var veld = new byte[2 + 2 + 5 + utf8.Length];
				BinaryPrimitives.WriteUInt16LittleEndian(veld, 0x7075);       // Unicode-pad
				BinaryPrimitives.WriteUInt16LittleEndian(veld.AsSpan(2), (ushort)(5 + utf8.Length));
				veld[4] = 1;
				// The CRC covers the OEM name bytes in the header, letting readers check that this
				// field still matches that name.
				BinaryPrimitives.WriteUInt32LittleEndian(veld.AsSpan(5), Crc32.HashToUInt32(bytes));
				utf8.CopyTo(veld, 9);
				r.Naam = bytes;
				r.Vlaggen = 0;
				// Replaces Extra entirely; it is still empty here, since this runs before any AES
				// field is added.
				r.Extra = veld;
			}
		}
		return r;
	}

	static Encoding? Oem()
	{
		try
		{
			// The code page provider must be registered before OEM code pages can be obtained on
			// .NET.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			// Exception fallbacks make unrepresentable characters throw, which Nieuw catches as a
			// failed conversion; any failure to get the code page returns null.
			return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
		}
		catch
		{
			return null;
		}
	}

	static (ushort Tijd, ushort Datum) DosTijd(DateTime t)
	{
		// DOS-tijd begint in 1980 en houdt in 2107 op; daarbuiten wordt hij begrensd.
		if (t.Year < 1980)
		{
			t = new DateTime(1980, 1, 1);
		}
		if (t.Year > 2107)
		{
			t = new DateTime(2107, 12, 31, 23, 59, 58);
		}
		// Seconds are halved, so DOS time has two-second resolution: 14:35:47 gives 14<<11 | 35<<5
		// | 23 = 29815. Subtraction binds tighter than the shift, so the year offset (at most 127
		// after clamping) is shifted as a whole.
		return ((ushort)(t.Hour << 11 | t.Minute << 5 | t.Second / 2), (ushort)(t.Year - 1980 << 9 | t.Month << 5 | t.Day));
	}

	static byte[] AesVeld(int versie, ushort methode)
	{
		// Id 0x9901, data size 7, vendor version 1 or 2 (AE-1 or AE-2), vendor "AE", strength 3,
		// then the actual compression method.
		var veld = new byte[11];
		BinaryPrimitives.WriteUInt16LittleEndian(veld, 0x9901);
		BinaryPrimitives.WriteUInt16LittleEndian(veld.AsSpan(2), 7);   // grootte
		BinaryPrimitives.WriteUInt16LittleEndian(veld.AsSpan(4), (ushort)versie);
		veld[6] = (byte)'A';
		veld[7] = (byte)'E';
		veld[8] = 3;                             // AES 256
		BinaryPrimitives.WriteUInt16LittleEndian(veld.AsSpan(9), methode);
		return veld;
	}

	/// <summary>Schrijft de lokale kop; de checksum en de groottes worden later ingevuld. Bij zip64 staan de groottes in de kop op het maximum en volgt een zip64-veld dat later wordt ingevuld.</summary>
	void SchrijfLokaal(ZipRegel r, bool zip64)
	{
		// 20 bytes: 4 for id and size, 16 for the two 8-byte sizes.
		var extraZip64 = zip64 ? 20 : 0;
		var kop = new byte[30 + r.Naam.Length + extraZip64 + r.Extra.Length];
		var k = kop.AsSpan();
		BinaryPrimitives.WriteUInt32LittleEndian(k, 0x04034b50);
		BinaryPrimitives.WriteUInt16LittleEndian(k[4..], r.Nodig);
		BinaryPrimitives.WriteUInt16LittleEndian(k[6..], r.Vlaggen);
		BinaryPrimitives.WriteUInt16LittleEndian(k[8..], r.Methode);
		BinaryPrimitives.WriteUInt16LittleEndian(k[10..], r.Tijd);
		BinaryPrimitives.WriteUInt16LittleEndian(k[12..], r.Datum);
		if (zip64)
		{
			// One 8-byte write fills both 32-bit size fields at 18 and 22 with 0xFFFFFFFF; the CRC
			// at 14 stays zero until patched.
			BinaryPrimitives.WriteUInt64LittleEndian(k[18..], 0xFFFFFFFFFFFFFFFF);   // Grootte en Ingepakt
		}
		BinaryPrimitives.WriteUInt16LittleEndian(k[26..], (ushort)r.Naam.Length);
		BinaryPrimitives.WriteUInt16LittleEndian(k[28..], (ushort)(extraZip64 + r.Extra.Length));
		r.Naam.CopyTo(k[30..]);
		var plaats = 30 + r.Naam.Length;
		if (zip64)
		{
			BinaryPrimitives.WriteUInt16LittleEndian(k[plaats..], 0x0001);
			BinaryPrimitives.WriteUInt16LittleEndian(k[(plaats + 2)..], 16);
			// The 16 data bytes stay zero here and are filled in by Schrijf.
			plaats += 20;
		}
		r.Extra.CopyTo(k[plaats..]);
		_uit.Write(kop);
	}

	public void Sluit()
	{
		// De centrale opstelling: een regel per bestand, en daarna het sluit blok dat naar alles wijst. Bij zip64 komt er eerst een zip64 sluit blok vóór het gewone.
		var beginCentraal = _uit.Position;
		var centraal = new BinaryWriter(new NietSluiten(_uit));
		foreach (var r in _centraal)
		{
			// Only values that overflow 32 bits go into the zip64 field, in the order uncompressed
			// size, compressed size, header offset.
			var zip64 = r.Grootte >= 0xFFFFFFFF;
			var zip64Veld = (zip64 ? 8 : 0) + (r.Ingepakt >= 0xFFFFFFFF ? 8 : 0) + (r.Lokaal >= 0xFFFFFFFF ? 8 : 0);
			var extra = (zip64Veld > 0 ? 4 + zip64Veld : 0) + r.Extra.Length;
			centraal.Write((uint)0x02014b50);
			centraal.Write(r.Gemaakt);
			// A zip64 extra field raises version needed to at least 45.
			centraal.Write(zip64Veld > 0 ? Math.Max(r.Nodig, (ushort)45) : r.Nodig);
			centraal.Write(r.Vlaggen);
			centraal.Write(r.Methode);
			centraal.Write(r.Tijd);
			centraal.Write(r.Datum);
			centraal.Write(r.Crc);
			centraal.Write(r.Ingepakt >= 0xFFFFFFFF ? 0xFFFFFFFF : (uint)r.Ingepakt);
			centraal.Write(zip64 ? 0xFFFFFFFF : (uint)r.Grootte);
			centraal.Write((ushort)r.Naam.Length);
			centraal.Write((ushort)extra);
			centraal.Write((ushort)r.Opmerking.Length);
			centraal.Write((ushort)0);                       // schijf
			centraal.Write(r.IntAttr);
			centraal.Write(r.ExtAttr);
			centraal.Write(r.Lokaal >= 0xFFFFFFFF ? 0xFFFFFFFF : (uint)r.Lokaal);
			centraal.Write(r.Naam);
			if (zip64Veld > 0)
			{
				centraal.Write((ushort)0x0001);
				centraal.Write((ushort)zip64Veld);
				if (zip64)
				{
					centraal.Write(r.Grootte);
				}
				if (r.Ingepakt >= 0xFFFFFFFF)
				{
					centraal.Write(r.Ingepakt);
				}
				if (r.Lokaal >= 0xFFFFFFFF)
				{
					centraal.Write(r.Lokaal);
				}
			}
			centraal.Write(r.Extra);
			centraal.Write(r.Opmerking);
		}
		// Flushed so Position includes every record written.
		centraal.Flush();
		var beginSluit = _uit.Position;
		var lengte = beginSluit - beginCentraal;
		var aantal = _centraal.Count;
		// The zip64 end record and locator are written when the count reaches 0xFFFF or the
		// directory's start or length reaches 0xFFFFFFFF.
		if (aantal >= 0xFFFF || beginCentraal >= 0xFFFFFFFF || lengte >= 0xFFFFFFFF)
		{
			centraal.Write((uint)0x06064b50);               // zip64 sluit blok
			// 44 is the size of the record after its signature and this 8-byte size field.
			centraal.Write(44L);                       // de eigen lengte
			centraal.Write((ushort)45);                     // gemaakt met
			centraal.Write((ushort)45);                     // nodig
			centraal.Write((uint)0);                        // schijfnummer
			centraal.Write((uint)0);                        // schijf
			centraal.Write((long)aantal);
			centraal.Write((long)aantal);
			centraal.Write(lengte);
			centraal.Write(beginCentraal);
			centraal.Write((uint)0x07064b50);               // zip64 sluit veld
			centraal.Write((uint)0);
			// The locator points back to the zip64 end record, which starts at beginSluit.
			centraal.Write(beginSluit);
			centraal.Write((uint)1);                        // aantal schijven
		}
		centraal.Write((uint)0x06054b50);
		centraal.Write((ushort)0);
		centraal.Write((ushort)0);
		// Clamped values equal the 0xFFFF or 0xFFFFFFFF markers, which is exactly when the zip64
		// record exists.
		centraal.Write((ushort)Math.Min(aantal, 0xFFFF));
		centraal.Write((ushort)Math.Min(aantal, 0xFFFF));
		centraal.Write((uint)Math.Min(lengte, 0xFFFFFFFF));
		centraal.Write((uint)Math.Min(beginCentraal, 0xFFFFFFFF));
		// Archive comment length zero.
		centraal.Write((ushort)0);
		centraal.Flush();
	}
}

/// <summary>Eén regel in de inhoudsopgave van een zip-bestand.</summary>
sealed class ZipRegel
{
	public byte[] Naam = [];
	/// <summary>
	/// Used for error messages and for IsMap.
	/// </summary>
	public string Tekst = "";      // de naam als tekst
	public byte[] Extra = [];
	public byte[] Opmerking = [];

	public ushort Gemaakt;         // Gemaakt met
	public ushort Nodig;           // Nodig
	public ushort Vlaggen;
	public ushort Methode;
	public ushort Tijd;
	public ushort Datum;
	public ushort IntAttr;
	public uint Crc;
	public uint ExtAttr;
	public long Ingepakt;
	public long Grootte;
	public long Lokaal;            // plaats van de lokale kop

	/// <summary>
	/// Bit 0 of the general purpose flags.
	/// </summary>
	public bool Versleuteld => (Vlaggen & 1) != 0;
	/// <summary>
	/// 99 is the method marker for AES entries.
	/// </summary>
	public bool Aes => Methode == 99;
	public bool IsMap => Tekst.EndsWith('/') || Tekst.EndsWith('\\');

	/// <summary>
	/// Shallow: Naam, Extra and Opmerking arrays are shared with the original.
	/// </summary>
	public ZipRegel Kopie() => (ZipRegel)MemberwiseClone();
}
