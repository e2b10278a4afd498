namespace Altavel.Kern;

/// <summary>
/// Eine Zeile der Zielliste.
/// </summary>
public sealed class Zielzeile
{
    /// <summary>Schlüssel: Telefonnummer bzw. Anzeigename.</summary>
    public required string Schluessel { get; init; }

    /// <summary>Anzeigename, sofern bekannt.</summary>
    public string Name { get; set; } = "";

    /// <summary>Art des Ziels.</summary>
    public Zielart Art { get; set; }

    /// <summary>Anzahl der auf dieses Ziel gelaufenen Anrufe.</summary>
    public int Anrufe { get; set; }

    /// <summary>Fehlercodes, mit der Häufigkeit, in der sie auftraten.</summary>
    public Dictionary<string, int> Fehlercodes { get; } = new(StringComparer.Ordinal);

    /// <summary>Anzahl der SIP-Fehler.</summary>
    public int SipFehler { get; set; }

    /// <summary>Die Anrufe mit einem guten Ergebnis.</summary>
    public int GutA { get; set; }

    /// <summary>Die Anrufe mit einem gerade noch brauchbaren Ergebnis.</summary>
    public int MaessigA { get; set; }

    /// <summary>Die Anrufe mit einem schlechten Ergebnis.</summary>
    public int SchlechtA { get; set; }

    /// <summary>Die bewerteten Richtungen mit einem guten Ergebnis.</summary>
    public int GutR => Richtungen.Count(r => Anrufliste.AusMos(r.Mos > 0 ? r.Mos : null) == Urteil.Gut);

    /// <summary>Die bewerteten Richtungen mit einem gerade noch brauchbaren Ergebnis.</summary>
    public int MaessigR => Richtungen.Count(r => Anrufliste.AusMos(r.Mos > 0 ? r.Mos : null) == Urteil.Maessig);

    /// <summary>Die bewerteten Richtungen mit einem schlechten Ergebnis.</summary>
    public int SchlechtR => Richtungen.Count(r => Anrufliste.AusMos(r.Mos > 0 ? r.Mos : null) == Urteil.Schlecht);

    /// <summary>Die Anschriften, die zu diesem Ziel gehören.</summary>
    public SortedSet<string> Adressen { get; } = new(StringComparer.Ordinal);

    /// <summary>Sämtliche Anrufkennungen, die zu diesem Ziel gehören.</summary>
    public HashSet<string> CallIds { get; } = new(StringComparer.Ordinal);

    /// <summary>Sämtliche Richtungen - also je Richtung die ausgelesenen RTP-Ströme.</summary>
    public List<RtpStream> Richtungen { get; } = new();

    /// <summary>Der Anteil verlorener Pakete in Prozent, über alle Richtungen.</summary>
    public double VerlustProzent
    {
        get
        {
            long gesendet = Richtungen.Sum(r => r.Packets);
            long verloren = Richtungen.Sum(r => r.Lost);
            // Lost packets never arrived, so they are added to the sent ones to get the expected
            // total. Example: 950 received and 50 lost give 100 * 50 / 1000 = 5 percent. With no
            // packets at all the result is 0 instead of a division by zero.
            if (gesendet + verloren <= 0) return 0;
            return 100.0 * verloren / (gesendet + verloren);
        }
    }

    /// <summary>Der Jitter in Millisekunden, als Mittelwert über die Pakete.</summary>
    public double JitterMs
    {
        get
        {
            long pakete = Richtungen.Sum(r => r.Packets);
            // Without any packets the jitter is reported as 0, which cannot be told apart from a
            // measured 0.
            if (pakete <= 0) return 0;
            // Each direction's mean jitter is weighted by its packet count, so a short stream
            // cannot outweigh a long one. Example: 10 ms over 100 packets and 2 ms over 300
            // packets give 1600 / 400 = 4 ms.
            return Richtungen.Sum(r => r.MeanJitterMs * r.Packets) / pakete;
        }
    }

    /// <summary>Das schlechteste Urteil bei diesem Ziel.</summary>
    public Urteil Schlechtestes
    {
        get
        {
            // Checked from worst to best, so a single bad call or direction marks the whole target
            // as bad even if most others were good. Unbewertet only when no call and no direction
            // carries a rating.
            if (SchlechtA + SchlechtR > 0) return Urteil.Schlecht;
            if (MaessigA + MaessigR > 0) return Urteil.Maessig;
            if (GutA + GutR > 0) return Urteil.Gut;
            return Urteil.Unbewertet;
        }
    }
}

/// <summary>
/// Ein Ziel, wie es beschriftet im Bild gezeichnet wird.
/// </summary>
public sealed record Sitzplatz(Zielzeile? Ziel, string Beschriftung, double X, double Y, double Radius,
                               Urteil Urteil, Zielart Art, int Weitere);

/// <summary>
/// Die Ziele als Kreisbild.
/// </summary>
public sealed class Uebersichtsbild
{
    public const double Breite = 1000.0;
    public const double Hoehe = 360.0;
    public const double MitteX = 500.0;
    /// <summary>
    /// The centre sits near the bottom edge, 42 units above it, so only the upper part of the rings
    /// falls inside the picture.
    /// </summary>
    public const double MitteY = 318.0;

    /// <summary>
    /// Horizontal stretch factor for the rings, so the circles are drawn wider than high in the
    /// 1000 by 360 picture.
    /// </summary>
    public const double Streckung = 1.680;

    /// <summary>
    /// Radii of the three rings, from the inside out.
    /// </summary>
    public static readonly double[] Ringe = { 100, 190, 280 };

    /// <summary>Sämtliche Ziele, alle miteinander.</summary>
    public List<Zielzeile> Ziele { get; } = new();

    /// <summary>Anzahl der Anrufe.</summary>
    public int Anrufe { get; set; }

    /// <summary>Bewertete Richtungen.</summary>
    public int Richtungen { get; set; }

    /// <summary>Davon mäßig.</summary>
    public int MaessigA { get; set; }

    /// <summary>Davon schlecht.</summary>
    public int SchlechtA { get; set; }

    public int MaessigR { get; set; }

    public int SchlechtR { get; set; }

    /// <summary>SIP-Fehler gelaufener Anrufe.</summary>
    public int SipFehler { get; set; }

    public string EigenesSystem { get; set; } = "";

    public List<string> Offen { get; } = new();

    public string Vorschlag { get; set; } = "";

    /// <summary>Die Ziele, wie sie im Bild angeordnet sind.</summary>
    public List<Sitzplatz> Sitzordnung { get; } = new();
}
