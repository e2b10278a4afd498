using System.Net;
using System.Text.Json;

namespace Altavel.Kern;

/// <summary>
/// Merkt sich, wem ein Adressbereich laut Nachschlagen gehört (#18), über die Läufe hinweg.
/// Ein Anbieter wechselt Adressen, darum verfallen gemerkte Halter nach einer Frist;
/// Fehlschläge bleiben einen Tag im Gedächtnis, damit dieselbe Adresse nicht ständig
/// wieder angefragt wird.
/// </summary>
public sealed class Anbieterzwischenspeicher
{
    /// <summary>Wie lange ein einmal erfragter Halter als gültig gilt.</summary>
    public static readonly TimeSpan Haltbarkeit = TimeSpan.FromDays(90);

    /// <summary>Wie lange ein Fehlschlag gilt: einen Tag.</summary>
    public static readonly TimeSpan FehlerHaltbarkeit = TimeSpan.FromDays(1);

    /// <summary>Die Datei ist eingerückt und so von Hand lesbar.</summary>
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly List<Eintrag> _eintraege = new();
    private readonly object _sperre = new();

    /// <summary>Ob seit dem Laden etwas dazugekommen ist. Wer speichert, entscheidet nach dem Lauf selbst.</summary>
    public bool Geaendert { get; private set; }

    /// <summary>Wie viele Halter und Fehlschläge der Speicher hält, alte mitgezählt.</summary>
    public int Anzahl { get { lock (_sperre) { return _eintraege.Count; } } }

    /// <summary>Wer einen Bereich besitzt; "Fehler" steht für einen gemerkten Fehlschlag.</summary>
    private sealed record Eintrag(IpBereich Bereich, string Name, DateTime Zeit, bool Fehler);

    /// <summary>Die Datenform einer Zeile; Adressen als Text, so ist die Datei auch von Hand lesbar.</summary>
    private sealed class Dateieintrag
    {
        public string Von { get; set; } = "";
        public string Bis { get; set; } = "";
        public string Name { get; set; } = "";
        public DateTime Zeit { get; set; }
        public bool Fehler { get; set; }
    }

    /// <summary>
    /// Failures expire after one day, owners after 90; an entry exactly at its limit already counts
    /// as expired.
    /// </summary>
    private static bool Gueltig(Eintrag e, DateTime jetzt) => jetzt - e.Zeit < (e.Fehler ? FehlerHaltbarkeit : Haltbarkeit);

    /// <summary>
    /// Der gültige Eintrag zu einer Adresse: der engste Bereich zählt, bei gleichem Umfang
    /// ein Halter vor einem Fehlschlag. null, wenn nichts gemerkt ist.
    /// </summary>
    public Anbieterauskunft? Suchen(IPAddress adresse, DateTime jetzt)
    {
        lock (_sperre)
        {
            // The narrowest range wins, and false sorts before true, so an owner beats a failure
            // of the same size.
            var e = _eintraege.Where(x => Gueltig(x, jetzt) && x.Bereich.Enthaelt(adresse))
                              .OrderBy(x => x.Bereich.Umfang).ThenBy(x => x.Fehler).FirstOrDefault();
            return e is null ? null : e.Fehler ? Anbieterauskunft.Unbekannt : new Anbieterauskunft(Anbieterart.Nachgeschlagen, e.Name);
        }
    }

    /// <summary>Merkt sich das Ergebnis eines geglückten Nachschlagens. Alte Einträge desselben Bereichs fliegen raus, ebenso Fehlschläge darin.</summary>
    public void Merken(IpBereich bereich, string name, DateTime jetzt)
    {
        lock (_sperre)
        {
            // A new owner replaces the entry for the same range and clears failures inside it, so
            // those addresses resolve again at once.
            _eintraege.RemoveAll(x => x.Bereich == bereich || x.Fehler && bereich.Enthaelt(x.Bereich));
            _eintraege.Add(new Eintrag(bereich, name, jetzt, false));
            Geaendert = true;
        }
    }

    /// <summary>Merkt sich einen Fehlschlag für diese eine Adresse.</summary>
    public void FehlerMerken(IPAddress adresse, DateTime jetzt)
    {
        var einzeln = IpBereich.Einzeln(adresse);
        lock (_sperre)
        {
            // Only a failure for the exact single address is replaced; owner entries covering it
            // stay.
            _eintraege.RemoveAll(x => x.Fehler && x.Bereich == einzeln);
            _eintraege.Add(new Eintrag(einzeln, "", jetzt, true));
            Geaendert = true;
        }
    }

    /// <summary>Vergisst alle Einträge.</summary>
    public void Leeren()
    {
        lock (_sperre)
        {
            // Clearing an empty store does not count as a change.
            Geaendert |= _eintraege.Count > 0;
            _eintraege.Clear();
        }
    }

    /// <summary>
    /// Liest den Zwischenspeicher; eine fehlende oder verdorbene Datei ist leer (schlimmstenfalls
    /// wird die Adresse noch einmal erfragt). Alte Einträge werden direkt weggefiltert.
    /// </summary>
    public static Anbieterzwischenspeicher Laden(string pfad, DateTime? jetzt = null)
    {
        var z = new Anbieterzwischenspeicher();
        var stand = jetzt ?? DateTime.UtcNow;
        try
        {
            if (!File.Exists(pfad))
            {
                return z;
            }
            foreach (var d in JsonSerializer.Deserialize<List<Dateieintrag>>(File.ReadAllText(pfad), Format) ?? new List<Dateieintrag>())
            {
                if (d is not null
                 && IpBereich.TryAdresse(d.Von, out var von)
                 && IpBereich.TryAdresse(d.Bis, out var bis))
                {
                    IpBereich.AlsZahl(von, out var vonV6, out var u);
                    IpBereich.AlsZahl(bis, out var bisV6, out var o);
                    // Rejects mixed families, reversed bounds and named entries without a name; a
                    // single bad line is skipped, not the whole file.
                    if (vonV6 == bisV6 && o >= u
                     && (d.Fehler || !string.IsNullOrWhiteSpace(d.Name)))
                    {
                        // Times are read back as UTC, matching the UTC clock used for Gueltig.
                        var e = new Eintrag(new IpBereich(vonV6, u, o), d.Name ?? "", DateTime.SpecifyKind(d.Zeit, DateTimeKind.Utc), d.Fehler);
                        if (Gueltig(e, stand))
                        {
                            z._eintraege.Add(e);
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Only a throw lands here, for example from malformed JSON; entries already read are
            // dropped too.
            z._eintraege.Clear(); // verdorbene Datei: leer anfangen, kein Absturz vor dem Lauf
        }
        return z;
    }

    /// <summary>Schreibt die noch gültigen Einträge über Ablage.Schreiben.</summary>
    public void Speichern(string pfad, DateTime? jetzt = null)
    {
        var stand = jetzt ?? DateTime.UtcNow;
        List<Dateieintrag> ablage;
        lock (_sperre)
        {
            ablage = _eintraege.Where(e => Gueltig(e, stand))
                               .Select(e => new Dateieintrag
                               {
                                   Von = IpBereich.AlsAdresse(e.Bereich.IstV6, e.Bereich.Von).ToString(),
                                   Bis = IpBereich.AlsAdresse(e.Bereich.IstV6, e.Bereich.Bis).ToString(),
                                   Name = e.Name,
                                   Zeit = e.Zeit,
                                   Fehler = e.Fehler,
                               }).ToList();
            // Reset under the lock before writing; a write that then throws leaves Geaendert false
            // even though nothing was stored.
            Geaendert = false; // der Stand geht jetzt mit Ablage.Schreiben hinaus
        }
        Ablage.Schreiben(pfad, JsonSerializer.Serialize(ablage, Format));
    }
}
