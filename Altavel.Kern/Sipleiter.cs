/*
 * Builds a SIP ladder diagram from a call analysis. Bauen gathers the messages whose Call-ID
 * belongs to a leg, falling back to the legs' own packets, and sorts them by time. It then lays
 * out columns (caller side, own server, far side) and emits numbered rows with a severity and a
 * time offset. SdpPaar and Vergleich pair SDP offers with answers and line up their media
 * attributes. Kurz, Satz, Schwere and Teile format single messages.
 */
using Altavel.Kern.Mitschnitt;

namespace Altavel.Kern;

/// Ablaufleiter: SIP-Zeilen aller Beine
public sealed class Sipleiter
{
    public List<Leiterspalte> Spalten { get; } = [];
    public List<Leiterzeile> Zeilen { get; } = [];
    public DateTime? Beginn { get; private set; }

    public static Sipleiter Bauen(Anrufanalyse a)
    {
        var beinVon = new Dictionary<string, int>(StringComparer.Ordinal);
        // TryAdd keeps the first leg when two legs share a Call-ID, so such messages map to the
        // lower index.
        for (int i = 0; i < a.Beine.Count; i++) beinVon.TryAdd(a.Beine[i].Dialog.CallId, i);

        List<Sipnachricht> nachrichten = a.Daten?.Sip.Where(n => beinVon.ContainsKey(n.CallId)).ToList()
            ?? [];
        // Packets without a timestamp are dropped here because AusPaket would give them epoch 0
        // and sort them first.
        if (nachrichten.Count == 0)
            nachrichten = a.Beine.SelectMany(b => b.Dialog.Messages).Where(p => p.Timestamp is not null).Select(AusPaket).ToList();
        // The frame number breaks ties between messages with the same epoch.
        nachrichten = nachrichten.OrderBy(n => n.Epoche).ThenBy(n => n.Rahmen).ToList();

        var leiter = new Sipleiter();
        // With no messages the ladder has no columns or rows, and Beginn stays null.
        if (nachrichten.Count == 0) return leiter;
        string server = a.Treffer.Server;

        // Spalten: Anrufer links, eigenes System, Angerufener rechts
        var links = new List<string>();
        var rechts = new List<string>();
        foreach (Sipnachricht n in nachrichten)
            foreach (string ip in new[] { n.Quelle, n.Ziel })
            {
                if (ip.Length == 0 || ip == server || links.Contains(ip) ||
                    rechts.Contains(ip))
                    continue;
                (beinVon.GetValueOrDefault(n.CallId) == 0 && server.Length > 0
                    ? links : rechts).Add(ip);
            }
        foreach (string ip in links)
            leiter.Spalten.Add(new Leiterspalte(ip, Name(a, ip), false));
        if (server.Length > 0)
            leiter.Spalten.Add(new Leiterspalte(server, Sprache.T("Eigenes System"), true));
        foreach (string ip in rechts)
            leiter.Spalten.Add(new Leiterspalte(ip, Name(a, ip), false));

        double erste = nachrichten[0].Epoche;
        leiter.Beginn = Zeit.Aus(erste);
        // Returns -1 for an address that has no column, such as an empty one.
        int Spalte(string ip) => leiter.Spalten.FindIndex(s => s.Ip == ip);
        foreach (Sipnachricht n in nachrichten)
        {
            // Rows whose epoch gives no time are skipped, and numbering stays gap-free because it
            // uses Zeilen.Count + 1.
            if (Zeit.Aus(n.Epoche) is not { } zeit) continue;
            leiter.Zeilen.Add(new Leiterzeile(
                leiter.Zeilen.Count + 1,
                zeit,
                Spalte(n.Quelle),
                Spalte(n.Ziel),
                Kurz(n),
                n,
                beinVon.GetValueOrDefault(n.CallId),
                Schwere(n.Status),
                n.Epoche - erste));
        }
        return leiter;
    }

    private static string Name(Anrufanalyse a, string ip)
    {
        // Uses the title of the first leg whose packets name the address, otherwise the address
        // itself.
        foreach (Anrufbein b in a.Beine)
            if (b.Dialog.Messages.Any(m => m.Source == ip || m.Destination == ip))
                return b.Titel;
        return ip;
    }

    /// Kurzform für die Leiterzeile: Verb plus Hinweis auf angehängtes SDP
    public static string Kurz(Sipnachricht n)
    {
        string kopf = n.Methode.Length > 0 ? n.Methode : Satz(n.Status);
        // SDP counts as present when it has a connection address or at least one media line.
        return n.Sdp is { Verbindung.Length: > 0 } or { Medien.Count: > 0 }
            ? kopf + " (SDP)" : kopf;
    }

    public static string Satz(string code)
    {
        return code switch
        {
            "100" => "100 Trying",
            "180" => "180 Ringing",
            "181" => "181 Call Is Being Forwarded",
            "182" => "182 Queued",
            "183" => "183 Session Progress",
            "200" => "200 OK",
            "202" => "202 Accepted",
            _ => Anrufanalyse.SipText(code) is var t && t != code
                ? (t.StartsWith(code) ? t : code + " " + t) : code,
        };
    }

    public static Schwere Schwere(string status)
    {
        // Requests carry a non-numeric status, so they and all codes below 400 count as Gut.
        if (!int.TryParse(status, out int s) || s < 400) return Altavel.Kern.Schwere.Gut;
        // 503 gives Fehler, 487 gives Hinweis, and 404 or 699 gives Warnung.
        return (s >= 500 && s < 600) ? Altavel.Kern.Schwere.Fehler
            : s is 401 or 407 or 486 or 487 or 600 or 603 ? Altavel.Kern.Schwere.Hinweis : Altavel.Kern.Schwere.Warnung;
    }

    /// Angebot und Antwort eines Aushandlungspaares, zur angeklickten Zeile
    public (Leiterzeile? Angebot, Leiterzeile? Antwort) SdpPaar(Leiterzeile z)
    {
        Leiterzeile? angebot = null;
        var paare = new List<(Leiterzeile A, List<Leiterzeile> B)>();
        foreach (Leiterzeile x in Zeilen.Where(x => x.HatSdp &&
                 x.Nachricht.CallId == z.Nachricht.CallId))
        {
            // An SDP row opens a new pair when none is open, or when it is a request other than
            // ACK or PRACK; any other row becomes an answer. Example: INVITE, 183, 200 and ACK,
            // all carrying SDP, form one pair. The 200 closes it, so the ACK opens a new one.
            if (angebot == null || (x.IstAnfrage && x.Nachricht.Methode is not "ACK" and not "PRACK"))
            {
                angebot = x;
                paare.Add((x, []));
            }
            else
            {
                paare[paare.Count - 1].B.Add(x);
                if (x.Nachricht.Methode == "ACK" || x.Nachricht.Status.StartsWith('2'))
                    angebot = null; // der erste 2xx-Bescheid gewinnt
            }
        }
        foreach ((Leiterzeile a, List<Leiterzeile> b) in paare)
        {
            // For a clicked offer the first 2xx answer is preferred, otherwise the first answer,
            // which may be null. A row outside every pair yields (null, null).
            if (a == z) return (a, b.FirstOrDefault(x => x.Nachricht.Status.StartsWith('2')) ?? b.FirstOrDefault());
            if (b.Contains(z)) return (a, z);
        }
        return (null, null);
    }

    /// Gegenüberstellung von Angebot und Antwort
    public static List<Sdpzeile> Vergleich(Sipnachricht? angebot, Sipnachricht? antwort)
    {
        SdpAngebot? a = angebot?.Sdp is { } x ? Mitschnittleser.SdpAngebotAus(angebot, x) : null;
        SdpAngebot? b = antwort?.Sdp is { } y ? Mitschnittleser.SdpAngebotAus(antwort, y) : null;
        var zeilen = new List<Sdpzeile>();
        void rz(string feld, string x, string y, bool vergleichen = true) =>
            zeilen.Add(new Sdpzeile(feld, x, y, vergleichen && a != null && b != null && x != y));
        rz(Sprache.T("Medienadresse"), a == null ? "" : $"{a.Adresse}:{a.Port}",
            b == null ? "" : $"{b.Adresse}:{b.Port}", false);
        string sc(SdpAngebot? s) => s == null ? "" :
            string.Join(", ", s.Formate.Select(f => Codec(s, f)));
        // Offer 0,8,101 with answer 8,101 is not flagged; answer 18, or an empty answer list, is
        // flagged.
        bool abweichend = a != null && b != null &&
            (b.Formate.Count == 0 || !a.Formate.Contains(b.Formate[0]));
        zeilen.Add(new Sdpzeile(Sprache.T("Codecs"), sc(a), sc(b), abweichend));
        string sr(SdpAngebot? s) => s == null ? "" : s.Richtung.Length > 0 ? s.Richtung : "sendrecv";
        rz(Sprache.T("Richtung"), sr(a), sr(b));
        // A dash means SDP without ptime; an empty cell means that side has no SDP.
        rz("ptime", a?.Ptime is { } pa ? $"{pa} ms" : a != null ? "–" : "",
            b?.Ptime is { } pb ? $"{pb} ms" : b != null ? "–" : "");
        string td(SdpAngebot? s) => s == null ? "" :
            s.Rtpmap.Any(r => r.Value.Name.Equals("telephone-event",
                StringComparison.OrdinalIgnoreCase)) ? "RFC 4733" : "–";
        rz("DTMF", td(a), td(b));
        return zeilen;
    }

    private static string Codec(SdpAngebot s, int pt)
    {
        // An rtpmap entry wins, then a few static payload names. Payload 8 without rtpmap reads
        // "PCMA (8)", while 101 reads "101".
        if (s.Rtpmap.TryGetValue(pt, out (string Art, int Takt) r))
            return $"{r.Art}/{r.Takt} ({pt})";
        string name = pt switch
        {
            0 => "PCMU", 3 => "GSM", 8 => "PCMA", 9 => "G722", 13 => "CN", 18 => "G729",
            _ => "",
        };
        return name.Length > 0 ? $"{name} ({pt})" : pt.ToString();
    }

    /// Zerlegt den Text einer SIP-Nachricht an der Leerzeile in Kopf und Inhalt
    public static (string Kopf, string Inhalt) Teile(Sipnachricht n)
    {
        // CRLF is normalised first so the blank line is found as "\n\n"; without one, the whole
        // text is the header.
        string roh = n.Text.Replace("\r\n", "\n");
        int leer = roh.IndexOf("\n\n", StringComparison.Ordinal);
        return leer >= 0
            ? (roh[..leer], roh[(leer + 2)..].TrimEnd())
            : (roh.TrimEnd(), "");
    }

    private static Sipnachricht AusPaket(SipPacket p) => new()
    {
        Rahmen = p.Frame,
        Epoche = p.Timestamp is { } t ? new DateTimeOffset(t).ToUnixTimeMilliseconds() / 1000.0 : 0,
        Quelle = p.Source,
        Ziel = p.Destination,
        Quellport = int.TryParse(p.SourcePort, out int s) ? s : 0,
        Zielport = int.TryParse(p.DestinationPort, out int z) ? z : 0,
        Methode = p.Method,
        Status = p.StatusCode,
        CallId = p.CallId,
        VonNutzer = p.FromUser,
        AnNutzer = p.ToUser,
        VonAdresse = p.FromAddr,
        AnAdresse = p.ToAddr,
        UserAgent = p.UserAgent,
        CSeq = p.CSeq,
        Reason = p.Reason,
    };
}
