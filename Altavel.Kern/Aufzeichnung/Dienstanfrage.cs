namespace Altavel.Kern.Aufzeichnung;

/// <summary>Eine Anfrage der Oberfläche an den Aufzeichnungsdienst dieses Rechners.</summary>
public sealed class Dienstanfrage
{
    /// <summary>Ohne Befehl fragt die Anfrage nach dem Stand.</summary>
    public string Befehl { get; set; } = "Stand";
    /// <summary>Der gekoppelte Rechner, den die Anfrage meint; leer heißt: dieser.</summary>
    public string? Rechner { get; set; }
    public string? Name { get; set; }
    public string? Adresse { get; set; }
    public int Port { get; set; }
    public string? Code { get; set; }
    /// <summary>Beim Koppeln den eigenen Installer zum Abholen anbieten.</summary>
    public bool Installer { get; set; }
    public Wartung? Wartung { get; set; }
    public Auftrag? Auftrag { get; set; }
    public string? Kennung { get; set; }
    public int Tage { get; set; }
    public int Hoechstens { get; set; }
}

/// <summary>Die Antwort des Dienstes: Erfolg, sein Stand und die Rechner, die er kennt.</summary>
public sealed class Dienstantwort
{
    public bool Ok { get; set; }
    public string Fehler { get; set; } = "";
    public Dienststand? Stand { get; set; }
    public List<Rechnerstand>? Rechner { get; set; }
    public string? Code { get; set; }
    public DateTime? BisUtc { get; set; }
}
