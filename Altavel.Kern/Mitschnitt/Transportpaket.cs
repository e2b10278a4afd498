namespace Altavel.Kern.Mitschnitt;

/// <summary>
/// Was das Zerlegen aus einem Rahmen macht: die Adressen, die Ports und die Nutzlast.
/// Die Nutzlast liegt mit Anfang und Laenge im Puffer des Rahmens - sie wird nicht kopiert.
/// </summary>
public sealed class Transportpaket
{
    /// <summary>Zeitstempel des Rahmens in Ticks.</summary>
    public long Ticks { get; init; }

    /// <summary>Unix-Zeitstempel des Rahmens in Sekunden.</summary>
    public double Epoche { get; init; }

    /// <summary>Nummer des Rahmens in der mitgeschnittenen Datei.</summary>
    public int Rahmen { get; init; }

    public Transport Art { get; init; }

    /// <summary>IP-Anschrift des Absenders als Text.</summary>
    public string Quelle { get; init; } = "";

    public string Ziel { get; init; } = "";

    public int Quellport { get; init; }

    public int Zielport { get; init; }

    /// <summary>Der DSCP-Wert aus dem IPv4-Kopf, sonst null.</summary>
    public int? Dscp { get; init; }

    /// <summary>Rohdaten des Rahmens - die Nutzlast ist nur ein Ausschnitt daraus.</summary>
    public byte[] Daten { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Index into Daten where the payload starts, after all link, IP and transport headers.
    /// </summary>
    public int Anfang { get; init; }

    /// <summary>Laenge der Nutzlast.</summary>
    public int Laenge { get; init; }

    /// <summary>Die Folgenummer des TCP-Segments.</summary>
    public uint Folgenummer { get; init; }

    /// <summary>
    /// The raw flag byte of the TCP header; only the three bits below are decoded.
    /// </summary>
    public byte TcpFlaggen { get; init; }
    /// <summary>
    /// For UDP the flags stay 0, so Syn, Fin and Rst are always false.
    /// </summary>
    public bool Syn => (TcpFlaggen & 0x02) != 0;
    public bool Fin => (TcpFlaggen & 0x01) != 0;
    public bool Rst => (TcpFlaggen & 0x04) != 0;

    /// <summary>
    /// Der Nutzlastausschnitt - ausleihend, nicht kopierend. Wer eine haltbare Abschrift braucht,
    /// nimmt sie selbst vor.
    /// </summary>
    public ReadOnlySpan<byte> Nutzlast => Daten.AsSpan(Anfang, Laenge);
}
