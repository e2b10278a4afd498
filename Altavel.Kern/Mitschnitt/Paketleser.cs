/*
 * Streams capture frames lazily from classic pcap or pcapng files, unpacking gzip first when the
 * file starts with its magic bytes. Lesen reads four bytes to choose the format, then hands the
 * stream to Pcap or Pcapng, which number frames from 1 and turn timestamps into DateTime ticks
 * using UnixTicks. A short read or an implausible length ends the sequence with yield break
 * instead of an exception, so a file still being written yields its complete records. Fuellen is
 * the shared read loop.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Altavel.Kern.Mitschnitt;

/// <summary>
/// Liest die Rahmen einer pcap- oder pcapng-Datei, auch gzip-gepackt. Ein abgeschnittener letzter
/// Satz beendet das Lesen still: Ringdateien werden gelesen, während dumpcap noch schreibt.
/// </summary>
public static class Paketleser
{
    /// <summary>
    /// DateTime ticks at the Unix epoch; capture timestamps count from there.
    /// </summary>
    private const long UnixTicks = 621355968000000000;
    /// <summary>
    /// Its bytes read the same in either byte order, so a section header is recognised before its
    /// byte order is known.
    /// </summary>
    private const uint Abschnittskopf = 0x0A0D0D0A;
    private const uint Schnittstelle = 1;
    private const uint AltesPaket = 2;
    private const uint EinfachesPaket = 3;
    private const uint ErweitertesPaket = 6;
    private const uint Geheimnisse = 0x0000000A;

    /// <summary>Die Rahmen der Datei, ab 1 gezählt; Geheimnisblöcke gehen an <paramref name="block"/>, bevor der nächste Rahmen kommt.</summary>
    public static IEnumerable<Rohrahmen> Lesen(string datei, Action<uint, byte[]>? block = null)
    {
        using Stream roh = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
        var anfang = new byte[4];
        var gelesen = Fuellen(roh, anfang);
        // Rewinds after the peek so the gzip decoder or the parser starts at byte 0.
        roh.Position = 0;
        // 0x1F 0x8B are the gzip magic bytes.
        using var s = gelesen >= 2 && anfang[0] == 0x1F && anfang[1] == 0x8B ? new GZipStream(roh, CompressionMode.Decompress) : roh;
        // The magic is read again, now from the unpacked stream if gzip was found.
        if (Fuellen(s, anfang) < 4) throw new InvalidDataException("Kein Mitschnitt: " + Path.GetFileName(datei));
        var magie = BinaryPrimitives.ReadUInt32LittleEndian(anfang);
        // The four classic magics are the microsecond and nanosecond variants in both byte orders;
        // Pcap receives them because they are already consumed.
        var rahmen = magie == Abschnittskopf ? Pcapng(s, block)
            : magie is 0xA1B2C3D4 or 0xD4C3B2A1 or 0xA1B23C4D or 0x4D3CB2A1 ? Pcap(s, anfang)
            : throw new InvalidDataException("Kein Mitschnitt: " + Path.GetFileName(datei));
        foreach (var r in rahmen) yield return r;
    }

    private static IEnumerable<Rohrahmen> Pcap(Stream s, byte[] magie)
    {
        // A little-endian file stores its magic as D4 C3 B2 A1, so a first byte of 0xA1 means
        // big-endian.
        var gross = magie[0] == 0xA1;
        var wert = gross ? BinaryPrimitives.ReadUInt32BigEndian(magie) : BinaryPrimitives.ReadUInt32LittleEndian(magie);
        long teiler = wert == 0xA1B23C4D ? 100 : 1; // nanoseconds: 100 per tick, else microseconds of 10 ticks
        // For microseconds a fraction of 250000 gives 250000 * 10 / 1 = 2,500,000 ticks; for
        // nanoseconds 250000000 * 1 / 100 gives the same 0.25 s.
        long faktor = wert == 0xA1B23C4D ? 1 : 10;
        var kopf = new byte[20];
        if (Fuellen(s, kopf) < 20) yield break;
        // These are the header bytes after the magic; the link type is their last field, and its
        // top four bits are masked away.
        var linktyp = (int)(U32(kopf.AsSpan(16), gross) & 0x0FFFFFFF);
        var satz = new byte[16];
        var nummer = 0;
        while (Fuellen(s, satz) == 16)
        {
            long sekunden = U32(satz, gross);
            long bruch = U32(satz.AsSpan(4), gross);
            // The third record field is the captured length; the original length in the fourth is
            // not used.
            var laenge = (int)U32(satz.AsSpan(8), gross);
            // Lengths above 64 MiB (1 << 26) end the reading, so corrupt data never triggers a
            // huge allocation.
            if (laenge < 0 || laenge > 1 << 26) yield break;
            var daten = new byte[laenge];
            if (Fuellen(s, daten) < laenge) yield break;
            yield return new Rohrahmen(++nummer, UnixTicks + sekunden * 10_000_000 + bruch * faktor / teiler, linktyp, daten);
        }
    }

    private static IEnumerable<Rohrahmen> Pcapng(Stream s, Action<uint, byte[]>? block)
    {
        List<(int Linktyp, decimal TicksJeEinheit, long Versatz)> schnittstellen = [];
        var gross = false;
        var nummer = 0;
        var kopf = new byte[8];
        // The block type of the first section header has been read already.
        var erster = true;
        while (true)
        {
            if (erster)
            {
                // The block type is written back into kopf, so only the length still has to be
                // read.
                BinaryPrimitives.WriteUInt32LittleEndian(kopf, Abschnittskopf);
                if (Fuellen(s, kopf.AsSpan(4)) < 4) yield break;
                erster = false;
            }
            else if (Fuellen(s, kopf) < 8) yield break;

            var typ = BinaryPrimitives.ReadUInt32LittleEndian(kopf);
            if (typ == Abschnittskopf)
            {
                // The section's byte order is in the magic right after the length.
                var magie = new byte[4];
                if (Fuellen(s, magie) < 4) yield break;
                // The byte-order magic is 0x1A2B3C4D, so a big-endian section stores 0x1A first.
                // Interface IDs count per section, hence the list is cleared.
                gross = magie[0] == 0x1A;
                schnittstellen.Clear();
            }
            else if (gross)
            {
                // Types other than the section header must be read again in the section's byte
                // order.
                typ = BinaryPrimitives.ReadUInt32BigEndian(kopf);
            }
            long gesamt = U32(kopf.AsSpan(4), gross);
            // The total length includes the 8-byte head and a trailing 4-byte copy of the length;
            // for a section header the 4-byte magic has also been read, hence 12.
            var rest = (int)gesamt - (typ == Abschnittskopf ? 12 : 8);
            if (gesamt < 12 || gesamt > 1 << 26 || rest < 4) yield break;
            var inhalt = new byte[rest];
            if (Fuellen(s, inhalt) < rest) yield break;
            // k leaves out the trailing copy of the block length.
            ReadOnlySpan<byte> k = inhalt.AsSpan(0, rest - 4);

            switch (typ)
            {
                case Schnittstelle when k.Length >= 8:
                    schnittstellen.Add(SchnittstelleLesen(k, gross));
                    break;
                case ErweitertesPaket when k.Length >= 20:
                case AltesPaket when k.Length >= 20:
                {
                    // The old packet block has a 16-bit interface ID, the enhanced block a 32-bit
                    // one; both have a 20-byte fixed part before the data.
                    var nr = typ == AltesPaket ? U16(k, gross) : (int)U32(k, gross);
                    var zeit = ((ulong)U32(k[4..], gross) << 32) | U32(k[8..], gross);
                    var laenge = (int)U32(k[12..], gross);
                    if (laenge < 0 || 20 + laenge > k.Length) yield break;
                    // An unknown interface falls back to link type 1 with microsecond resolution
                    // and no offset.
                    var (linktyp, tje, versatz) = nr < schnittstellen.Count ? schnittstellen[nr] : (1, 10m, 0);
                    // With tje 10, a raw timestamp of 1,000,000 gives 10,000,000 ticks, one second
                    // past the epoch plus the offset.
                    var ticks = UnixTicks + versatz * 10_000_000 + (long)(zeit * tje);
                    yield return new Rohrahmen(++nummer, ticks, linktyp, k.Slice(20, laenge).ToArray());
                    break;
                }
                case EinfachesPaket when k.Length >= 4:
                {
                    // The simple block holds only the original length, so it is clamped to the
                    // bytes present; it carries no timestamp, so every such frame gets UnixTicks.
                    var laenge = Math.Min((int)U32(k, gross), k.Length - 4);
                    var linktyp = schnittstellen.Count > 0 ? schnittstellen[0].Linktyp : 1;
                    yield return new Rohrahmen(++nummer, UnixTicks, linktyp, k.Slice(4, laenge).ToArray());
                    break;
                }
                case Geheimnisse when k.Length >= 8:
                {
                    var art = U32(k, gross);
                    // The secret's length is clamped to the bytes present in the block.
                    var laenge = (int)Math.Min(U32(k[4..], gross), (uint)(k.Length - 8));
                    block?.Invoke(art, k.Slice(8, laenge).ToArray());
                    break;
                }
            }
        }
    }

    /// <summary>Linktyp, Ticks je Zeiteinheit (if_tsresol) und Sekundenversatz (if_tsoffset) einer Schnittstelle.</summary>
    private static (int, decimal, long) SchnittstelleLesen(ReadOnlySpan<byte> k, bool gross)
    {
        int linktyp = U16(k, gross);
        var tje = 10m; // microseconds
        long versatz = 0;
        // Options start after link type, a reserved field and the snapshot length, 8 bytes in all.
        var o = 8;
        while (o + 4 <= k.Length)
        {
            int code = U16(k[o..], gross);
            int laenge = U16(k[(o + 2)..], gross);
            // Code 0 ends the option list; an option running past the data also stops reading.
            if (code == 0 || o + 4 + laenge > k.Length) break;
            var wert = k.Slice(o + 4, laenge);
            if (code == 9 && laenge >= 1)
            {
                var stellen = wert[0] & 0x7F;
                var je = 1m;
                // The high bit selects powers of two, otherwise of ten: value 9 gives 10^9 units
                // per second, so tje = 10^7 / 10^9 = 0.01 ticks per unit, and value 6 gives 10.
                for (var i = 0; i < stellen; i++) je *= (wert[0] & 0x80) != 0 ? 2 : 10;
                tje = 10_000_000m / je;
            }
            else if (code == 14 && laenge >= 8)
            {
                versatz = gross ? BinaryPrimitives.ReadInt64BigEndian(wert) : BinaryPrimitives.ReadInt64LittleEndian(wert);
            }
            // Option values are padded to four bytes: a length of 5 moves on by 4 + 8.
            o += 4 + ((laenge + 3) & ~3);
        }
        return (linktyp, tje, versatz);
    }

    private static uint U32(ReadOnlySpan<byte> d, bool gross) => gross ? BinaryPrimitives.ReadUInt32BigEndian(d) : BinaryPrimitives.ReadUInt32LittleEndian(d);

    private static ushort U16(ReadOnlySpan<byte> d, bool gross) => gross ? BinaryPrimitives.ReadUInt16BigEndian(d) : BinaryPrimitives.ReadUInt16LittleEndian(d);

    /// <summary>Liest, bis der Puffer voll ist oder die Datei endet; gibt die Zahl der Bytes.</summary>
    private static int Fuellen(Stream s, Span<byte> puffer)
    {
        var n = 0;
        while (n < puffer.Length)
        {
            // Stream.Read may return fewer bytes than asked, and 0 means the end of the stream.
            var r = s.Read(puffer[n..]);
            if (r == 0) break;
            n += r;
        }
        return n;
    }
}
