using System.Text.Json;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Sammelt auf einem Server die Anrufstatistik der Arbeitsplätze: wer den offenen Sammelcode
/// beweist, wird als Arbeitsplatz eingetragen, und jede eingelieferte Datei liegt als
/// chrome_&lt;Fingerabdruck&gt;_….gz im Ordner, wo der PC sie wie eine Aufnahme abholt.
/// </summary>
public sealed class Sammelstelle(string ordner)
{
    private readonly object _sperre = new();
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    /// <summary>Der Fingerabdruck des eigenen Ausweises; an ihn ist der Beweis des Codes gebunden.</summary>
    public string Fingerabdruck { get; set; } = "";

    /// <summary>Der Auftrag, unter dem der PC die Dateien der Arbeitsplätze holt.</summary>
    public Auftrag Auftrag { get; } = new()
    {
        Kennung = "arbeitsplaetze", Name = "Arbeitsplätze", Sammelstelle = true, Ordner = ordner, Ein = false,
    };

    private string Liste => Path.Combine(ordner, "arbeitsplaetze.json");
    private string Offen => Path.Combine(ordner, "sammelcode.json");
    private string Ausgetragen => Path.Combine(ordner, "ausgetragen.json");

    /// <param name="zumSchreiben">Die Liste wird gelesen, um sie zurückzuschreiben.</param>
    public List<Arbeitsplatz> Alle(bool zumSchreiben = false)
    {
        lock (_sperre) return Lesen<List<Arbeitsplatz>>(Liste, zumSchreiben) ?? [];
    }

    /// <summary>Der offene Sammelcode; null, wenn keiner gilt oder alle Plätze vergeben sind.</summary>
    public Sammelcode? Code(DateTime utc)
    {
        lock (_sperre)
        {
            var c = Lesen<Sammelcode>(Offen);
            return c is not null && utc < c.BisUtc && c.Rest > 0 && c.Fehlversuche < Gegenstellen.HoechstensFehlversuche ? c : null;
        }
    }

    /// <summary>
    /// Gibt einen neuen Code für so viele Tage und Plätze aus; mit 0 Tagen bleibt der offene, wie er
    /// ist; mit weniger wird er zurückgezogen.
    /// </summary>
    public Sammelcode? CodeSetzen(int tage, int hoechstens, DateTime utc)
    {
        lock (_sperre)
        {
            if (tage == 0) return Code(utc);
            Directory.CreateDirectory(ordner);
            if (tage <= 0 || hoechstens <= 0)
            {
                File.Delete(Offen);
                return null;
            }
            // A new code admits removed workstations again.
            File.Delete(Ausgetragen);
            var c = new Sammelcode { Code = Kopplungscode.Neu(), BisUtc = utc.AddDays(tage), Hoechstens = hoechstens };
            Schreiben(Offen, c);
            return c;
        }
    }

    /// <summary>Trägt einen Arbeitsplatz aus; ohne neuen Code liefert er nichts mehr ein.</summary>
    public void Entfernen(string? fingerabdruck)
    {
        lock (_sperre)
        {
            var alle = Alle(zumSchreiben: true);
            if (fingerabdruck is null || alle.RemoveAll(a => a.Fingerabdruck == fingerabdruck) == 0) return;
            Schreiben(Liste, alle);
            Schreiben(Ausgetragen, (Lesen<List<string>>(Ausgetragen, zumSchreiben: true) ?? []).Append(fingerabdruck).ToList());
        }
    }

    public List<Abholdatei> Abholbar() => [.. Ringpuffer.Dateien(ordner)
        .Where(f => f.Name.StartsWith("chrome_", StringComparison.Ordinal))
        .Select(f => new Abholdatei { Auftrag = Auftrag.Kennung, Name = f.Name, Bytes = f.Length, GeaendertUtc = f.LastWriteTimeUtc })];

    /// <summary>Der Pfad einer eingelieferten Datei; null für alles andere.</summary>
    public string? Pfad(string datei)
    {
        if (datei.Length == 0 || datei != Path.GetFileName(datei) || !datei.StartsWith("chrome_", StringComparison.Ordinal)) return null;
        var pfad = Path.Combine(ordner, datei);
        return File.Exists(pfad) ? pfad : null;
    }

    /// <summary>Nimmt die Datei eines Arbeitsplatzes an: eines eingetragenen, oder eines, der den offenen Code beweist.</summary>
    public async Task<Netzantwort> EinliefernAsync(Netzanfrage a, string pc, Stream strom, DateTime utc, CancellationToken abbruch)
    {
        var bekannt = Alle().Any(x => x.Fingerabdruck == pc);
        if (!bekannt && (Lesen<List<string>>(Ausgetragen) ?? []).Contains(pc)) return new Netzantwort { Ok = false, Fehler = "Nicht gekoppelt" };
        if (!bekannt)
        {
            lock (_sperre)
            {
                var c = Code(utc);
                if (c is null) return new Netzantwort { Ok = false, Fehler = "Auf dem Server ist kein Kopplungscode freigegeben" };
                if (!Kopplungscode.Pruefen(c.Code, "arbeitsplatz", Fingerabdruck, pc, a.Beweis))
                {
                    c.Fehlversuche++;
                    Schreiben(Offen, c);
                    return new Netzantwort { Ok = false, Fehler = "Falscher Kopplungscode" };
                }
            }
        }
        if (a.Laenge <= 0 || a.Laenge > 256L * 1024 * 1024) return new Netzantwort { Ok = false, Fehler = "Falsche Länge" };

        // The file comes packed; it takes its name only once length and checksum match.
        var kurz = pc.Length >= 8 ? pc[..8] : pc;
        var name = Path.GetFileNameWithoutExtension(Path.GetFileName(a.Datei ?? "anruf"));
        var ziel = Path.Combine(ordner, $"chrome_{kurz}_{string.Concat(name.Select(z => char.IsLetterOrDigit(z) || z is '-' or '_' ? z : '-'))}.gz");
        Directory.CreateDirectory(ordner);
        var teil = ziel + ".teil";
        if (!await Fernupdate.EmpfangenAsync(strom, a.Laenge, teil, abbruch)) return new Netzantwort { Ok = false, Fehler = "Übertragung abgebrochen" };
        if (!string.Equals(Fernupdate.Pruefsumme(teil), a.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(teil);
            return new Netzantwort { Ok = false, Fehler = "Prüfsumme passt nicht" };
        }
        File.Move(teil, ziel, true);

        lock (_sperre)
        {
            var alle = Alle(zumSchreiben: true);
            var ap = alle.FirstOrDefault(x => x.Fingerabdruck == pc);
            if (ap is null)
            {
                // A new workstation takes one seat of the code.
                if (Code(utc) is { } c) { c.Vergeben++; Schreiben(Offen, c); }
                alle.Add(ap = new Arbeitsplatz { Fingerabdruck = pc, Seit = utc });
            }
            var heute = DateOnly.FromDateTime(utc.ToLocalTime());
            ap.Name = string.IsNullOrWhiteSpace(a.Name) ? ap.Name : a.Name.Trim();
            ap.Version = a.Version ?? ap.Version;
            ap.Erweiterung = a.Erweiterung ?? ap.Erweiterung;
            ap.ErweiterungZuletzt = a.ErweiterungZuletzt ?? ap.ErweiterungZuletzt;
            ap.Zuletzt = ap.Gesehen = utc;
            ap.Anrufe++;
            ap.AnrufeHeute = ap.Tag == heute ? ap.AnrufeHeute + 1 : 1;
            ap.Tag = heute;
            ap.Bytes += a.Laenge;
            Schreiben(Liste, alle);
        }
        return new Netzantwort { Ok = true };
    }

    private static T? Lesen<T>(string pfad, bool zumSchreiben = false) where T : class
    {
        try { return File.Exists(pfad) ? JsonSerializer.Deserialize<T>(File.ReadAllText(pfad)) : null; }
        // Read to be written back, a file that cannot be read throws, so what it holds is not
        // overwritten.
        catch (Exception e) when (e is JsonException || (!zumSchreiben && e is IOException or UnauthorizedAccessException)) { return null; }
    }

    private static void Schreiben<T>(string pfad, T wert)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        Ablage.Schreiben(pfad, JsonSerializer.Serialize(wert, Format));
    }
}
