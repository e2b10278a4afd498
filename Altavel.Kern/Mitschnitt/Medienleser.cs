/*
 * Recognises RTP and RTCP in UDP payloads by header shape and decodes them into RtpPaket and
 * RtcpPaket records. Rtp and Rtcp first run the version and size checks in IstRtp and IstRtcp, so
 * their later slicing stays within the payload. IstFremdport lets callers exclude a fixed set of
 * ports.
 */
using System.Buffers.Binary;

namespace Altavel.Kern.Mitschnitt;

/// <summary>RTP und RTCP.</summary>
public static class Medienleser
{
    private static readonly HashSet<int> Fremdports =
    [
        53, 67, 68, 69, 123, 137, 138, 161, 162, 500, 514, 1900, 3478, 3479, 4500, 5060, 5061, 5353, 5355
    ];

    public static bool IstFremdport(int port) => Fremdports.Contains(port);

    /// <summary>
    /// Requires version 2, packet type 200 to 207, and room for the first packet's length field,
    /// which counts 32-bit words minus one; a length of 6 needs 28 bytes.
    /// </summary>
    public static bool IstRtcp(ReadOnlySpan<byte> d) =>
        d.Length >= 8 && d[0] >> 6 == 2 && d[1] is >= 200 and <= 207 &&
        ((d[2] << 8 | d[3]) + 1) * 4 <= d.Length;

    public static bool IstRtp(ReadOnlySpan<byte> d)
    {
        if (d.Length < 12 || d[0] >> 6 != 2) return false;
        int pt = d[1] & 0x7F;
        // With the marker bit set, RTCP types 200 to 204 read as 72 to 76 here (200 & 0x7F = 72),
        // so those values are rejected.
        if (pt is >= 72 and <= 76) return false;          // RTCP-Nachbarschaft
        int csrc = d[0] & 0x0F;
        // The header is 12 bytes plus 4 per CSRC, and an extension adds 4 bytes plus its word
        // count; 2 CSRCs and a one-word extension give 28.
        int kopf = 12 + csrc * 4;
        if ((d[0] & 0x10) != 0)                           // Erweiterung
        {
            if (d.Length < kopf + 4) return false;
            kopf += 4 + (d[kopf + 2] << 8 | d[kopf + 3]) * 4;
        }
        return kopf <= d.Length;
    }

    /// <summary>Zerlegt ein als RTP erkanntes Paket; <c>null</c>, wenn es keines ist.</summary>
    public static RtpPaket? Rtp(Transportpaket t, bool nutzlastBehalten = true)
    {
        var d = t.Nutzlast;
        if (!IstRtp(d)) return null;
        int csrc = d[0] & 0x0F;
        // Recomputed as in IstRtp, which has already checked that this length fits.
        int kopf = 12 + csrc * 4;
        if ((d[0] & 0x10) != 0)
            kopf += 4 + (d[kopf + 2] << 8 | d[kopf + 3]) * 4;

        // Auffüllung am Ende abziehen
        int enden = d.Length;
        if ((d[0] & 0x20) != 0 && enden > kopf)
        {
            int fuellung = d[enden - 1];
            // The last byte counts padding and is ignored if it is zero or larger than the
            // payload; with 100 bytes, a 12-byte header and a last byte of 4, the payload is bytes
            // 12 to 96.
            if (fuellung > 0 && fuellung <= enden - kopf) enden -= fuellung;
        }

        int pt = d[1] & 0x7F;
        // The payload is copied only when requested, when it is non-empty and when the payload
        // type is not 13.
        return new RtpPaket
        {
            Zeit = t.Epoche, Quelle = t.Quelle, Quellport = t.Quellport,
            Ziel = t.Ziel, Zielport = t.Zielport, Dscp = t.Dscp,
            Ssrc = BinaryPrimitives.ReadUInt32BigEndian(d[8..]),
            Seq = d[2] << 8 | d[3],
            Zeitstempel = BinaryPrimitives.ReadUInt32BigEndian(d[4..]),
            Pt = pt, Marker = (d[1] & 0x80) != 0,
            Nutzlast = nutzlastBehalten && pt != 13 && enden > kopf
                ? d[kopf..enden].ToArray() : null
        };
    }

    /// <summary>Zerlegt ein RTCP-Paket (ggf. Sammelpaket); <c>null</c>, wenn keines.</summary>
    public static RtcpPaket? Rtcp(Transportpaket t)
    {
        var d = t.Nutzlast;
        if (!IstRtcp(d)) return null;
        int i = 0;
        bool senderbericht = false;
        uint mitte = 0;
        var bloecke = new List<RtcpBlock>();
        uint absender = 0;
        bool erster = true;
        // Walks a compound packet one subpacket at a time and stops at a non-version-2 header or
        // at a length past the end; blocks read before that are kept.
        while (i + 4 <= d.Length && d[i] >> 6 == 2)
        {
            int n = d[i] & 0x1F, pt = d[i + 1], len = ((d[i + 2] << 8 | d[i + 3]) + 1) * 4;
            if (i + len > d.Length) break;
            var p = d.Slice(i, len);
            if ((pt == 200 || pt == 201) && p.Length >= 8)
            {
                // Absender is the SSRC of the first subpacket, whatever its type.
                if (erster) absender = BinaryPrimitives.ReadUInt32BigEndian(p[4..]);
                int kopf = 8;
                if (pt == 200)
                {
                    senderbericht = true;
                    if (p.Length >= 28 && mitte == 0)
                    {
                        uint sek = BinaryPrimitives.ReadUInt32BigEndian(p[8..]);
                        uint bruch = BinaryPrimitives.ReadUInt32BigEndian(p[12..]);
                        // Only the first sender report sets this value, from the low 16 bits of
                        // the seconds and the high 16 bits of the fraction; 0x83AA7E80 and
                        // 0x40000000 give 0x7E804000.
                        mitte = (sek & 0xFFFF) << 16 | bruch >> 16;
                    }
                    // After the 8-byte header, sender reports carry 20 more bytes before their
                    // blocks, and receiver reports carry none.
                    kopf = 28;
                }
                for (int k = 0; k < n && kopf + 24 <= p.Length; k++, kopf += 24)
                {
                    var r = p.Slice(kopf, 24);
                    int verlust = r[5] << 16 | r[6] << 8 | r[7];
                    // Sign-extends the 24-bit count, so 0xFFFFFF becomes -1.
                    if ((verlust & 0x800000) != 0) verlust -= 0x1000000;
                    bloecke.Add(new RtcpBlock(BinaryPrimitives.ReadUInt32BigEndian(r), r[4], verlust,
                        BinaryPrimitives.ReadUInt32BigEndian(r[12..]),
                        BinaryPrimitives.ReadUInt32BigEndian(r[16..]),
                        BinaryPrimitives.ReadUInt32BigEndian(r[20..])));
                }
            }
            else if (erster && p.Length >= 8)
                absender = BinaryPrimitives.ReadUInt32BigEndian(p[4..]);
            erster = false;
            i += len;
        }
        var paket = new RtcpPaket
        {
            Zeit = t.Epoche, Quelle = t.Quelle, Quellport = t.Quellport,
            Ziel = t.Ziel, Zielport = t.Zielport, Absender = absender,
            IstSenderbericht = senderbericht, NtpMitte = mitte
        };
        paket.Bloecke.AddRange(bloecke);
        return paket;
    }
}
