using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Altavel.Kern;

/// <summary>
/// Was ein Anruf bis zum INVITE an DNS gekostet hat – je Verbindungsversuch getrennt.
/// <para>
/// Es geht um die Spanne von der ersten DNS-Abfrage (oder dem Wählen) bis zum INVITE des letzten Versuchs,
/// und darin um jede DNS-Abfrage, die zum Anruf gehört. Das ist bloße Arithmetik über den vorhandenen Zeitstempeln.
/// </para>
/// </summary>
public sealed class Rufaufbau
{
    /// <summary>
    /// Der Zeitpunkt des Wählens – ohne ihn zählt die Uhr von der ersten DNS-Abfrage des Gesprächs.
    /// Mit ihm zählt der Aufbau vom Wählen.
    /// </summary>
    public DateTime? Gewaehlt { get; init; }

    /// <summary>Der Anfang des Rufaufbaus: ab dem Wählen der Nummer, sonst ab der ersten Abfrage, sonst ab dem ersten Versuch.</summary>
    public DateTime? Anfang => Gewaehlt
        ?? Versuche.FirstOrDefault()?.Dns.FirstOrDefault().An?.Zeit
        ?? Versuche.FirstOrDefault()?.Invite;

    /// <summary>Das Ende: der INVITE des letzten Versuchs.</summary>
    public DateTime? Ziel => Versuche.LastOrDefault()?.Invite;

    /// <summary>Wie viele Millisekunden bis zum letzten INVITE vergingen</summary>
    public double? GesamtMs => Anfang is { } a && Ziel is { } b && b >= a ? (b - a).TotalMilliseconds : null;

    /// <summary>Alle Abfragen aller Versuche, der Reihe nach</summary>
    public IEnumerable<(DnsPaket An, DnsPaket? Von)> AlleDns => Versuche.SelectMany(v => v.Dns);

    /// <summary>Wie viele DNS-Abfragen gestellt wurden, über alle Versuche</summary>
    public int Abfragen => AlleDns.Count();

    /// <summary>Wie viel Zeit je Versuch von der ersten Abfrage bis zum INVITE verging, aufsummiert.</summary>
    public double DnsMs => Versuche
        .Where(v => v.Dns.Count > 0)
        .Sum(v => (v.Invite - v.Dns[0].An.Zeit).TotalMilliseconds);

    /// <summary>In wie vielen Versuchen der Server eine Anmeldung verlangt hat</summary>
    public int Anmeldungen => Versuche.Count(v => v.Anmeldung is not null);

    /// <summary>Wie viele Millisekunden vom INVITE bis zur Aufforderung zur Anmeldung vergingen.</summary>
    public double? AnmeldungMs
    {
        get
        {
            // Only the first attempt that received a challenge is measured.
            Versuch? v = Versuche.FirstOrDefault(x => x.Anmeldung is not null);
            return v is { Anmeldung: { } a } ? (a - v.Invite).TotalMilliseconds : null;
        }
    }

    /// <summary>Die Server, an die gefragt worden ist (zumeist einer)</summary>
    public List<string> DnsServer => AlleDns.Select(d => d.An.Ziel).Distinct().ToList();

    public List<Versuch> Versuche { get; } = new();

    /// <summary>Abfragen über alle Versuche, die keine Antwort bekamen</summary>
    public int Unbeantwortet => AlleDns.Count(d => d.Von is null);

    /// <summary>Wie viele der Abfragen mit einem Fehlercode beantwortet wurden</summary>
    public int Fehler => AlleDns.Count(d => (d.Von?.Rcode ?? 0) > 0);

    /// <summary>
    /// Die größte TTL, die in den Antworten zu sehen war
    /// (s. <see cref="FragtDoppelt"/>).
    /// </summary>
    public int? GroessteTtl
        => AlleDns.Select(d => d.Von?.Ttl).Where(t => t is > 0).Max();

    /// <summary>
    /// Ob derselbe Name vom selben Typ mehr als einmal abgefragt worden ist.
    /// </summary>
    public bool FragtDoppelt => AlleDns
        .GroupBy(d => (d.An.Name, d.An.Typ))
        .Any(g => g.Count() > 1);

    /// <summary>
    /// Misst den Rufaufbau eines Gesprächs je Verbindungsversuch.
    /// </summary>
    public static Rufaufbau? Messen(SipDialog kunde, IReadOnlyList<DnsPaket> dns, string server, DateTime? gewaehlt = null)
    {
        // Retransmissions share a CSeq number, so only the earliest INVITE per CSeq is kept,
        // ordered by time.
        var invites = kunde.Messages
            .Where(m => m.Method == "INVITE" && m.Source == server && m.Timestamp is not null)
            .GroupBy(m => Seq(m.CSeq))
            .Select(g => g.OrderBy(m => m.Timestamp).First())
            .OrderBy(m => m.Timestamp).ToList();
        if (invites.Count == 0) return null;

        // Ein weiterer Versuch zählt nur, solange der vorige mit 401/407 abgewiesen wurde.
        var versuche = new List<SipPacket>();
        foreach (SipPacket inv in invites)
        {
            versuche.Add(inv);
            bool abgelehnt = kunde.Messages.Any(m =>
                (m.StatusCode == "401" || m.StatusCode == "407") &&
                Seq(m.CSeq) == Seq(inv.CSeq));
            if (!abgelehnt) break;
        }

        var r = new Rufaufbau { Gewaehlt = gewaehlt };
        string host = Host(invites[0].ToAddr);

        // Zum Anruf gehören Abfragen nach seinem Host; ohne Host nur SRV- und NAPTR-Abfragen.
        bool ZumAnruf(DnsPaket d) => host.Length > 0
            ? d.Name.Equals(host, StringComparison.OrdinalIgnoreCase) || d.Name.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)
            : d.Typ is 33 or 35;

        List<DnsPaket> an  = dns.Where(d => !d.Antwort && d.Quelle == server && ZumAnruf(d)).OrderBy(d => d.Zeit).ToList();
        List<DnsPaket> von = dns.Where(d =>  d.Antwort && d.Ziel == server && ZumAnruf(d)).OrderBy(d => d.Zeit).ToList();

        // Die Antwort auf eine Abfrage: derselbe Name und Typ, vom befragten Server, binnen fünf Sekunden.
        DnsPaket? Antwort(DnsPaket f) => von.FirstOrDefault(x => x.Name == f.Name && x.Typ == f.Typ
            && x.Quelle == f.Ziel && x.Zeit >= f.Zeit && (x.Zeit - f.Zeit).TotalSeconds < 5);

        // Before the first attempt, queries may start up to 50 ms before dialling, or without a
        // dialling time up to 6 s before the first INVITE.
        DateTime grenze = gewaehlt is { } wahl ? wahl.AddMilliseconds(-50) : invites[0].Timestamp!.Value.AddSeconds(-6);
        foreach (SipPacket inv in versuche)
        {
            DateTime klingeln = inv.Timestamp!.Value;
            // Each attempt searches no further back than 6 s, and never before the previous
            // attempt's challenge or INVITE, so one query is not counted for two attempts.
            DateTime anfang = grenze > klingeln.AddSeconds(-6) ? grenze : klingeln.AddSeconds(-6);
            List<(DnsPaket, DnsPaket?)> paare = new();

            DateTime bis = klingeln;
            // The chain is walked backwards from the INVITE; each step takes a new answer or moves
            // bis to an earlier query, so the loop ends at the window start or when nothing earlier
            // matches.
            while (bis > anfang)
            {
                // An answer counts only if it arrived at most 25 ms before the current point,
                // which links each step tightly to what it triggered.
                // An answer already taken is skipped, so a query and answer in the same millisecond
                // cannot be found again and again.
                var antwort = von.LastOrDefault(x => x.Zeit <= bis && (bis - x.Zeit).TotalMilliseconds <= 25 && !paare.Any(w => w.Item2 == x));
                DnsPaket? abfrage = antwort is null ? null : an.LastOrDefault(x =>
                    x.Name == antwort.Name && x.Typ == antwort.Typ && x.Ziel == antwort.Quelle
                    && x.Zeit <= antwort.Zeit && x.Zeit >= anfang);
                if (abfrage is null)
                {
                    // Sonst die letzte Abfrage davor, die gar keine Antwort bekam.
                    DnsPaket? unbeantwortet = an.LastOrDefault(x => x.Zeit < bis && x.Zeit >= anfang
                        && Antwort(x) is null && (bis - x.Zeit).TotalSeconds <= 6);
                    if (unbeantwortet is null) break;
                    // Inserting at the front keeps the list in time order although it is built
                    // backwards.
                    paare.Insert(0, (unbeantwortet, null));
                    bis = unbeantwortet.Zeit;
                }
                else
                {
                    paare.Insert(0, (abfrage, antwort));
                    bis = abfrage.Zeit;
                }
            }

            // Die Aufforderung zur Anmeldung (401/407) zu diesem Versuch, falls es eine gab.
            DateTime? anmeldung = kunde.Messages
                .Where(m => (m.StatusCode == "401" || m.StatusCode == "407")
                    && Seq(m.CSeq) == Seq(inv.CSeq))
                .Min(m => m.Timestamp);

            r.Versuche.Add(new Versuch(klingeln, Seq(inv.CSeq), paare, anmeldung));
            // The next attempt's window starts at this challenge, or at this INVITE when there was
            // none.
            grenze = anmeldung ?? klingeln;
        }
        return r;
    }

    /// <summary>
    /// CSeq is "number method". A missing or unreadable number becomes 0, so such INVITEs all fall
    /// into one group.
    /// </summary>
    private static int Seq(string cseq)
        => int.TryParse(cseq.Split(' ')[0], out int n) ? n : 0;

    // Der Host einer SIP-Adresse; leer bei einer IP-Adresse oder einem Namen ohne Punkt.
    internal static string Host(string adresse)
    {
        int at = adresse.IndexOf('@');
        string w = (at >= 0 ? adresse[(at + 1)..] : adresse.Replace("sip:", ""))
            .Split(';', '>', ':')[0].Trim();
        // An IP literal or a dotless name gives "", which makes the filter fall back to SRV (33)
        // and NAPTR (35) queries.
        return !System.Net.IPAddress.TryParse(w, out _) && w.Contains('.') ? w : "";
    }

    /// <summary>Die abgefragten Typen, mit „und" verbunden</summary>
    public string Arten => string.Join(" " + Sprache.T("und") + " ",
        AlleDns.Select(d => d.An.TypName).Distinct());

    /// <summary>Misst die Aufbauten aller Anrufe des erkannten Absenders und fasst sie zusammen.</summary>
    public static Ueberblick? Zusammenfassen(
        IReadOnlyList<SipPacket> sip, IReadOnlyList<DnsPaket> dns)
    {
        List<SipDialog> anrufe = TraceEngine.BuildDialogs(sip.OrderBy(p => p.Timestamp ?? DateTime.MinValue));
        string adresse = Anrufsuche.Drehscheibe(anrufe);
        if (adresse.Length == 0) return null;

        List<DnsPaket> tafel = dns.OrderBy(d => d.Zeit).ToList();
        List<Rufaufbau> rufe = new();
        foreach (SipDialog p in anrufe)
        {
            SipPacket? inv = p.Messages.FirstOrDefault(m => m.Method == "INVITE");
            // Only calls whose first INVITE comes from the detected address are measured, and only
            // when the called user is a phone number.
            if (inv is null || inv.Source != adresse) continue;   // unserem Schalter lauschen wir nur
            if (!Anrufsuche.IstRufnummer(PhoneNumber.Canonical(inv.ToUser))) continue;

            if (inv.Timestamp is not { } klingel) continue;
            // Only DNS packets within 3 s either side of the INVITE are passed on. Searches
            // reaching further back within Messen therefore find nothing beyond this window.
            List<DnsPaket> fenster = Fenster(tafel, klingel.AddSeconds(-3), klingel.AddSeconds(3));
            Rufaufbau? r = Messen(p, fenster, adresse);
            if (r is not null) rufe.Add(r);
        }
        if (rufe.Count == 0) return null;

        // Calls whose total time is null are left out of the quantiles but still count in the
        // other figures.
        var zeiten = rufe.Select(r => r.GesamtMs).OfType<double>().OrderBy(x => x).ToList();
        // Nearest-rank quantile without interpolation. With 10 times, q = 0.9 picks index 9 and q
        // = 0.5 picks index 5, the upper median.
        static double? Quantil(double q, List<double> z) => z.Count == 0 ? null : z[Math.Min(z.Count - 1, (int)Math.Floor(q * z.Count))];
        var namen = rufe.SelectMany(r => r.AlleDns).GroupBy(x => x.An.Name)
            .Select(g => (g.Key, g.Max(x => x.Von?.Ttl ?? 0) is { } t && t > 0 ? (int?)t : null)).ToList();

        return new Ueberblick(rufe.Count, Quantil(0.5, zeiten), Quantil(0.9, zeiten),
            rufe.Average(r => r.Abfragen), rufe.Count(r => r.Anmeldungen > 0),
            rufe.Sum(r => r.Fehler), rufe.Sum(r => r.Unbeantwortet),
            rufe.SelectMany(r => r.DnsServer).Distinct().ToList(), namen);
    }

    // Die Pakete zwischen von und bis aus einer nach Zeit sortierten Liste.
    private static List<DnsPaket> Fenster(List<DnsPaket> sortiert, DateTime von, DateTime bis)
    {
        int lo = 0, hi = sortiert.Count;
        while (lo < hi)
        {
            int mitte = (lo + hi) / 2;
            // Lower-bound binary search: lo ends at the first packet at or after von, or at Count
            // if there is none.
            if (sortiert[mitte].Zeit < von) lo = mitte + 1;
            else hi = mitte;
        }
        var treffer = new List<DnsPaket>();
        // Both ends of the window are inclusive.
        for (int i = lo; i < sortiert.Count && sortiert[i].Zeit <= bis; i++)
            treffer.Add(sortiert[i]);
        return treffer;
    }

    public sealed record Versuch(
        DateTime Invite, int CSeq, List<(DnsPaket An, DnsPaket? Von)> Dns, DateTime? Anmeldung);

    public sealed record Ueberblick(
        int Anrufe, double? MedianMs, double? P90Ms, double AbfragenJeAnruf,
        int MitAnmeldung, int Fehler, int Unbeantwortet,
        List<string> DnsServer, List<(string Name, int? Ttl)> Namen);
}
