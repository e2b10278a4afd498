/*
 * Decodes UDP DNS messages on port 53 into DnsPaket records. It reads header fields, the first
 * question's name and type, and the TTL of the first answer or authority record. A query stores
 * its capture time under its ID and endpoints, and the matching response removes that entry to get
 * the round trip.
 */
using System.Buffers.Binary;
using System.Text;

namespace Altavel.Kern.Mitschnitt;

/// <summary>
/// Zustandsbehaftet: ordnet Antworten ihren Anfragen zu, um die Umlaufzeit zu messen.
/// </summary>
public sealed class Dnsleser
{
    /// <summary>
    /// The key is the ID, the querier's address and port, and the queried address; a response finds
    /// it by swapping source and destination.
    /// </summary>
    private readonly Dictionary<(ushort Nr, string Befrager, int Port, string Befragter), double>
        _fragen = new();

    public DnsPaket? Lesen(Transportpaket t)
    {
        if (t.Art != Transport.Udp || (t.Quellport != 53 && t.Zielport != 53)) return null;
        var d = t.Nutzlast;
        if (d.Length < 12) return null;
        ushort nr = (ushort)(d[0] << 8 | d[1]);
        bool antwort = (d[2] & 0x80) != 0;
        int rcode = d[3] & 0x0F;
        int fragen = d[4] << 8 | d[5], antworten = d[6] << 8 | d[7];
        int o = 12;
        string name = ""; int art = 0;
        // Each question is a name plus 4 bytes of type and class, and only the first question is
        // kept.
        for (int i = 0; i < fragen; i++)
        {
            string n = Name(d, ref o);
            if (o + 4 > d.Length) return null;
            if (i == 0) { name = n; art = d[o] << 8 | d[o + 1]; }
            o += 4;
        }
        // TTL aus der ersten Antwort.
        int? ttl = null;
        int autoritaeten = d[8] << 8 | d[9];
        if (antwort && antworten + autoritaeten > 0)
        {
            // Skips the record name; type, class, TTL and data length need 10 bytes, with the TTL
            // at offset 4.
            Name(d, ref o);
            if (o + 10 <= d.Length)
                ttl = (int)BinaryPrimitives.ReadUInt32BigEndian(d[(o + 4)..]);
        }
        // Umlaufzeit: Anfrage … dazugehörige Antwort
        double? ms = null;
        // A query records its time and a response consumes it; for example, a query at 10.000 s
        // and a response at 10.012 s give 12 ms.
        if (!antwort)
            _fragen[(nr, t.Quelle, t.Quellport, t.Ziel)] = t.Epoche;
        else if (_fragen.Remove((nr, t.Ziel, t.Zielport, t.Quelle), out double anfrageZeit))
            ms = (t.Epoche - anfrageZeit) * 1000;
        var zeit = Zeit.Aus(t.Epoche);
        if (zeit is null) return null;
        return new DnsPaket(zeit.Value, t.Quelle, t.Ziel, antwort, name, art, ms,
            antwort ? rcode : null, ttl, antworten);
    }

    /// <summary>
    /// Reads labels joined by dots. A byte with top bits 11 is a pointer whose 14-bit offset is
    /// followed (C0 0C gives 12), and o then ends just after the first pointer. The 128-step limit
    /// stops pointer loops.
    /// </summary>
    private static string Name(ReadOnlySpan<byte> d, ref int o)
    {
        var sb = new StringBuilder();
        int i = o; bool gesprungen = false; int grenze = 0;
        while (i < d.Length && grenze++ < 128)
        {
            int n = d[i];
            if (n == 0) { i++; break; }
            if ((n & 0xC0) == 0xC0)
            {
                if (i + 1 >= d.Length) break;
                int ziel = (n & 0x3F) << 8 | d[i + 1];
                if (!gesprungen) o = i + 2;
                gesprungen = true; i = ziel;
            }
            else
            {
                i++;
                if (i + n > d.Length) break;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(d.Slice(i, n)));
                i += n;
            }
        }
        if (!gesprungen) o = i;
        return sb.ToString();
    }
}
