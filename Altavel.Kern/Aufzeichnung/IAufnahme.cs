namespace Altavel.Kern.Aufzeichnung;

/// <summary>Eine laufende Aufnahme eines Werkzeugs (dumpcap, PktMon).</summary>
public interface IAufnahme : IDisposable
{
    string Werkzeug { get; }
    bool Laeuft { get; }
    string? Fehler { get; }
    /// <summary>Die Dateien, in die gerade geschrieben wird.</summary>
    IReadOnlySet<string> Offen { get; }
    TimeSpan Prozessorzeit { get; }
    /// <summary>Startet; gibt den Fehler zurück oder null.</summary>
    string? Starten();
    void Pruefen(DateTime jetzt);
}
