namespace Altavel.Kern;

/// <summary>
/// Die andere Sicht: nicht der fertige Befund, sondern das zeitliche Bild, wie eine Aufnahme aus
/// Taktmarken entsteht. Je eine Reihe pro Stream, Feld je Sekunde von Beginn bis Ende,
/// daneben Marken fuer Systemereignisse (Neuansatz nach Wechsel der SSRC, Stau beim
/// Aufholen, Unterbruch). So zeigt sich an einem Blick, wie ein Gespraech ablief, ohne dass jemand ein
/// Zahlenprotokoll liest.
/// </summary>
public sealed class Taktbild
{
    public List<Taktreihe> Reihen { get; } = new List<Taktreihe>();

    public DateTime Beginn { get; private set; }

    public int Sekunden { get; private set; }

    /// <summary>
    /// Baut das Taktbild eines Anrufs. Die Streams liefern, welche Marke je Sekunde zaehlt.
    /// Nicht zeitlich einsortierte Streams, also ohne Anfang und Ende, bleiben ausserhalb.
    /// </summary>
    public static Taktbild Bauen(Anrufanalyse a)
    {
        Taktbild b = new Taktbild();
        List<Streamauswertung> mitZeiten = a.Streams.Where(s => s.Erstes.HasValue && s.Letztes.HasValue).ToList();
        if (mitZeiten.Count == 0) return b;

        DateTime start = mitZeiten.Min(s => s.Erstes!.Value);
        // Dropping the milliseconds aligns every field to a whole second, matching the second keys
        // of the per-stream history; 12:00:05.730 becomes 12:00:05.
        start = start.AddMilliseconds(-start.Millisecond);
        DateTime ende = mitZeiten.Max(s => s.Letztes!.Value);
        b.Beginn = start;
        // The span is rounded up to whole seconds and held between 1 and 14400, so a stream of
        // zero length still gets one field and a very long one is capped at four hours of fields.
        b.Sekunden = Math.Clamp((int)Math.Ceiling((ende - start).TotalSeconds), 1, 14400);

        // Eine Sekunde "im Loch", als Sekundenanfang: zaehlt sonst als Verlust, ist aber selbst
        // eingetragen nichts. Sonst kippt es auf Rot, statt als Aufzeichnungsluecke zu gelten.
        bool ImMitschnittLoch(DateTime sekunde) =>
            a.Aufzeichnungsluecken.Any(l => sekunde.AddSeconds(1) > l.Von && sekunde <= l.Bis);

        foreach (Streamauswertung s in mitZeiten)
        {
            Taktreihe r = new Taktreihe { Stream = s };
            // Duplicate seconds in the history keep only their first entry, so ToDictionary cannot
            // throw on a repeated key.
            Dictionary<DateTime, Sekundenwert> jeSekunde = s.Verlauf.GroupBy(v => v.Zeit).ToDictionary(g => g.Key, g => g.First());
            List<Luecke> sendepausen = s.Luecken.Where(l => l.Art == Lueckenart.Sendepause).ToList();

            // Spannen, in denen die Rueckmeldung der Gegenstelle einen Ausfall meldet.
            // Ihre Sekunden zaehlen als Verlust, auch wenn der eigene Stream keinen zeigt.
            List<(DateTime Von, DateTime Bis)> sendeStillstand = new List<(DateTime Von, DateTime Bis)>();

            if (!s.AmServerGemessen)
            {
                // Nicht am Server gemessen: die eigene Statistik der Gegenstelle zeigt, wo sie ausfiel.
                if (s.Rueckmeldung is not null)
                {
                    DateTime vorher = s.Erstes!.Value;
                    // Each positive outage in the feedback marks the span since the previous
                    // report, starting at the stream's first packet, so the outage covers the
                    // interval it was reported for.
                    foreach ((DateTime Zeit, double ausfall, double _, double? _) in s.Rueckmeldung.Verlauf.OrderBy(v => v.Zeit))
                    {
                        if (ausfall > 0) sendeStillstand.Add((vorher, Zeit));
                        vorher = Zeit;
                    }
                }
            }

            DateTime ersteGenau = s.Erstes!.Value, erste = ersteGenau.AddMilliseconds(-ersteGenau.Millisecond);
            for (int k = 0; k < b.Sekunden; k++)
            {
                DateTime moment = start.AddSeconds(k);
                // Fields exist only between the stream's own whole-second start and its last
                // packet; outside that range the row simply has no entry for index k.
                if (moment < erste || moment > s.Letztes!.Value) continue;
                Sekundenwert? w = jeSekunde.GetValueOrDefault(moment);
                bool gegenstelleStumm = sendeStillstand.Any(g => moment.AddSeconds(1) > g.Von && moment <= g.Bis);
                // Order decides the colour: a capture gap wins over loss, loss (own or reported by
                // the far end) over late packets, late over pause; only a second with packets and
                // none of these passes.
                var art = ImMitschnittLoch(moment) ? Taktart.LueckeImMitschnitt
                    : ((w?.Verloren ?? 0) > 0) || gegenstelleStumm ? Taktart.Verlust
                    : (w?.ZuSpaet ?? 0) > 0 ? Taktart.ZuSpaet
                    : w is null || w.Pakete == 0 || sendepausen.Any(p => moment.AddSeconds(1) > p.Zeit && moment <= p.Zeit.AddMilliseconds(p.DauerMs)) ? Taktart.Sendepause
                    : Taktart.Gut;
                r.Felder.Add(new Taktfeld(k, art, w?.Pakete ?? 0, w?.Verloren ?? 0, w?.ZuSpaet ?? 0, w?.JitterMax ?? 0, gegenstelleStumm));
            }

            // Neuansatz: die SSRC wechselt innerhalb des Streams.
            uint? zuletzt = null;
            foreach (RtpPaket p in s.PaketListe)
            {
                // A marker is set only on a change between two packets, so the first packet never
                // counts as a restart.
                if (zuletzt is not null && zuletzt != p.Ssrc)
                    if (Streamauswertung.Datum(p.Zeit) is { } wann)
                        r.Marken.Add(new Taktmarke((wann - start).TotalSeconds, "neuansatz", Sprache.T("Neuansatz: neue SSRC 0x{0:X8}", p.Ssrc)));
                zuletzt = p.Ssrc;
            }
            // Aufholen nach einer Verzoegerung.
            foreach (Luecke l in s.Luecken)
            {
                double sekunden = (l.Zeit - start).TotalSeconds;
                // Short stalls under 150 ms and interruptions under 200 ms get no marker, keeping
                // the row free of minor jitter.
                if (l.Art == Lueckenart.Gestaut && l.DauerMs >= 150)
                    r.Marken.Add(new Taktmarke(sekunden, "stau", Sprache.T("Stau: {0:0} ms nichts, dann gebündelt", l.DauerMs)));
                else if (l.Art == Lueckenart.Verlust && l.DauerMs >= 200)
                    r.Marken.Add(new Taktmarke(sekunden, "unterbruch", Sprache.T("Unterbruch: {0:0} ms, {1} Pakete fehlen", l.DauerMs, l.VerlorenePakete)));
            }
            b.Reihen.Add(r);
        }
        return b;
    }
}
