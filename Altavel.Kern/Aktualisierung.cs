using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Altavel.Kern;

public sealed record Neuerung(string Version, string Seite, string Setup, string Pruefsumme)
{
    /// <summary>
    /// Only a setup with a checksum may be downloaded and run.
    /// </summary>
    public bool SelbstAktualisierbar =>
        !string.IsNullOrWhiteSpace(Setup) && !string.IsNullOrWhiteSpace(Pruefsumme);
}

public static class Aktualisierung
{
    public static TimeSpan Wartezeit { get; set; } = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Fragt die veröffentlichte Versionsdatei und liefert den Datensatz bei einem
    /// Sprung nach oben, sonst null. Jede nicht erreichbare Gegenstelle zählt als kein Hinweis —
    /// die Prüfung darf nie daran hindern, die Fassung zu öffnen, die man vor sich hat.
    /// </summary>
    public static async Task<Neuerung?> PruefenAsync(
        string versionUrl, string seite, string aktuelleVersion, CancellationToken token = default)
    {
        try
        {
            // A short timeout, and every exception below returns null, so an unreachable server
            // never blocks startup.
            using var http = new HttpClient { Timeout = Wartezeit };
            var roh = await http.GetStringAsync(versionUrl, token).ConfigureAwait(false);
            var neuerung = Auswerten(roh, seite);
            return neuerung is not null && IstNeuer(aktuelleVersion, neuerung.Version)
                ? neuerung : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Liest die Versionsdatei; Feldnamen ohne Rücksicht auf Groß- und Kleinschreibung.</summary>
    public static Neuerung? Auswerten(string json, string seite)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A leading BOM or zero-width space would break the JSON parser.
            var datei = JsonSerializer.Deserialize<Versionsdatei>(json.TrimStart('\uFEFF', '\u200B'),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            string? version = datei?.Version;
            if (version is null || version.Length == 0) return null;

            // A missing or non-https setup address or checksum ends up as null here.
            // SelbstAktualisierbar then turns out false, and only the page can be offered.
            return new Neuerung(
                version,
                datei!.Url ?? seite,
                Sicher(datei.Setup)!,
                datei.Sha256!);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Vergleicht die Versionsnummern — „1.10” ist größer als „1.9”. Anhänge ab „-” oder „+”
    /// zählen nicht; was sich nicht lesen lässt, gilt nicht als neuer.
    /// </summary>
    public static bool IstNeuer(string aktuell, string neu)
    {
        // The System.Version comparison puts 1.10 above 1.9. If either side will not parse, the
        // result is false.
        return Version.TryParse(Saeubern(aktuell), out Version? alt)
               && Version.TryParse(Saeubern(neu), out Version? kandidat)
               && kandidat > alt;
    }

    /// <summary>
    /// Lädt das angekündigte Einricht-Programm in den Temp-Ordner, prüft seine
    /// Prüfsumme und gibt den Pfad zurück.
    /// </summary>
    public static async Task<string> HolenAsync(
        Neuerung neuerung, IProgress<double>? fortschritt = null, CancellationToken token = default)
    {
        if (!neuerung.SelbstAktualisierbar)
            throw new InvalidOperationException(Sprache.T("Zu dieser Fassung gibt es keinen geprüften Download."));

        // The version is added to the file name so that setups of different versions in the temp
        // folder do not overwrite each other.
        string dateiname = Path.GetFileNameWithoutExtension(new Uri(neuerung.Setup).LocalPath)
                           + "-" + neuerung.Version + ".exe";
        string ziel = Path.Combine(Path.GetTempPath(), dateiname);

        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
        using (var meldung = await http.GetAsync(neuerung.Setup, HttpCompletionOption.ResponseHeadersRead, token)
                                    .ConfigureAwait(false))
        {
            meldung.EnsureSuccessStatusCode();

            // The server may send no length. Progress is then reported as -1, meaning unknown,
            // until the final 1.
            long gesamt = meldung.Content.Headers.ContentLength ?? -1;
            using var quelle = await meldung.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // The file is closed when the using block ends, before the checksum reads it again.
            using var datei = File.Create(ziel);
            var puffer = new byte[81920];
            long geladen = 0;
            int gelesen;
            while ((gelesen = await quelle.ReadAsync(puffer, token).ConfigureAwait(false)) > 0)
            {
                await datei.WriteAsync(puffer.AsMemory(0, gelesen), token).ConfigureAwait(false);
                geladen += gelesen;
                fortschritt?.Report(gesamt > 0 ? (double)geladen / gesamt : -1);
            }
        }

        // Nothing is returned before the SHA-256 matches. On a mismatch the file is deleted, as
        // far as possible, and the caller gets an exception.
        if (!PruefsummeStimmt(ziel, neuerung.Pruefsumme))
        {
            try { File.Delete(ziel); } catch (IOException) { }
            throw new InvalidOperationException(Sprache.T("Die geladene Datei stimmt nicht mit der veröffentlichten Prüfsumme überein."));
        }
        fortschritt?.Report(1);
        return ziel;
    }

    public static bool PruefsummeStimmt(string datei, string erwartet)
    {
        if (string.IsNullOrWhiteSpace(erwartet)) return false;
        using var quelle = File.OpenRead(datei);
        string am = Convert.ToHexString(SHA256.HashData(quelle));
        // Convert.ToHexString gives uppercase, so the comparison ignores case and trims whitespace
        // from the published value.
        return string.Equals(am, erwartet.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Startet das geladene Einricht-Programm ohne Rückfragen.</summary>
    public static void Einspielen(string setupPfad)
    {
        if (!File.Exists(setupPfad)) throw new FileNotFoundException(Sprache.T("Setup nicht gefunden."), setupPfad);
        // The setup runs with elevated rights through the shell, and its arguments ask for an
        // unattended installation.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setupPfad,
            "/SILENT /NOCANCEL /SP- /NEUSTART=1") { UseShellExecute = true });
    }

    /// <summary>Die angegebene Download-Adresse öffnen (bei Fehlschlag von Hand zu laden).</summary>
    public static void SeiteOeffnen(string seite)
    {
        string? sicher = Sicher(seite);
        if (sicher is null) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sicher) { UseShellExecute = true });
    }

    // Nur https-Adressen zulassen — die Versionsdatei ist ein fremder Text.
    private static string? Sicher(string? url)
    {
        // Any address that is not absolute https becomes null.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps ? url : null;
    }

    // Anhänge wie „-preview” oder „+build” abschneiden.
    internal static string Saeubern(string version)
    {
        int ende = version.IndexOfAny(new[] { '-', '+' });
        // A dash or plus sign at position 0 does not cut anything, so such a string stays whole
        // and fails to parse.
        return ende <= 0 ? version : version.Substring(0, ende);
    }

    private sealed record Versionsdatei(string? Version, string? Url, string? Setup, string? Sha256);
}
