using System.Text.Json;
using System.Text.Json.Serialization;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>Eine einzelne Datei eines Abholauftrags.</summary>
public sealed class Abholdatei
{
    public string Name { get; set; } = "";
    public long Bytes { get; set; }
    /// <summary>Letzte Änderung der Datei.</summary>
    public DateTime GeaendertUtc { get; set; }
    public string Auftrag { get; set; } = "";
}

/// <summary>Eine Anfrage über das Netz.</summary>
public sealed class Netzanfrage
{
    /// <summary>
    /// Without a command field, a request is a status query.
    /// </summary>
    public string Befehl { get; set; } = "Stand";
    /// <summary>Der Kopplungsbeweis (siehe Kopplungscode.Beweis).</summary>
    public string? Beweis { get; set; }
    public string? Name { get; set; }
    /// <summary>Was abgeholt werden soll.</summary>
    public Auftrag Auftrag { get; set; }
    public string? Kennung { get; set; }
    /// <summary>Welche Datei der Auftrag meint.</summary>
    public string? Datei { get; set; }
    /// <summary>Ab welchem Byte der Rest kommen soll.</summary>
    public long Ab { get; set; }
    public string? Sha256 { get; set; }
    public string? Version { get; set; }
    public long Laenge { get; set; }
    public Wartung? Regel { get; set; }
    public int Tage { get; set; }
    public int Hoechstens { get; set; }
    public string? Erweiterung { get; set; }
    public DateTime? ErweiterungZuletzt { get; set; }
}

/// <summary>Die Antwort auf eine Netzanfrage.</summary>
public sealed class Netzantwort
{
    public string? Beweis { get; set; }
    /// <summary>
    /// JsonIgnore keeps these two fields off the wire; they are for internal use only.
    /// </summary>
    [JsonIgnore] internal string? Senden { get; set; }
    [JsonIgnore] internal long StartIntern { get; set; }
    public bool Ok { get; set; }
    public string? Rechnername { get; set; }
    public string Fehler { get; set; } = "";
    public Dienststand? Stand { get; set; }
    /// <summary>Die Dateien eines Abholauftrags.</summary>
    public List<Abholdatei>? Dateien { get; set; }
    /// <summary>Zahl der Bytes des Anhangs.</summary>
    public long Laenge { get; set; }
    /// <summary>Prüfsumme des Anhangs.</summary>
    public string? Sha256 { get; set; }
    /// <summary>
    /// Code and BisUtc are only filled in when the response hands out an open pairing code.
    /// </summary>
    public string? Code { get; set; }
    public DateTime? BisUtc { get; set; }
}
