namespace Altavel.Kern;

/// <summary>
/// Der Zeitverlauf ueber alle Richtungen: in welchem Abschnitt Ton floss, in welchem es
/// stockte. Weil die Abschnitte immer denselben Zeitraum meinen, lassen sich ihnen die
/// Anrufe zuordnen, die darin liefen: so zeigt sich, welcher Anruf die Probleme hatte.
/// Der Schritt richtet sich nach der Mitschnittlaenge, damit lange Mitschnitte
/// auf wenige Abschnitte kommen.
/// </summary>
public sealed class Richtungsverlauf
{
    public List<Zeitfenster> Fenster { get; } = new List<Zeitfenster>();

    public TimeSpan Schritt { get; private set; }

    public static Richtungsverlauf Bauen(IReadOnlyCollection<RtpStream> richtungen)
    {
        Richtungsverlauf v = new Richtungsverlauf();
        List<RtpStream> mitZeit = richtungen.Where(r => r.Start.HasValue && r.End.HasValue && r.Packets > 0).ToList();
        if (mitZeit.Count == 0) return v;
        DateTime von = mitZeit.Min(r => r.Start!.Value), bis = mitZeit.Max(r => r.End!.Value);

        TimeSpan laenge = bis - von;
        // Up to 15 minutes gives 10 s steps, up to 3 hours 1 min, beyond that 5 min; a 2-hour
        // capture thus yields about 120 windows.
        v.Schritt = laenge <= TimeSpan.FromMinutes(15) ? TimeSpan.FromSeconds(10)
            : laenge <= TimeSpan.FromHours(3) ? TimeSpan.FromMinutes(1)
            : TimeSpan.FromMinutes(5);

        long schrittTicks = v.Schritt.Ticks;
        // Integer division by the step ticks floors the start to a step boundary, so windows of
        // different captures line up; 12:03:47 with 1-min steps starts at 12:03:00.
        DateTime anfang = new DateTime(von.Ticks / schrittTicks * schrittTicks, von.Kind);
        for (DateTime zeit = anfang; zeit <= bis; zeit = zeit.AddTicks(schrittTicks))
        {
            DateTime ende = zeit.AddTicks(schrittTicks);
            long paketeGesamt = 0;
            int verloren = 0;
            double jitter = 0;
            int richtungenImFenster = 0;
            foreach (RtpStream r in mitZeit)
            {
                DateTime rStart = r.Start!.Value > zeit ? r.Start!.Value : zeit;
                DateTime rEnde = r.End!.Value < ende ? r.End!.Value : ende;
                if (rEnde <= rStart) continue;
                // Die Pakete werden anteilig nach der Ueberlappung mit dem Abschnitt verteilt,
                // gemessen an der laengeren der beiden Dauern der Richtung.
                double fensterSek = Math.Max(r.DurationSeconds, (r.End!.Value - r.Start!.Value).TotalSeconds);
                // Packets are split by overlap share; a direction of 60 s with 3000 packets
                // overlapping 10 s adds 500. With zero length the whole count goes to the window.
                paketeGesamt += fensterSek > 0 ? (long)Math.Round(r.Packets * (rEnde - rStart).TotalSeconds / fensterSek) : r.Packets;
                verloren += r.Verlustsekunden.Where(x => x.Zeit >= zeit && x.Zeit < ende).Sum(x => x.Verloren);
                // The jitter added is the direction's overall mean, not a per-window value, and is
                // averaged over the directions present.
                jitter += r.MeanJitterMs;
                richtungenImFenster++;
            }
            // A window with no active direction is kept as unrated, so the sequence of windows
            // stays gapless.
            if (richtungenImFenster == 0) { v.Fenster.Add(new Zeitfenster(zeit, ende, 0, 0, 0, 0, 0, null, Urteil.Unbewertet)); continue; }
            // Loss is lost over lost plus received; with no packets at all it stays 0 rather than
            // dividing by zero.
            double verlust = paketeGesamt + verloren > 0 ? 100.0 * verloren / (paketeGesamt + verloren) : 0;
            double j = jitter / richtungenImFenster;
            double mos = TraceEngine.EstimateMos(verlust, j);
            v.Fenster.Add(new Zeitfenster(zeit, ende, richtungenImFenster, paketeGesamt, verloren, verlust, j, mos, Anrufliste.AusMos(mos)));
        }
        return v;
    }

    /// <summary>
    /// Die Anrufe, von deren Streams mindestens einer im Fenster aktiv war.
    /// </summary>
    public static List<Anrufzeile> AnrufeIn(Dateibericht b, IReadOnlyCollection<RtpStream> richtungen, Zeitfenster f)
    {
        // Die schlechtesten Anrufe zuerst, dann nach Zeit.
        HashSet<RtpStream> aktiv = richtungen.Where(r => r.Start < f.Bis && r.End >= f.Von).ToHashSet();
        // The sort key maps bad to 3, moderate to 2, good to 1 and anything else to 0, so worst
        // calls come first and ties go by time.
        return b.Anrufe.Where(a => a.Streams.Any(aktiv.Contains))
            .OrderByDescending(a => a.Urteil switch { Urteil.Schlecht => 3, Urteil.Maessig => 2, Urteil.Gut => 1, _ => 0 })
            .ThenBy(a => a.Zeit).ToList();
    }
}

/// <summary>
/// Ein Abschnitt des Richtungsverlaufs: Pakete, Verlust, Jitter, MOS und Urteil
/// ueber alle darin aktiven Richtungen.
/// </summary>
public sealed record Zeitfenster(DateTime Von, DateTime Bis, int Richtungen, long Pakete, int Verloren, double VerlustProzent, double JitterMs, double? Mos, Urteil Urteil);

/// <summary>
/// Eine Zeile der Anrufliste: der Treffer samt Zeit, Teilnehmern, Dauer, Beinen,
/// Urteil, MOS und den zugehoerigen Streams.
/// </summary>
public sealed record Anrufzeile(Anruftreffer Treffer, DateTime? Zeit, string Von, string An,
    double Dauer, int Beine, Urteil Urteil, double? Mos, IReadOnlyList<RtpStream> Streams)
{
    public bool Angenommen => Treffer.Angenommen.HasValue;

    public string Schlusscode => Treffer.Schlusscode;

    public Anrufart Art => Treffer.Art;

    /// <summary>
    /// Die zugehoerige WebRTC-Verbindung, sofern eine vorliegt.
    /// </summary>
    public Webrtcverbindung? Statistik { get; init; }
}
