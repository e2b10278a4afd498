using System.IO;
using System.Security.Cryptography;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Die Seite des Dienstes im Netz: sie beantwortet die Anfragen der PCs und liefert den Stand des Dienstes.
/// </summary>
public sealed partial class Serverseite(Aufzeichner auf, Gegenstellen gegen, string eigenerFingerabdruck, string version,
    Func<DateTime>? uhr = null)
{
    private readonly Aufzeichner _auf = auf;
    private readonly Gegenstellen _gegen = gegen;
    private readonly string _eigen = eigenerFingerabdruck;
    private readonly string _version = version;
    /// <summary>
    /// Injectable clock so code expiry and update timing can be tested; the default is UTC.
    /// </summary>
    private readonly Func<DateTime> _uhr = uhr ?? (() => DateTime.UtcNow);

    /// <summary>Prüfsummen der angebotenen Dateien, damit nicht jede Anfrage sie neu rechnet. Größe und Stempel zeigen,
    /// ob sich eine Datei seither geändert hat.</summary>
    private readonly Dictionary<string, (long Bytes, DateTime Stempel, string Pruefsumme)> _pruefsummen = [];

    public Fernupdate? Update { get; set; }
    public Sammelstelle? Sammel { get; set; }

    public async Task<Netzantwort> VerarbeitenAsync(Netzanfrage a, string pc, Stream strom, CancellationToken abbruch)
    {
        // Das Einliefern geht auch ohne Koppeln; ob es angenommen wird, entscheidet die Sammelstelle.
        if (a.Befehl == "Einliefern")
        {
            // Gets the raw stream and the connection's fingerprint; acceptance rules are the
            // Sammelstelle's alone.
            return Sammel is { } s
                ? await s.EinliefernAsync(a, pc, strom, _uhr(), abbruch)
                : new Netzantwort { Ok = false, Fehler = "Dieser Dienst sammelt nicht" };
        }

        if (a.Befehl != "Aktualisieren")
        {
            return Verarbeiten(a, pc);
        }

        // Ein Update nimmt der Dienst nur von einem gekoppelten PC an — und nur, wenn er dafür eingerichtet ist.
        if (!_gegen.Kennt(pc))
        {
            return new Netzantwort { Ok = false, Fehler = "Nicht gekoppelt" };
        }
        if (Update is null)
        {
            return new Netzantwort { Ok = false, Fehler = "Dieser Dienst nimmt keine Aktualisierung an" };
        }
        if (a.Version is null || a.Sha256 is null)
        {
            return new Netzantwort { Ok = false, Fehler = "Unvollständige Angabe" };
        }

        // The update body is read from the same TLS stream; a missing maintenance rule means
        // default settings.
        var fehler = await Update.AnnehmenAsync(strom, a.Laenge, a.Version, a.Sha256, a.Regel ?? new Wartung(), _version, abbruch);
        // Fehler is "" rather than null on success, and Stand is returned either way so the PC
        // sees the result.
        return new Netzantwort { Ok = fehler is null, Fehler = fehler ?? "", Stand = Stand() };
    }

    /// <summary>Der Stand des Dienstes — samt dem des Fernupdates und der Sammelstelle.</summary>
    public Dienststand Stand()
    {
        var stand = _auf.Stand(_version);
        if (Update?.Lesen(_version) is { } lauf)
        {
            stand.UpdateVersion = lauf.Version;
            stand.UpdateZustand = lauf.Zustand;
        }
        if (Sammel is { } sammel)
        {
            stand.Arbeitsplaetze = sammel.Alle();
            if (sammel.Code(_uhr()) is { } code)
            {
                stand.SammelcodeBisUtc = code.BisUtc;
                stand.SammelcodeRest = code.Rest;
            }

            var abzuholen = sammel.Abholbar();
            // The workplace job is listed only once there is something to report.
            if (stand.Arbeitsplaetze.Count > 0 || abzuholen.Count > 0)
            {
                stand.Auftraege.Add(sammel.Auftrag);
                stand.Staende.Add(new Auftragsstand
                {
                    Kennung = "arbeitsplaetze",
                    Dateien = abzuholen.Count,
                    Bytes = abzuholen.Sum(d => d.Bytes),
                    Neueste = stand.Arbeitsplaetze.Max(x => x.Zuletzt)?.ToLocalTime()
                });
            }
        }
        return stand;
    }

    /// <summary>
    /// Die abholbaren Dateien — die der Aufzeichnung und die der Sammelstelle.
    /// </summary>
    private List<Abholdatei> Abholbar()
    {
        var alle = _auf.Abholbar();
        if (Sammel is not null)
        {
            // Builds a new list, so the one returned by _auf is not modified.
            alle = [.. alle, .. Sammel.Abholbar()];
        }
        return alle;
    }

    /// <summary>Der Pfad hinter einem Bezeichner — welche Kennung wohin zeigt, sagt der Dienst, der sie vergeben hat.</summary>
    private string? PfadVon(string kennung, string datei)
    {
        // "arbeitsplaetze" is reserved for the Sammelstelle; every other identifier is resolved by
        // the recorder.
        if (kennung != "arbeitsplaetze")
        {
            return _auf.Pfad(kennung, datei);
        }
        return Sammel?.Pfad(datei);
    }

    /// <summary>Einen PC koppeln: sein Beweis muss zum freigegebenen Kopplungscode passen; zurück geht der Gegenbeweis
    /// des Servers.</summary>
    private Netzantwort Koppeln(Netzanfrage a, string pc)
    {
        var jetzt = _uhr();
        var offen = _gegen.Code(jetzt);
        if (offen is null)
        {
            return new Netzantwort { Ok = false, Fehler = "Auf dem Server ist kein Kopplungscode freigegeben" };
        }
        // The proof is bound to both fingerprints, so a code seen on one connection is no use from
        // another certificate.
        if (!Kopplungscode.Pruefen(offen.Code, "pc", _eigen, pc, a.Beweis))
        {
            // Counts the failure so the open code can be limited against guessing.
            _gegen.Fehlversuch(jetzt);
            return new Netzantwort { Ok = false, Fehler = "Falscher Kopplungscode" };
        }

        // A blank or missing name is stored as "PC"; others are stored trimmed.
        _gegen.Hinzufuegen(pc, string.IsNullOrWhiteSpace(a.Name) ? "PC" : a.Name!.Trim(), jetzt);
        // Der Code gilt nur für diese eine Kopplung.
        _gegen.CodeLoeschen();

        // Der Gegenbeweis zeigt dem PC, dass auch dieser Server den Code kennt.
        return new Netzantwort
        {
            Ok = true,
            Beweis = Kopplungscode.Beweis(offen.Code, "server", _eigen, pc),
            Rechnername = Environment.MachineName,
            Stand = Stand()
        };
    }

    /// <summary>
    /// Die Prüfsumme einer angebotenen Datei — gemerkt, solange Größe und Stempel gleich bleiben.
    /// </summary>
    private string Pruefsumme(string pfad)
    {
        // Length and write time are read once and stored with the hash, so the cache key matches
        // the checked state.
        var info = new FileInfo(pfad);
        lock (_pruefsummen)
        {
            if (_pruefsummen.TryGetValue(pfad, out var vorhanden) && vorhanden.Bytes == info.Length && vorhanden.Stempel == info.LastWriteTimeUtc)
            {
                return vorhanden.Pruefsumme;
            }
        }

        // Hashing runs outside the lock; two requests may hash the same file at once, and the last
        // write wins.
        using var strom = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
        var je = SHA256.HashData(strom);
        var pruefsumme = Convert.ToHexString(je);
        lock (_pruefsummen)
        {
            _pruefsummen[pfad] = (info.Length, info.LastWriteTimeUtc, pruefsumme);
        }
        return pruefsumme;
    }
}
