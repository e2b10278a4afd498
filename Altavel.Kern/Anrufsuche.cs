using System.Collections.Concurrent;
using Altavel.Kern.Mitschnitt;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Kern;

/// <summary>
/// Findet die Anrufe in der Signalisierung: fasst die SIP-Dialoge, die über den eigenen Server
/// zum selben Gespräch gehören, zu einem Treffer zusammen — das Bein nach außen (Anbieter), das
/// Bein zum Nebenanschluss und weitere Beine, etwa eines Sammelrufs.
/// </summary>
public static class Anrufsuche
{
    /// <summary>Die zuletzt gelesenen Dateien: je Datei wird SIP und TLS in einem Durchgang gelesen.</summary>
    private static readonly ConcurrentDictionary<string, (DateTime Stand, long Laenge, Schluesselbund Bund, Siplesung Lesung)> Gelesen = new();

    /// <summary>So weit dürfen die INVITEs zweier Beine eines Anrufs auseinanderliegen.</summary>
    private static readonly TimeSpan Weiterleitung = TimeSpan.FromSeconds(60);

    /// <summary>Die SIP-Zeilen eines Mitschnitts; eine Datei, die kein Mitschnitt ist, hat keine.</summary>
    public static List<SipPacket> SipLesen(string datei) => Lesen(datei).Sip;

    /// <summary>Die TLS-Verbindungen eines Mitschnitts.</summary>
    public static IEnumerable<Tlsverbindung> TlsLesen(string datei) => Lesen(datei).Tls;

    private static Siplesung Lesen(string datei)
    {
        var info = new FileInfo(datei);
        var stand = info.Exists ? info.LastWriteTimeUtc : default;
        var laenge = info.Exists ? info.Length : -1;
        var bund = Schluesselbund.Aktuell;
        if (Gelesen.TryGetValue(datei, out var alt) && alt.Stand == stand && alt.Laenge == laenge && alt.Bund == bund) return alt.Lesung;
        Siplesung lesung;
        try
        {
            lesung = Mitschnittleser.SipUndDns(datei, bund);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            lesung = new Siplesung([], [], []);
        }
        // A new key ring reads anew.
        foreach (var (pfad, eintrag) in Gelesen)
        {
            if (eintrag.Bund != bund) Gelesen.TryRemove(pfad, out _);
        }
        Gelesen[datei] = (stand, laenge, bund, lesung);
        return lesung;
    }

    /// <summary>Nur die Dateien des letzten Lesens bleiben; die anderen werden vergessen.</summary>
    public static void Behalten(IEnumerable<string> dateien)
    {
        foreach (var pfad in Gelesen.Keys.Except(dateien)) Gelesen.TryRemove(pfad, out _);
    }

    /// <summary>Fasst die Dialoge zu Anrufen zusammen, ein Treffer je Anruf.</summary>
    public static List<Anruftreffer> Finden(IReadOnlyList<SipPacket> sip, Anrufanfrage anfrage)
    {
        List<SipDialog> dialoge = [.. TraceEngine.BuildDialogs(sip.OrderBy(p => p.Timestamp ?? DateTime.MinValue))
            .Where(d => Invite(d) is not null)
            .OrderBy(d => Invite(d)!.Timestamp ?? DateTime.MinValue)];
        var server = Drehscheibe(dialoge);
        List<Anruftreffer> treffer = [];
        HashSet<SipDialog> vergeben = [];
        foreach (var erster in dialoge)
        {
            if (!vergeben.Add(erster)) continue;
            List<SipDialog> beine = [erster];
            if (server.Length > 0 && erster.Ips.Contains(server))
            {
                foreach (var d in dialoge)
                {
                    if (!vergeben.Contains(d) && d.Ips.Contains(server) && Gehoert(beine, d))
                    {
                        beine.Add(d);
                        vergeben.Add(d);
                    }
                }
            }
            treffer.Add(Treffer(beine, server, anfrage));
        }
        return treffer;
    }

    /// <summary>
    /// Gehört ein Dialog zum Anruf: sein INVITE kommt, solange ein Bein läuft, höchstens eine
    /// Minute nach dem ersten, und eine Nummer stimmt überein.
    /// </summary>
    private static bool Gehoert(List<SipDialog> beine, SipDialog d)
    {
        var beginn = Invite(d)!.Timestamp;
        var erster = Invite(beine[0])!.Timestamp;
        if (beginn is not { } b || erster is not { } e || b < e || b - e > Weiterleitung) return false;
        if (!beine.Any(x => Zeiten(x).Ende is not { } ende || ende >= b)) return false;
        HashSet<string> nummern = [.. beine.SelectMany(Nummern)];
        return Nummern(d).Any(nummern.Contains);
    }

    private static IEnumerable<string> Nummern(SipDialog d)
    {
        var invite = Invite(d)!;
        return new[] { invite.FromUser, invite.ToUser }.Where(n => n.Length > 0).Select(PhoneNumber.Canonical);
    }

    private static Anruftreffer Treffer(List<SipDialog> beine, string server, Anrufanfrage anfrage)
    {
        // The outside leg carries phone numbers; the legs to extensions carry short numbers.
        var extern_ = beine.OrderBy(d => Nummern(d).Count(n => !IstRufnummer(n))).First();
        List<SipDialog> andere = [.. beine.Where(d => d != extern_)];
        // Of several extensions, the one that answered is the agent.
        var agent = andere.OrderBy(d => Zeiten(d).Angenommen is null).FirstOrDefault();
        var invite = Invite(extern_)!;
        var (beginn, angenommen, ende) = Zeiten(extern_);
        var t = new Anruftreffer
        {
            Anfrage = anfrage,
            Extern = extern_,
            Agent = agent,
            AgentEndabstand = agent is not null && Zeiten(agent).Ende is { } a && ende is { } b ? Math.Abs((a - b).TotalSeconds) : null,
            Ausgehend = server.Length > 0 && invite.Source == server,
            Server = server,
            Trunk = extern_.Ips.FirstOrDefault(ip => ip != server) ?? "",
            NummerA = invite.FromUser,
            NummerB = invite.ToUser,
            Beginn = beine.Select(d => Zeiten(d).Beginn).Min() ?? beginn,
            Angenommen = angenommen,
            Ende = ende,
            Schlusscode = Antworten(extern_).LastOrDefault(m => int.Parse(m.StatusCode) >= 300)?.StatusCode ?? "",
        };
        t.WeitereBeine.AddRange(andere.Where(d => d != agent));
        t.Mitschnitte.AddRange(beine.SelectMany(d => d.Messages).Select(m => m.FilePath).Where(p => p.Length > 0).Distinct());
        return t;
    }

    private static SipPacket? Invite(SipDialog d) => d.Messages.FirstOrDefault(m => m.Method == "INVITE");

    /// <summary>Die Schlussantworten auf das INVITE, der Zeit nach.</summary>
    private static IEnumerable<SipPacket> Antworten(SipDialog d) => d.Messages
        .Where(m => m.CSeq.Contains("INVITE", StringComparison.OrdinalIgnoreCase) && int.TryParse(m.StatusCode, out var c) && c >= 200)
        .OrderBy(m => m.Timestamp);

    /// <summary>
    /// Beginn (das INVITE), Annahme (das erste 200 darauf) und Ende eines Dialogs: das erste BYE
    /// oder CANCEL, ohne Annahme die Schlussantwort, sonst die letzte Nachricht.
    /// </summary>
    public static (DateTime? Beginn, DateTime? Angenommen, DateTime? Ende) Zeiten(SipDialog dialog)
    {
        var beginn = Invite(dialog)?.Timestamp;
        var angenommen = Antworten(dialog).FirstOrDefault(m => m.StatusCode == "200")?.Timestamp;
        var ende = dialog.Messages.Where(m => m.Method is "BYE" or "CANCEL").Min(m => m.Timestamp)
            ?? (angenommen is null ? Antworten(dialog).LastOrDefault()?.Timestamp : null)
            ?? dialog.End;
        return (beginn, angenommen, ende);
    }

    /// <summary>
    /// Der eigene Server: die Adresse, die an den meisten Anrufen teilnimmt, wenn es wenigstens
    /// zwei sind; sonst leer.
    /// </summary>
    public static string Drehscheibe(IReadOnlyList<SipDialog> anrufe)
    {
        var zaehlung = anrufe.Where(d => Invite(d) is not null)
            .SelectMany(d => d.Ips)
            .GroupBy(ip => ip)
            .Select(g => (Ip: g.Key, Anzahl: g.Count()))
            .OrderByDescending(x => x.Anzahl)
            .ToList();
        if (zaehlung.Count == 0 || zaehlung[0].Anzahl < 2) return "";
        // A tie names no server.
        return zaehlung.Count > 1 && zaehlung[1].Anzahl == zaehlung[0].Anzahl ? "" : zaehlung[0].Ip;
    }

    /// <summary>Eine Rufnummer, keine Nebenstelle: nur Ziffern (vorn ein +), wenigstens sieben.</summary>
    public static bool IstRufnummer(string nummer)
    {
        var ziffern = nummer.StartsWith('+') ? nummer[1..] : nummer;
        return ziffern.Length >= 7 && ziffern.All(char.IsAsciiDigit);
    }
}
