using System.IO;
using System.Text.Json;

namespace Altavel.Kern;

public sealed class Einstellungen
{
    public List<Anbieterregel> Anbieterregeln { get; set; } = Vorgaberegeln();

    /// <summary>Anbieter nachschlagen, wenn keine eigene Regel zieht.</summary>
    public bool AnbieterNachschlagen { get; set; } = true;

    /// <summary>Zuletzt geöffnete Dateien.</summary>
    public List<string> ZuletztGeoeffnet { get; set; } = new();

    /// <summary>Zuordnung von IP-Netzen zu menschlichen Namen.</summary>
    public List<Netzeintrag> Netze { get; set; } = new();

    /// <summary>Zuordnung von Rufnummern zu menschlichen Namen.</summary>
    public List<Rufnummerneintrag> Rufnummern { get; set; } = new();

    /// <summary>Land, von dem aus gewählt wird; ändert den Vergleich der Rufnummern.</summary>
    public string Land { get; set; } = Rufnummer.VorgabeLand();

    public bool DienstMitAltavelAnhalten { get; set; }

    /// <summary>Die eigenen Regeln und die als Anbieter markierten Netze zusammen.</summary>
    public IEnumerable<Anbieterregel> AlleAnbieterregeln()
    {
        // Netze marked as Anbieter come after the user's own rules in this order.
        return Anbieterregeln.Concat(Netze.Where(n => n.Rolle == Netzrolle.Anbieter)
            .Select(n => new Anbieterregel { Muster = n.Muster, Name = n.Name }));
    }

    /// <summary>Setzt den Vergleich der Rufnummern nach dem gewählten Land.</summary>
    public void Anwenden()
    {
        // Both the global area code and the current directory must be set again whenever Land or
        // Rufnummern change.
        PhoneNumber.Landesvorwahl = Rufnummer.LandVon(Land).Vorwahl;
        Rufnummernverzeichnis.Aktuell = new Rufnummernverzeichnis(Rufnummern, Rufnummer.LandVon(Land));
    }

    /// <summary>Vorgabe: keine Regeln.</summary>
    public static List<Anbieterregel> Vorgaberegeln() => new();

    private static readonly JsonSerializerOptions Format = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// ALTAVEL_DATENORDNER, if it is set and not empty, replaces the AppData folder.
    /// </summary>
    public static string Ordner => Environment.GetEnvironmentVariable("ALTAVEL_DATENORDNER")
        is { Length: > 0 } zuhause
            ? zuhause
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Altavel");

    public static string Pfad => Path.Combine(Ordner, "einstellungen.json");

    public static string AnbieterSpeicherPfad => Path.Combine(Ordner, "anbieter-cache.json");

    /// <summary>
    /// Never throws. A missing, empty or broken file gives the defaults, and single entries are
    /// cleaned up: null entries are dropped and patterns and names are trimmed.
    /// </summary>
    public static Einstellungen Laden(string pfad)
    {
        try
        {
            if (!File.Exists(pfad)) return new Einstellungen();
            var e = JsonSerializer.Deserialize<Einstellungen>(File.ReadAllText(pfad), Format);
            if (e is null) return new Einstellungen();

            // JSON null overwrites the initializers, so every list is rebuilt without null entries
            // and with trimmed, non-null strings.
            e.Anbieterregeln = (e.Anbieterregeln ?? Vorgaberegeln())
                .Where(r => r is not null)
                .Select(r => new Anbieterregel { Muster = r.Muster?.Trim() ?? "", Name = r.Name?.Trim() ?? "" })
                .ToList();
            // Eine fehlende Liste gilt wie eine leere.
            e.ZuletztGeoeffnet ??= new List<string>();
            e.Rufnummern = (e.Rufnummern ?? new List<Rufnummerneintrag>())
                .Where(r => r is not null)
                .Select(r => new Rufnummerneintrag { Muster = r.Muster?.Trim() ?? "", Name = r.Name?.Trim() ?? "" })
                .ToList();
            e.Netze = (e.Netze ?? new List<Netzeintrag>())
                .Where(n => n is not null)
                .Select(n => new Netzeintrag { Muster = n.Muster?.Trim() ?? "", Name = n.Name?.Trim() ?? "", Rolle = n.Rolle })
                .ToList();
            // Ein leeres oder unbekanntes Land durch die Vorgabe ersetzen.
            if (string.IsNullOrWhiteSpace(e.Land)
                || Rufnummer.Laender.All(l => l.Kennung != e.Land))
                e.Land = Rufnummer.VorgabeLand();
            return e;
        }
        catch (Exception)
        {
            return new Einstellungen();
        }
    }

    /// <summary>Speichert die Einstellungen als JSON.</summary>
    public void Speichern(string pfad)
    {
        Ablage.Schreiben(pfad, JsonSerializer.Serialize(this, Format));
    }
}
