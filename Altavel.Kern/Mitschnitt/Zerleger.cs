/*
 * Turns raw capture frames into Transportpaket records. Zerlegen reads the link-layer header for
 * the frame's link type to find the EtherType and the IP offset, then hands off to Ipv4 or Ipv6,
 * and both finish in Transportschicht, which accepts only UDP or TCP. IPv4 fragments are held in
 * _offen across calls and yield nothing until a gapless chain from offset zero reaches the known
 * total. The payload is marked by offset and length inside the frame's own buffer or the
 * reassembled one, not copied.
 */
using System.Buffers.Binary;
using System.Net;

namespace Altavel.Kern.Mitschnitt;

/// <summary>
/// Zerlegt Rohrahmen bis zur Transportschicht: Ethernet-Kopf (auch mit 802.1Q-Laschen), SLL, lokaler
/// Verkehr, Null-Kopf, raw IP - IPv4 mit Bruchstueck-Zusammenbau und IPv6 mit Erweiterungskoepfen.
/// </summary>
public sealed class Zerleger
{
    /// <summary>Bruchstuecke, die wegen fehlender Reihenfolge nie enden, duerfen den Speicher nicht fuellen.</summary>
    private readonly Dictionary<(uint Von, uint Nach, ushort Kennung, byte Art), Bruchstuecke> _offen = new();

    /// <summary>Ein Rahmen - oder null, wenn der Transport nichts Verfolgbares traegt (ARP, IPv6 ohne UDP/TCP).</summary>
    public Transportpaket? Zerlegen(Rohrahmen r)
    {
        byte[] d = r.Daten;
        int ip;
        int art;
        // When the switch ends, ip is the IP header's offset in d and art is the EtherType (0x0800
        // IPv4, 0x86DD IPv6); an unlisted link type yields null.
        switch (r.Linktyp)
        {
            case 1: // Ethernet - mit durchgereichten 802.1Q-Laschen
            {
                if (d.Length < 14) return null;
                art = (d[12] << 8) | d[13];
                ip = 14;
                // Each VLAN tag is four bytes with the inner EtherType in its last two, so one
                // 0x8100 tag leaves ip at 18.
                while (art is 0x8100 or 0x88A8 or 0x9100 && d.Length >= ip + 4)
                {
                    art = (d[ip + 2] << 8) | d[ip + 3];
                    ip += 4;
                }
                break;
            }
            case 113: // Linux SLL - Ethertyp nach 14 Byte
                if (d.Length < 16) return null;
                art = (d[14] << 8) | d[15];
                ip = 16;
                break;
            case 276: // Linux SLL v2 - 20 Byte Kopf
                if (d.Length < 20) return null;
                art = (d[0] << 8) | d[1];
                ip = 20;
                break;
            case 0: // Null-Kopf / Loopback - Adressfamilie in Rechnerreihenfolge
            case 108:
            {
                if (d.Length < 4) return null;
                // The family word is in the writer's byte order: bytes 00 00 00 02 read
                // little-endian give 0x02000000, above 0xFFFF, so the big-endian read yields 2,
                // IPv4.
                uint fam = BinaryPrimitives.ReadUInt32LittleEndian(d);
                if (fam > 0xFFFF) fam = BinaryPrimitives.ReadUInt32BigEndian(d);
                art = fam == 2 ? 0x0800
                    : fam is 24 or 28 or 30 ? 0x86DD
                    : 0;
                ip = 4;
                break;
            }
            case 12: // rohes IP - Version aus dem ersten Halbbyte
            case 14:
            case 101:
                if (d.Length < 1) return null;
                // Any version nibble other than 6 is tried as IPv4, and Ipv4 rejects it unless the
                // nibble is 4.
                art = (d[0] >> 4) == 6 ? 0x86DD : 0x0800;
                ip = 0;
                break;
            case 228: art = 0x0800; ip = 0; break; // ipv4 roh
            case 229: art = 0x86DD; ip = 0; break; // ipv6 roh
            default: return null;
        }
        return art switch
        {
            0x0800 => Ipv4(r, d, ip),
            0x86DD => Ipv6(r, d, ip),
            _ => null,
        };
    }

    // ----- IPv4 mit Bruchstueck-Zusammenbau -----
    private Transportpaket? Ipv4(Rohrahmen r, byte[] d, int ip)
    {
        if (d.Length < ip + 20 || (d[ip] >> 4) != 4) return null;
        // IHL counts 32-bit words, so a first byte of 0x45 gives 20 bytes.
        int ihl = (d[ip] & 0x0F) * 4;
        if (ihl < 20 || d.Length < ip + ihl) return null;
        int gesamt = (d[ip + 2] << 8) | d[ip + 3];
        // A total length below the header size, such as 0, is ignored and the frame's end is used;
        // otherwise trailing padding past the total is cut off.
        int ende = gesamt >= ihl ? Math.Min(d.Length, ip + gesamt) : d.Length;
        byte proto = d[ip + 9];
        int dscp = d[ip + 1] >> 2;
        uint von = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(ip + 12, 4));
        uint an = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(ip + 16, 4));
        int flag = (d[ip + 6] << 8) | d[ip + 7];
        bool mehr = (flag & 0x2000) != 0;
        // The offset counts 8-byte units: a field of 0x20B9 sets more-fragments and gives 185 * 8
        // = 1480.
        int abVersch = (flag & 0x1FFF) * 8;
        byte[] inhalt = d;
        int al = ip + ihl, le = ende - al;

        if (mehr || abVersch > 0)
        {
            var schluessel = (von, an, (ushort)((d[ip + 4] << 8) | d[ip + 5]), proto);
            if (!_offen.TryGetValue(schluessel, out var b)) _offen[schluessel] = b = new Bruchstuecke();
            b.Zuletzt = r.Ticks;
            // A repeated offset replaces the earlier part, so duplicates do not pile up.
            b.Teile[abVersch] = d.AsSpan(al, Math.Max(0, le)).ToArray();
            // Only the last fragment tells the total: offset 1480 with 520 payload bytes gives
            // 2000.
            if (!mehr) b.Gesamt = abVersch + Math.Max(0, le);
            // While the total is still unknown nothing can finish, and this is the only place old
            // entries are pruned.
            if (b.Gesamt < 0) { Aufraeumen(r.Ticks); return null; }
            // geschlossene Kette ab Versatz Null?
            int lueckenlosBis = 0;
            // Teile is sorted by offset, so one walk checks coverage: parts at 0 (1480 bytes) and
            // 1480 (520 bytes) reach 2000 with no gap, while a lowest part at 8 returns null at
            // once.
            foreach (var (o, teil) in b.Teile)
            {
                if (o > lueckenlosBis) return null;
                lueckenlosBis = Math.Max(lueckenlosBis, o + teil.Length);
            }
            if (lueckenlosBis < b.Gesamt) return null;
            inhalt = new byte[b.Gesamt];
            // Parts running past the total are cut so the copy stays inside inhalt.
            foreach (var (o, teil) in b.Teile) Array.Copy(teil, 0, inhalt, o, Math.Min(teil.Length, b.Gesamt - o));
            _offen.Remove(schluessel);
            al = 0; le = inhalt.Length;
        }
        return Transportschicht(r, proto, IpText(von), IpText(an), dscp, inhalt, al, le);
    }

    // ----- IPv6 mit Erweiterungskoepfen -----
    private Transportpaket? Ipv6(Rohrahmen r, byte[] d, int ip)
    {
        if (d.Length < ip + 40 || (d[ip] >> 4) != 6) return null;
        int laenge = (d[ip + 4] << 8) | d[ip + 5];
        byte proto = d[ip + 6];
        string von = new IPAddress(d.AsSpan(ip + 8, 16)).ToString();
        string an = new IPAddress(d.AsSpan(ip + 24, 16)).ToString();
        int o = ip + 40;
        // A payload length of 0 is taken as unknown, and the frame end is used.
        int ende = laenge > 0 ? Math.Min(d.Length, o + laenge) : d.Length;
        // Hop-by-hop (0), routing (43), destination options (60) and fragment (44) headers are
        // skipped in turn, each naming the next protocol in its first byte.
        while (proto is 0 or 43 or 60 or 44)
        {
            if (o + 8 > ende) return null;
            if (proto == 44)
            {
                // nur unzerteilte Pakete - Bruchstuecke werden nicht zusammengesetzt
                int versch = ((d[o + 2] << 8) | d[o + 3]) & 0xFFF8;
                bool mehr = (d[o + 3] & 0x01) != 0;
                // Only an unfragmented packet, with offset and more flag both zero, passes the
                // fragment header.
                if (versch != 0 || mehr) return null;
                proto = d[o];
                o += 8;
            }
            else
            {
                proto = d[o];
                // The length byte counts 8-byte units beyond the first eight, so 1 skips 16 bytes;
                // if this overshoots ende, Transportschicht gets a negative length and returns
                // null.
                o += (d[o + 1] + 1) * 8;
            }
        }
        return Transportschicht(r, proto, von, an, null, d, o, ende - o);
    }

    /// <summary>Der eingepackte Gespraechsstoff - UDP und TCP, sonst nichts.</summary>
    private static Transportpaket? Transportschicht(Rohrahmen r, byte proto, string q, string z, int? dscp, byte[] d, int o, int laenge)
    {
        if (laenge < 8 || o + laenge > d.Length) return null;
        if (proto == 17)
        {
            int ul = (d[o + 4] << 8) | d[o + 5];
            // The UDP length includes its 8-byte header and is capped by the IP payload: ul 100
            // with laenge 120 gives 92 bytes, and an ul below 8, such as 0, falls back to laenge -
            // 8.
            int nutz = ul >= 8 ? Math.Min(laenge, ul) - 8 : laenge - 8;
            return new Transportpaket
            {
                Rahmen = r.Nummer,
                Ticks = r.Ticks,
                Epoche = r.Epoche,
                Art = Transport.Udp,
                Quelle = q,
                Ziel = z,
                Quellport = (d[o] << 8) | d[o + 1],
                Zielport = (d[o + 2] << 8) | d[o + 3],
                Dscp = dscp,
                Daten = d,
                Anfang = o + 8,
                Laenge = Math.Max(0, nutz),
            };
        }
        if (proto == 6)
        {
            if (laenge < 20) return null;
            // The data offset is the high nibble in 32-bit words: 0x50 gives 20, 0x80 gives 32
            // with options.
            int kopf = (d[o + 12] >> 4) * 4;
            if (kopf < 20 || kopf > laenge) return null;
            return new Transportpaket
            {
                Rahmen = r.Nummer,
                Ticks = r.Ticks,
                Epoche = r.Epoche,
                Art = Transport.Tcp,
                Quelle = q,
                Ziel = z,
                Quellport = (d[o] << 8) | d[o + 1],
                Zielport = (d[o + 2] << 8) | d[o + 3],
                Dscp = dscp,
                Folgenummer = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(o + 4, 4)),
                TcpFlaggen = d[o + 13],
                Daten = d,
                Anfang = o + kopf,
                Laenge = laenge - kopf,
            };
        }
        return null;
    }

    private void Aufraeumen(long jetzt)
    {
        // Pruning starts only at 256 open datagrams, then drops those whose last fragment came
        // more than 30 seconds earlier by the frames' own ticks.
        if (_offen.Count < 256) return;
        foreach (var sch in _offen.Where(x => jetzt - x.Value.Zuletzt > 30L * TimeSpan.TicksPerSecond).Select(x => x.Key).ToList())
            _offen.Remove(sch);
    }

    /// <summary>
    /// Renders the big-endian word in dotted form: 0xC0A80001 gives 192.168.0.1.
    /// </summary>
    private static string IpText(uint a) => $"{a >> 24}.{(a >> 16) & 0xFF}.{(a >> 8) & 0xFF}.{a & 0xFF}";

    /// <summary>Ein unfertiges Datagramm - Teile je Versatz, damit Doppelungen nichts durcheinanderwuerfeln.</summary>
    private sealed class Bruchstuecke
    {
        public long Zuletzt;
        public readonly SortedDictionary<int, byte[]> Teile = new();
        /// <summary>
        /// It stays -1 until the fragment with the more flag clear arrives.
        /// </summary>
        public int Gesamt = -1; // unbekannt, solange das letzte Stueck fehlt
        public byte[] Kopf = Array.Empty<byte>();
    }
}
