// Filter aus den Eigenschaften des Auftrags.
using System.Net;
using System.Net.Sockets;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Turns a job's port and host text into capture-filter expressions joined with "and" and "or".
/// </summary>
public static class Filterbau
{
    // "5060-5061, 5070"
    public static string Ports(string angabe)
    {
        // Entries are split on comma, semicolon or space. "5060-5061, 5070" gives "(portrange
        // 5060-5061 or port 5070)", and empty text gives null.
        var teile = new List<string>();
        foreach (var p in angabe.Split(new[] { ',', ';', ' ' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var s = p.Trim();
            var bereich = s.Split('-', 2);
            // A reversed range such as "5070-5060" fails here and also fails as a single number,
            // so it throws with that entry as the message.
            if (bereich.Length == 2 && ushort.TryParse(bereich[0], out var a)
                 && ushort.TryParse(bereich[1], out var e) && a <= e)
                teile.Add(a == e ? $"port {a}" : $"portrange {a}-{e}");
            else if (ushort.TryParse(s, out var einzeln))
                teile.Add($"port {einzeln}");
            else
                throw new FormatException(s);
        }
        return teile.Count == 0 ? null! : teile.Count == 1 ? teile[0]
            : "(" + string.Join(" or ", teile) + ")";
    }

    public static string Hosts(string angabe)
    {
        var teile = new List<string>();
        foreach (var h in angabe.Split(new[] { ',', ';', ' ' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var s = h.Trim();
            if (s.Contains('/'))
            {
                var a = s.Split('/', 2);
                // The prefix length may be 0–32 for IPv4 and 0–128 otherwise.
                if (!IPAddress.TryParse(a[0], out var ip) || !int.TryParse(a[1], out var laenge)
                     || laenge < 0 || laenge > (ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128))
                    throw new FormatException(s);
                // The capture filter refuses a network whose address has host bits set.
                IpBereich.AlsZahl(ip, out _, out var zahl);
                // If TryLesen cannot read the entry, it is still accepted.
                if (IpBereich.TryLesen(s, out var netz) && netz.Von != zahl) throw new FormatException(s);
                teile.Add($"net {s}");
            }
            else if (IPAddress.TryParse(s, out _))
                teile.Add($"host {s}");
            else
                throw new FormatException(s);
        }
        return teile.Count == 0 ? null! : teile.Count == 1 ? teile[0]
            : "(" + string.Join(" or ", teile) + ")";
    }

    /// <summary>
    /// Null and empty parts are dropped, so a job without hosts gets no trailing "and".
    /// </summary>
    static string Und(params string[] teile) => string.Join(" and ", teile.Where(t => !string.IsNullOrEmpty(t)));

    // Ohne Portangabe gelten die ueblichen SIP- und RTP-Ports.
    public static string Sip(Auftrag a) => Und(Ports(a.SipPorts) ?? "port 5060", Hosts(a.Hosts));

    public static string Rtp(Auftrag a) => Und("udp", Ports(a.RtpPorts) ?? "portrange 10000-20000", Hosts(a.Hosts));

    /// <summary>
    /// With the defaults and no hosts, this gives "(portrange 5060-5061 or (udp and portrange
    /// 10000-20000))", where only the RTP part is limited to UDP.
    /// </summary>
    public static string Beides(Auftrag a)
    {
        var sip = Ports(a.SipPorts) ?? "port 5060";
        var rtp = "udp and " + (Ports(a.RtpPorts) ?? "portrange 10000-20000");
        return Und($"({sip} or ({rtp}))", Hosts(a.Hosts));
    }

    /// <summary>
    /// Checks SIP ports, RTP ports and then hosts, and returns the first faulty entry as text, or
    /// null if all parse.
    /// </summary>
    public static string Pruefen(Auftrag a)
    {
        try { Ports(a.SipPorts); } catch (FormatException e) { return e.Message; }
        try { Ports(a.RtpPorts); } catch (FormatException e) { return e.Message; }
        try { Hosts(a.Hosts); } catch (FormatException e) { return e.Message; }
        return null;
    }
}
