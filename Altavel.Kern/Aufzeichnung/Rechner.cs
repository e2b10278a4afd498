namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Ein bekannter Rechner - vom Suchen gefunden oder von Hand eingetragen.
/// </summary>
public sealed class Rechner
{
    /// <summary>
    /// Twelve hex characters from a new GUID, so every new record gets its own value unless one is
    /// assigned.
    /// </summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N")[..12];

    /// <summary>Der Anzeigename des Rechners.</summary>
    public string Name { get; set; } = "";

    /// <summary>Wo der Rechner steht: eine IP-Adresse oder ein Name, so wie der Mensch ihn eingegeben hat.</summary>
    public string Adresse { get; set; } = "";

    /// <summary>
    /// Default port for entries that do not state their own.
    /// </summary>
    public int Port { get; set; } = Netz.Port;

    /// <summary>Der Fingerabdruck, der den Rechner ausweist.</summary>
    public string Fingerabdruck { get; set; } = "";

    public DateTime Seit { get; set; }

    public Wartung Wartung { get; set; } = new();
}

/// <summary>Der Stand zu einem Rechner - das, was das Bildfenster zeigt, zusammengefasst.</summary>
public sealed class Rechnerstand
{
    /// <summary>
    /// Starts with a fresh Rechner so that reading Rechner never gives null before one is assigned.
    /// </summary>
    public Rechner Rechner { get; set; } = new();

    public bool Koppelt { get; set; }

    /// <summary>Bis wann die Kopplung gilt.</summary>
    public DateTime? KopplungBis { get; set; }

    /// <summary>Antwortet der Rechner gerade.</summary>
    public bool Erreichbar { get; set; }

    public DateTime? LetzterKontakt { get; set; }
    public Dienststand? Stand { get; set; }
    /// <summary>
    /// Count of waiting items; WartendBytes holds their size.
    /// </summary>
    public int Wartend { get; set; }

    /// <summary>Groesse des Wartenden in Bytes.</summary>
    public long WartendBytes { get; set; }

    public double BytesJeSekunde { get; set; }
    public long EingangBytes { get; set; }
    public string? Verfuegbar { get; set; }
    public bool Uebertraegt { get; set; }
    public List<string>? InstallerLinks { get; set; }
    public string? InstallerSha { get; set; }
    public string? InstallerDatei { get; set; }

    /// <summary>Die letzte Fehlermeldung.</summary>
    public string Fehler { get; set; } = "";

    public string Version { get; set; } = "";

    public string Holt { get; set; } = "";
    public string Eingang { get; set; } = "";
}
