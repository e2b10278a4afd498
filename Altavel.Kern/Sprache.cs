using System.Reflection;
using System.Text.Json;

namespace Altavel.Kern;

/// Oberflächensprache. Deutsch ist das Original, die Sprache, in der geschrieben wird.
/// Englische Übersetzungen liegen als eingebettete Tabelle vor: Zeichenketten im Programm
/// werden vor der Anzeige übergeben, Zahlen- und Datumsbausteine kulturabhängig gebildet.
public static class Sprache
{
    public const string Deutsch = "de";
    public const string Englisch = "en";
    public const string Registrierschluessel = @"Software\Altavel";
    private const string Dateiname = "sprache.txt";

    /// Aktuelle Sprache
    public static string Aktuell { get; private set; } = Deutsch;
    public static bool IstEnglisch => Aktuell == Englisch;

    /// Kultur für Zahlen und Datum: auch auf deutschen Rechnern wird englisch amerikanisch gebildet
    public static System.Globalization.CultureInfo Kultur => IstEnglisch
        ? System.Globalization.CultureInfo.GetCultureInfo("en-US")
        : System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// Nach jedem Sprachwechsel, damit die Oberfläche mitkommt
    public static event Action? Gewechselt;

    public static void Setzen(string? code)
    {
        string neu = Normieren(code);
        // The event fires only on a real change, so repeated calls with the same language do not
        // rebuild the interface.
        if (neu == Aktuell) return;
        Aktuell = neu;
        Gewechselt?.Invoke();
    }

    /// <summary>
    /// Anything but "en", ignoring case and surrounding spaces, becomes German, including null and
    /// unknown codes.
    /// </summary>
    public static string Normieren(string? code) => string.Equals(code?.Trim(), Englisch,
        StringComparison.OrdinalIgnoreCase) ? Englisch : Deutsch;

    /// Die deutsche Zeichenkette, wie sie im Programm steht
    public static string T(string deutsch)
    {
        if (!IstEnglisch || string.IsNullOrEmpty(deutsch)) return deutsch;
        // Keys are the German source strings exactly as written, so any change in the German text
        // loses its translation.
        string? en = Tabelle.Value.TryGetValue(deutsch, out string? e) ? e : null;
        return en is { Length: > 0 } ? en : deutsch; // Lücken fallen auf deutsch zurück
    }

    /// Mit Zahlen- und Datumsbausteinen in der jeweiligen Kultur
    public static string T(string deutsch, params object[] werte) =>
        string.Format(Kultur, T(deutsch), werte);

    /// Datum im Muster der jeweiligen Sprache
    public static string Zeit(DateTime zeit, string deutsch, string englisch) =>
        IstEnglisch ? zeit.ToString(englisch, Kultur) : zeit.ToString(deutsch, Kultur);

    public static bool HatUebersetzung(string deutsch) =>
        Tabelle.Value.TryGetValue(deutsch, out string? e) && e is { Length: > 0 };

    /// Die englische Tabelle, für die Prüfung der Übersetzungen
    public static IReadOnlyDictionary<string, string> Eintraege => Tabelle.Value;

    /// Aus sprache.txt im Einstelllungsordner, sonst aus der alten Registrierung
    public static string Laden(string? ordner = null)
    {
        try
        {
            string datei = Path.Combine(ordner ?? Einstellungen.Ordner, Dateiname);
            // The settings file takes precedence; an unreadable file falls through to the
            // registry.
            if (File.Exists(datei)) return Normieren(File.ReadAllText(datei));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The registry is consulted only for the default folder, so an explicit folder yields
        // German when its file is missing.
        if (ordner == null && OperatingSystem.IsWindows())
        {
            try
            {
                using Microsoft.Win32.RegistryKey? schluessel =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Registrierschluessel);
                if (schluessel?.GetValue("Sprache") is string alt) return Normieren(alt);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or
                IOException or UnauthorizedAccessException) { }
        }
        return Deutsch;
    }

    public static void Speichern(string code, string? ordner = null)
    {
        string ziel = ordner ?? Einstellungen.Ordner;
        Directory.CreateDirectory(ziel);
        File.WriteAllText(Path.Combine(ziel, Dateiname), Normieren(code));
    }

    /// <summary>
    /// Loaded once on the first lookup; a missing resource or malformed JSON yields an empty table,
    /// so every string stays German.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Tabelle = new(TabelleLaden);

    private static IReadOnlyDictionary<string, string> TabelleLaden()
    {
        try
        {
            using Stream? strom = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Altavel.Kern.Sprachen.en.json");
            if (strom == null) return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(strom)
                ?? new Dictionary<string, string>();
        }
        catch (JsonException) { return new Dictionary<string, string>(); }
    }
}
