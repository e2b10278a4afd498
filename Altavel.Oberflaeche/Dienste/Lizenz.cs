using Altavel.Kern;
using Licensing;

namespace Altavel.Oberflaeche.Dienste;

/// <summary>
/// Die Lizenz dieses Rechners: eine unterschriebene *.lizenz-Datei im Datenordner. Ohne gültige
/// Lizenz öffnet Altavel nur den Beispiel-Mitschnitt.
/// </summary>
public sealed class Lizenz
{
    private static string Pfad => Path.Combine(Einstellungen.Ordner, "altavel.lizenz");

    private string _text = "";

    /// <summary>Lädt die gespeicherte Lizenz.</summary>
    public Lizenz()
    {
        try { _text = File.Exists(Pfad) ? File.ReadAllText(Pfad) : ""; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _text = ""; }
        Ergebnis = _text.Length > 0 ? LicenseVerifier.Verify(_text, DateTime.Now) : LicenseResult.Unreadable;
    }

    private LicenseResult Ergebnis { get; set; }

    public bool Gueltig => Ergebnis == LicenseResult.Valid;

    /// <summary>Für wen und bis wann, oder was fehlt.</summary>
    public string Standtext => Gueltig
        ? Sprache.T("Lizenz für {0} bis {1}", LicenseVerifier.Field(_text, "Inhaber") ?? "", LicenseVerifier.Field(_text, "Bis") ?? "")
        : _text.Length == 0 ? Sprache.T("Keine Lizenz — nur der Beispiel-Mitschnitt lässt sich öffnen")
        : Sprache.T(LicenseVerifier.Describe(Ergebnis));

    /// <summary>Der Beispiel-Mitschnitt geht immer, alles andere nur mit gültiger Lizenz.</summary>
    public bool DarfOeffnen(string pfad) => Beispiel.IstBeispiel(pfad) || Gueltig;

    /// <summary>Prüft eine Lizenzdatei; nur eine gültige wird gespeichert.</summary>
    public LicenseResult Uebernehmen(string pfad)
    {
        string text;
        try { text = File.ReadAllText(pfad); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return LicenseResult.Unreadable; }
        var ergebnis = LicenseVerifier.Verify(text, DateTime.Now);
        if (ergebnis != LicenseResult.Valid) return ergebnis;
        Ablage.Schreiben(Pfad, text);
        _text = text;
        Ergebnis = ergebnis;
        return ergebnis;
    }

    public void Entfernen()
    {
        try { File.Delete(Pfad); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        _text = "";
        Ergebnis = LicenseResult.Unreadable;
    }
}
