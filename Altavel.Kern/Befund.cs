namespace Altavel.Kern;

/// <summary>
/// Ein Befund aus der Auswertung, für die Zusammenfassung (#13):
/// sagt, wie ein Wert zustandekommt, mit den Zeitpunkten, an denen er zu sehen ist.
/// </summary>
public sealed class Befund
{
    public string Titel { get; init; } = "";

    public string Messung { get; init; } = "";

    public string Ursache { get; init; } = "";

    public string Ort { get; init; } = "";

    public string Stream { get; init; } = "";

    public List<DateTime> Zeitpunkte { get; } = new();

    public Schwere Schwere { get; init; }

    /// <summary>
    /// At most eight times are shown; for example, 11 entries show eight times and then "… (+3)".
    /// </summary>
    public string ZeitpunkteText => Zeitpunkte.Count == 0 ? "" :
        string.Join(", ", Zeitpunkte.Take(8).Select(z => z.ToString("HH:mm:ss"))) +
        (Zeitpunkte.Count > 8 ? $" … (+{Zeitpunkte.Count - 8})" : "");
}
