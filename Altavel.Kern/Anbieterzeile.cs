namespace Altavel.Kern;

/// <summary>
/// Eine Zeile der Anbieter-Auswertung (#24): wie viele der gemessenen Streams diesen
/// Anbieter berühren, als Absender wie als Empfänger, und wie gut sie liefen.
/// </summary>
public sealed class Anbieterzeile
{
    public required Anbieterauskunft Anbieter { get; init; }

    public int Streams { get; set; }

    public int Gut { get; set; }

    public int Brauchbar { get; set; }

    public int Maessig { get; set; }

    public int Schlecht { get; set; }

    /// <summary>Die Streams ohne Bewertung.</summary>
    public int OhneBewertung { get; set; }

    /// <summary>Schlechte und maessige zusammen, der erste Sortierschlüssel der Tabelle.</summary>
    public int Problematisch => Schlecht + Maessig;

    /// <summary>Einen Stream zählen; einen ohne bekannte Bewertung unter OhneBewertung.</summary>
    internal void Zaehlen(QualityRating bewertung)
    {
        // Every stream raises Streams exactly once, so the five rating counters always add up to
        // Streams.
        Streams++;
        switch (bewertung)
        {
            case QualityRating.Good: Gut++; break;
            case QualityRating.Fair: Brauchbar++; break;
            case QualityRating.Poor: Maessig++; break;
            case QualityRating.Bad: Schlecht++; break;
            // Any rating other than the four named ones, including values added later, lands here.
            default: OhneBewertung++; break;
        }
    }
}

/// <summary>
/// Mit wem ein Stream zu tun hat: ein Stream zwischen zwei Anbietern zählt bei beiden,
/// jeder genau einmal. Interne Adressen zählen nur, wenn keine Seite extern ist.
/// </summary>
public static class Anbieterverteilung
{
    public static IReadOnlyList<Anbieterauskunft> Zuordnung(Anbieterauskunft? quelle, Anbieterauskunft? ziel)
    {
        var aussen = new List<Anbieterauskunft>(2);
        // A side with no answer yet counts as Offen, so streams that are still being looked up
        // appear in their own row.
        foreach (var a in new[] { quelle ?? Anbieterauskunft.Offen, ziel ?? Anbieterauskunft.Offen })
        {
            // Contains relies on value equality of Anbieterauskunft; a stream whose two sides
            // share a provider is counted once.
            if (a.Art != Anbieterart.Intern && !aussen.Contains(a))
            {
                aussen.Add(a);
            }
        }
        // Only when both sides are internal does the stream count under Intern.
        if (aussen.Count == 0)
        {
            aussen.Add(Anbieterauskunft.Intern);
        }
        return aussen;
    }

    public static IReadOnlyList<Anbieterauskunft> Zuordnung(RtpStream s) => Zuordnung(s.QuellAnbieter, s.ZielAnbieter);

    /// <summary>
    /// Die Zeilen je Anbieter, die problematischsten zuerst, dann die größten, benannte
    /// vor unbenannten, dann nach Namen.
    /// </summary>
    public static List<Anbieterzeile> Bauen(IEnumerable<RtpStream> streams)
    {
        var zeilen = new Dictionary<Anbieterauskunft, Anbieterzeile>();
        foreach (var s in streams)
        {
            foreach (var an in Zuordnung(s))
            {
                if (!zeilen.TryGetValue(an, out var z))
                {
                    zeilen[an] = z = new Anbieterzeile { Anbieter = an };
                }
                z.Zaehlen(s.Rating);
            }
        }
        // Example: rows with 3 problematic of 10 and 3 of 50 sort the 50-stream row first; unnamed
        // rows go after named ones when both counts are equal.
        return zeilen.Values
                     .OrderByDescending(z => z.Problematisch)
                     .ThenByDescending(z => z.Streams)
                     .ThenBy(z => z.Anbieter.HatNamen ? 0 : 1)
                     .ThenBy(z => z.Anbieter.Name, StringComparer.OrdinalIgnoreCase)
                     .ToList();
    }
}
