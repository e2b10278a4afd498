using Altavel.Oberflaeche.Dienste;

namespace Altavel.Tests;

/// <summary>Tests, die Umgebungsvariablen, den lokalen Dienstkanal oder den Zustand teilen, laufen nacheinander.</summary>
[CollectionDefinition("Umgebung", DisableParallelization = true)]
public sealed class Umgebung
{
    /// <summary>Eigene Ordner für Einstellungen und Dienst, ohne Netz.</summary>
    public static string Einrichten()
    {
        var ordner = AufzeichnungTests.Ordner();
        Environment.SetEnvironmentVariable("ALTAVEL_DATENORDNER", Path.Combine(ordner, "App"));
        Environment.SetEnvironmentVariable("ALTAVEL_AGENT_DATEN", Path.Combine(ordner, "Agent"));
        Environment.SetEnvironmentVariable("ALTAVEL_CHROME_ABLAGE", Path.Combine(ordner, "Chrome"));
        Environment.SetEnvironmentVariable("ALTAVEL_OHNE_NETZ", "1");
        return ordner;
    }
}

/// <summary>Dateiwahl und Fenster der Tests: sie geben zurück, was der Test hineinlegt, und merken, was geöffnet wird.</summary>
internal sealed class Testfenster : IDateiwahl, IFenster
{
    public List<string> Mitschnitte { get; } = [];
    public string? Lizenzdatei { get; set; }
    public string? Schluesseldatei { get; set; }
    public List<string> Geoeffnet { get; } = [];

    public Task<IReadOnlyList<string>> MitschnitteWaehlenAsync() => Task.FromResult<IReadOnlyList<string>>(Mitschnitte);
    public Task<string?> LizenzWaehlenAsync() => Task.FromResult(Lizenzdatei);
    public Task<string?> SpeichernAsync(string vorschlag, string art) => Task.FromResult<string?>(null);
    public Task<string?> SchluesselWaehlenAsync(bool serverschluessel) => Task.FromResult(Schluesseldatei);
    public Task<string?> OrdnerWaehlenAsync() => Task.FromResult<string?>(null);
    public Task<string?> CsvWaehlenAsync() => Task.FromResult<string?>(null);
    public void Beenden() { }
    public void SeiteOeffnen(string url) => Geoeffnet.Add(url);
    public void DateiOeffnen(string pfad) => Geoeffnet.Add(pfad);
}
