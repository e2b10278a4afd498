namespace Altavel.Kern;

/// <summary>
/// Ein Anruf aus SIP, für die Anzeige im Anruf-Haupttab (#14), mit den zugeordneten
/// RTP-Auswertungen in beide Richtungen.
/// </summary>
public sealed class Anrufbein
{
    public required SipDialog Dialog { get; init; }

    public required string Titel { get; init; }

    public required string Sprecher { get; init; }

    public required string Strecke { get; init; }

    public bool IstAgent { get; init; }

    public int Index { get; set; }

    public Zuordnung Zuordnung { get; set; } = Zuordnung.Zeit;

    /// <summary>Alle Nummern des Anrufs (für die Suche im Haupttab).</summary>
    public string Nummern { get; init; } = "";

    public string Gegenstelle { get; set; } = "";

    public Streamauswertung? Hinein { get; set; }

    public Streamauswertung? Hinaus { get; set; }

    public string Gegenseite { get; init; } = "";

    /// <summary>Wann der Anruf angenommen wurde.</summary>
    public DateTime? Angenommen => Anrufsuche.Zeiten(Dialog).Item2;

    /// <summary>Wann der Anruf endete.</summary>
    public DateTime? Ende => Anrufsuche.Zeiten(Dialog).Item3;
}
