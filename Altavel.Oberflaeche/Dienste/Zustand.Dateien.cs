/*
 * Reads capture files into a report, looks up address owners, handles the license and updates,
 * edits settings, and matches calls against the search and the number directory. LesenAsync checks
 * existence and license, then reads on a worker task that _abbruch can cancel. It then sets
 * Bericht, clears the open call, builds the overview and starts NachschlagenAsync without awaiting
 * it. NachschlagenAsync resolves open addresses through _anbieter and rebuilds the overview.
 * Settings edits all end in EinstellungenGeaendert, which saves, creates a new Anbieterbestimmung,
 * rebuilds the overview and then reports. Number edits first apply the settings.
 */
using System.Diagnostics;
using System.Text.Json;
using Licensing;
using Altavel.Kern;
using Altavel.Kern.Aufzeichnung;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Oberflaeche.Dienste;

public sealed partial class Zustand
{
    // ------------------------------------------------------------------
    // Dateien — Mitschnitte öffnen und lesen
    // ------------------------------------------------------------------

    public async Task LesenAsync(IReadOnlyList<string> dateien)
    {
        // Missing files are kept only to be named in the status line; reading goes on with the
        // rest.
        var fehlend = dateien.Where(d => !File.Exists(d)).ToList();
        var lesbar = dateien.Where(File.Exists).ToList();
        // When every file is missing, the report currently open stays as it is.
        if (lesbar.Count == 0)
        {
            Stand(Sprache.T("Nicht gefunden: {0}", string.Join(", ", fehlend.Select(Path.GetFileName))), true);
            return;
        }
        // A single file the license does not allow blocks the whole read.
        if (lesbar.Any(d => !Lizenz.DarfOeffnen(d)))
        {
            Stand(Sprache.T("Eigene Mitschnitte öffnen braucht eine Lizenz — ohne Lizenz zeigt Altavel alles am Beispiel-Mitschnitt."), true);
            return;
        }

        // Cancels an earlier read still running. The finally block compares tokens so only the
        // latest read clears Liest.
        _abbruch?.Cancel();
        _abbruch = new CancellationTokenSource();
        var token = _abbruch.Token;

        // The keyring is rebuilt before reading, so newly added keys apply to this read.
        SchluesselbundBauen();

        // Selections that belong to the previous report are cleared before the new one arrives.
        Verbindungswahl = null;
        Liest = true;
        Filter = null;
        Zielfilter = null;
        Rufnummernfilter = null;
        Fortschritt = 0;
        Stand(Sprache.T("Lese {0} …", Name(lesbar)));
        try
        {
            // Reading runs on a worker. The progress callback sets Fortschritt and Stand from that
            // thread.
            var bericht = await Task.Run(() => Anrufliste.Lesen(lesbar, (s, p) =>
            {
                Fortschritt = p;
                Stand(Sprache.T("Lese {0}", s));
            }, token), token);

            Bericht = bericht;
            // Clearing after assigning the new report also cancels any analysis still running on
            // the old one.
            AnrufLeeren();
            // Counts as the sample only if every file read is a sample file. Sample files are not
            // added to the recent list.
            BeispielOffen = lesbar.All(Beispiel.IstBeispiel);
            if (!BeispielOffen)
            {
                Merken(lesbar);
            }

            // Built after BeispielOffen is set, because GeltendeNetze uses that flag to decide on
            // the sample networks.
            UebersichtBauen();
            // The status turns into a warning when some of the requested files were missing.
            Stand(Bereit(bericht) + (fehlend.Count > 0 ? Sprache.T(" · nicht gefunden: {0}", string.Join(", ", fehlend.Select(Path.GetFileName))) : ""), fehlend.Count > 0);
            // Not awaited: the report shows at once and names fill in as the lookups finish.
            _ = NachschlagenAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ausnahme)
        {
            Stand(Sprache.T("Lesen fehlgeschlagen: {0}", ausnahme.Message), true);
        }
        finally
        {
            // A read cancelled by a newer one leaves the flag to that read.
            if (_abbruch?.Token == token) Liest = false;
            Melden();
        }
    }

    /// <summary>
    /// The count uses culture group separators and the seconds one decimal. 1234 calls in 2.46 s
    /// read "1.234 Anrufe in 2.5 s" under German settings.
    /// </summary>
    private string Bereit(Dateibericht b) => Sprache.T("Bereit · {0:N0} Anrufe in {1:0.0} s gelesen", b.Anrufe.Count, b.Lesezeit.TotalSeconds) + (BeispielOffen ? Sprache.T(" · Beispiel-Mitschnitt") : "");

    /// <summary>
    /// Lookups are on only when the setting allows them and ALTAVEL_OHNE_NETZ is not "1". Only then
    /// is an RDAP source passed; otherwise it is null. The cache is always passed.
    /// </summary>
    private Anbieterbestimmung NeueBestimmung()
        => new(
            Einstellungen.AlleAnbieterregeln(),
            Einstellungen.AnbieterNachschlagen && !OhneNetz,
            _speicher,
            Einstellungen.AnbieterNachschlagen && !OhneNetz ? new HttpRdapQuelle() : null);
    /// <summary>
    /// The sample's networks apply only while the sample is open and no networks are configured, so
    /// the user's own entries always win.
    /// </summary>
    private IEnumerable<Netzeintrag> GeltendeNetze()
        => BeispielOffen && Einstellungen.Netze.Count == 0 ? Beispiel.Netze : Einstellungen.Netze;

    private void UebersichtBauen()
    {
        if (Bericht is null)
        {
            Bild = null;
            return;
        }
        // A new picture is built from scratch with the current cache-backed _anbieter.
        Bild = Uebersicht.Bauen(Bericht, new Netzverzeichnis(GeltendeNetze()), _anbieter);
        // Gewählte Ziele auf die neue Übersicht umhängen.
        if (Zielfilter is not null)
        {
            // Selections are re-pointed by key because the rebuilt picture holds new target
            // objects. A target that disappeared becomes null.
            Zielfilter = Bild.Ziele.FirstOrDefault(z => z.Schluessel == Zielfilter.Schluessel);
        }
        if (Richtungsziel is not null)
        {
            Richtungsziel = Bild.Ziele.FirstOrDefault(z => z.Schluessel == Richtungsziel.Schluessel);
        }
    }

    private async Task NachschlagenAsync()
    {
        // An earlier lookup is cancelled even when this call returns right after.
        _nachschlagen?.Cancel();
        // Nothing to do without unresolved addresses or with lookups switched off.
        if (Bild is not { Offen.Count: > 0 } bild || !_anbieter.Nachschlagen)
        {
            return;
        }
        var cts = _nachschlagen = new CancellationTokenSource();
        // A snapshot, so the count in the final status matches the addresses that were looked up.
        var offen = bild.Offen.ToList();
        Stand(Sprache.T("Schlage {0} Adressen nach …", offen.Count));
        try
        {
            // All addresses are looked up in parallel on one shared token.
            await Task.WhenAll(offen.Select(ip => _anbieter.BestimmenAsync(ip, cts.Token)));
            if (cts.IsCancellationRequested)
            {
                return;
            }
            try
            {
                // A cache that cannot be written is ignored, and the names still show for this
                // session.
                _speicher.Speichern(Einstellungen.AnbieterSpeicherPfad);
            }
            catch (IOException)
            {
            }
            // Rebuilding brings the looked-up names into the overview.
            UebersichtBauen();
            Stand(Sprache.T("Bereit · {0} Adressen nachgeschlagen", offen.Count));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ausnahme)
        {
            Stand(Sprache.T("Nachschlagen fehlgeschlagen: {0}", ausnahme.Message), true);
        }
    }

    // ------------------------------------------------------------------
    // Lizenz
    // ------------------------------------------------------------------

    public async Task LizenzEinlesenAsync()
    {
        var pfad = await Dateiwahl.LizenzWaehlenAsync();
        if (pfad is null)
        {
            return;
        }
        var ergebnis = Lizenz.Uebernehmen(pfad);
        // A valid license shows its own status text. Any other result shows the translated
        // description as a warning.
        Stand(ergebnis == LicenseResult.Valid ? Lizenz.Standtext : Sprache.T(LicenseVerifier.Describe(ergebnis)), ergebnis != LicenseResult.Valid);
    }

    public void LizenzEntfernen()
    {
        Lizenz.Entfernen();
        Stand(Sprache.T("Lizenz entfernt"));
    }

    public void Kaufen() => Fenster.SeiteOeffnen(Produkt.Kaufseite);

    /// <summary>Fragt nach einer neueren Fassung — nicht, wenn das Netz abgeschaltet ist.</summary>
    public async Task UpdatePruefenAsync()
    {
        // With ALTAVEL_OHNE_NETZ set there is no check, and a previously found Neuerung stays.
        if (OhneNetz)
        {
            return;
        }
        // Neuerung takes the result directly, so a check that finds nothing clears an earlier
        // offer.
        Neuerung = await Aktualisierung.PruefenAsync("https://updates.example/altavel/version.json", "https://updates.example/altavel/", Version);
        if (Neuerung is not null)
        {
            Stand(Sprache.T("Version {0} ist verfügbar", Neuerung.Version));
        }
    }

    /// <summary>
    /// Lädt die neue Fassung, spielt sie ein und beendet die Maske; was sich nicht selbst aktualisieren lässt,
    /// öffnet stattdessen die Seite der Neuerung.
    /// </summary>
    public async Task AktualisierenAsync()
    {
        if (Neuerung is not { } n)
        {
            return;
        }
        // Releases that cannot install themselves only open their page.
        if (!n.SelbstAktualisierbar)
        {
            Fenster.SeiteOeffnen(n.Seite);
            return;
        }
        try
        {
            // Liest stays true during the download, which also blocks opening from the page and
            // rereads after key changes.
            Liest = true;
            var fortschritt = new Progress<double>(p =>
            {
                // A negative value shows as 0; otherwise the fraction becomes a percentage, so
                // 0.42 gives 42.
                Fortschritt = p < 0 ? 0 : (int)(p * 100);
                Stand(Sprache.T("Lade Version {0} …", n.Version));
            });
            var datei = await Aktualisierung.HolenAsync(n, fortschritt);
            Stand(Sprache.T("Version {0} wird eingespielt — Altavel startet gleich neu", n.Version));
            Aktualisierung.Einspielen(datei);
            // Set before the window closes, so whatever handles the shutdown sees that an update
            // is being installed.
            Aktualisiert = true;
            Fenster.Beenden();
        }
        catch (Exception ausnahme)
        {
            Stand(Sprache.T("Update fehlgeschlagen: {0}", ausnahme.Message), true);
        }
        finally
        {
            // Runs also after a failed download, so Liest never stays set.
            Liest = false;
            Melden();
        }
    }

    // ------------------------------------------------------------------
    // Einstellungen — alles, was der Kunde setzen kann
    // ------------------------------------------------------------------

    public void NachschlagenSetzen(bool an)
    {
        Einstellungen.AnbieterNachschlagen = an;
        // Switching off passes an empty message, so EinstellungenGeaendert only notifies without a
        // status text.
        EinstellungenGeaendert(an ? Sprache.T("Unbekannte Adressen werden nachgeschlagen") : Sprache.T(""));
        if (an)
        {
            // Switching on starts a lookup for the addresses still open, without waiting for it.
            _ = NachschlagenAsync();
        }
    }

    public async Task DienstAnhaltenSetzenAsync(bool an)
    {
        Einstellungen.DienstMitAltavelAnhalten = an;
        EinstellungenGeaendert(an ? Sprache.T("Der Aufzeichnungsdienst hält an, wenn Altavel beendet wird") : Sprache.T("Der Aufzeichnungsdienst läuft weiter, wenn Altavel beendet wird"));
        if (an)
        {
            // Asks the local service for its state with a 1.5 s timeout. No answer means no
            // warning.
            var d = (await Dienstverbindung.SendenAsync(new Dienstanfrage(), 1500))?.Stand;
            // A service older than 0.8.2 gets a warning to update it before the new setting takes
            // effect.
            if (d is not null && Fassung.Lesen(d.Version) < new Version(0, 8, 2))
            {
                Stand(Sprache.T("Dafür den Dienst einmal aktualisieren: Seite Aufzeichnung → «Dienst aktualisieren …»"), true);
            }
        }
    }

    public void LandSetzen(string kennung)
    {
        // The chosen country is stored by its normalised Kennung, then the settings are applied
        // before the overview rebuilds.
        Einstellungen.Land = Rufnummer.LandVon(kennung).Kennung;
        Einstellungen.Anwenden();
        EinstellungenGeaendert(Sprache.T("Rufnummern: {0} (+{1})", Sprache.T(Land.Name), Land.Vorwahl));
    }

    public void NetzHinzufuegen(string muster = "", string name = "", Netzrolle rolle = Netzrolle.EigenesNetz)
    {
        Einstellungen.Netze.Add(new Netzeintrag { Muster = muster, Name = name, Rolle = rolle });
        // A blank entry added from the form gives no message. An entry with a pattern names itself
        // in the status line.
        EinstellungenGeaendert(muster.Length > 0 ? Sprache.T("{0} ({1}) eingetragen", name, muster) : "");
    }

    /// <summary>Ändert einen Netzeintrag und warnt, wenn das Muster kein Netz beschreibt.</summary>
    public void NetzAendern(Netzeintrag n, string? muster = null, string? name = null, Netzrolle? rolle = null)
    {
        // Only the fields passed are changed, and text is trimmed. Null leaves a field as it is.
        if (muster is not null)
        {
            n.Muster = muster.Trim();
        }
        if (name is not null)
        {
            n.Name = name.Trim();
        }
        if (rolle is { } r)
        {
            n.Rolle = r;
        }
        // An empty pattern counts as fine, so a freshly added blank row gives no warning. The
        // entry is saved even when the pattern is invalid.
        var ok = n.Muster.Length == 0 || IpBereich.TryLesen(n.Muster, out _);
        EinstellungenGeaendert(ok ? "" : Sprache.T("«{0}» ist kein Netz (Beispiele: 10.1.0.0/16 · 10.20.* · 192.0.2.10 · 10.0.0.5-20)", n.Muster), warnung: !ok);
    }

    public void NetzEntfernen(Netzeintrag n)
    {
        Einstellungen.Netze.Remove(n);
        // The message names the entry, or its pattern when it has no name.
        EinstellungenGeaendert(Sprache.T("{0} entfernt", n.Name.Length > 0 ? n.Name : n.Muster));
    }

    /// <summary>Den Netzvorschlag der Übersicht als eigenes System eintragen.</summary>
    public void VorschlagUebernehmen()
    {
        // Only a non-empty suggestion is added, as an own system with a fixed name.
        if (Bild is { Vorschlag.Length: > 0 } b)
        {
            NetzHinzufuegen(b.Vorschlag, Sprache.T("Eigenes System"), Netzrolle.EigenesSystem);
        }
    }

    private void EinstellungenGeaendert(string meldung, bool warnung = false)
    {
        // Saves, replaces the lookup with one built from the new rules, then rebuilds the
        // overview. A status message replaces the plain notification.
        Speichern();
        _anbieter = NeueBestimmung();
        UebersichtBauen();
        if (meldung.Length > 0)
        {
            Stand(meldung, warnung);
            return;
        }
        Melden();
    }

    public void OrdnerZeigen()
    {
        try
        {
            // The folder is created first so the file manager always has something to open. Only
            // on Windows is it opened.
            Directory.CreateDirectory(Einstellungen.Ordner);
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo("explorer.exe", Einstellungen.Ordner) { UseShellExecute = true });
            }
        }
        catch (Exception ausnahme)
        {
            Stand(Sprache.T("Ordner lässt sich nicht öffnen: {0}", ausnahme.Message), true);
        }
    }

    /// <summary>Die zuletzt geöffneten Dateien vorn eintragen — höchstens acht.</summary>
    private void Merken(IReadOnlyList<string> dateien)
    {
        var liste = Einstellungen.ZuletztGeoeffnet;
        // Walking backwards and inserting each file at the front keeps the files in their given
        // order. With [A,B,C], opening [B,D] yields [B,D,A,C].
        foreach (var datei in dateien.Reverse())
        {
            liste.Remove(datei);
            liste.Insert(0, datei);
        }
        // Keeps only the first eight entries.
        if (liste.Count > 8)
        {
            liste.RemoveRange(8, liste.Count - 8);
        }
        Speichern();
    }

    private void Speichern()
    {
        try
        {
            // A failed save turns into a warning; the change stays in memory.
            Einstellungen.Speichern(Einstellungen.Pfad);
        }
        catch (Exception ausnahme)
        {
            Stand(Sprache.T("Einstellungen nicht gespeichert: {0}", ausnahme.Message), true);
        }
    }

    // ------------------------------------------------------------------
    // Suche und Rufnummern
    // ------------------------------------------------------------------

    public string Suche { get; private set; } = "";

    public void SucheSetzen(string? text)
    {
        // Null becomes an empty search, which matches every call.
        Suche = text ?? "";
        Melden();
    }

    public void RufnummerZeigen(Rufnummerneintrag? e)
    {
        Rufnummernfilter = e;
        Filter = null;
        // Picking a number shows the files page. Clearing the filter keeps the current page.
        if (e is not null)
        {
            Seite = Seite.Dateien;
        }
        Melden();
    }

    /// <summary>
    /// Ob ein Anruf zur Suche passt: ein eingetragener Name, eine Nummer (ab drei Ziffern) oder ein Textteil der
    /// angezeigten Nummern.
    /// </summary>
    public bool PasstZurSuche(Anrufzeile a)
    {
        var verzeichnis = Rufnummernverzeichnis.Aktuell;
        // The number filter is checked first and excludes a call regardless of the search text.
        if (Rufnummernfilter is { } filter && !Rufnummernuebersicht.Beruehrt(a, filter, verzeichnis))
        {
            return false;
        }
        var suche = Suche.Trim();
        if (suche.Length == 0)
        {
            return true;
        }
        // When any directory name matches the search, only those entries decide, and digits in the
        // search are ignored.
        var namen = verzeichnis.NachName(suche);
        if (namen.Count > 0)
        {
            return namen.Any(e => Rufnummernuebersicht.Beruehrt(a, e, verzeichnis));
        }
        var ziffern = new string(suche.Where(char.IsDigit).ToArray());
        // A search with three or more digits and no letters is treated as a number.
        if (ziffern.Length >= 3 && !suche.Any(char.IsLetter))
        {
            // If the whole search is a number the directory can parse, both numbers must be equal.
            // Otherwise a substring check runs with the search's leading zeros trimmed, so "0301"
            // matches "49301…" through "301".
            var genau = verzeichnis.Ziffern(suche);
            var teil = ziffern.TrimStart('0');
            foreach (var nummer in new[] { a.Von, a.An })
            {
                // Numbers the directory cannot normalise are compared by their raw digits.
                var n = verzeichnis.Ziffern(nummer) ?? new string(nummer.Where(char.IsDigit).ToArray());
                if (genau is not null ? n == genau : n.Contains(teil, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
        // Otherwise it searches the displayed numbers, names included, ignoring case.
        return Nummer(a.Von).Contains(suche, StringComparison.CurrentCultureIgnoreCase) || Nummer(a.An).Contains(suche, StringComparison.CurrentCultureIgnoreCase);
    }

    public List<Rufnummernzeile> Rufnummernzeilen()
        => Bericht is { } b ? Rufnummernuebersicht.Bauen(b, Rufnummernverzeichnis.Aktuell) : [];

    /// <summary>
    /// Null without a report, so the page can tell "no report" apart from zero matching calls.
    /// </summary>
    public int? Rufnummerntreffer(Rufnummerneintrag e)
        => Bericht is { } b ? b.Anrufe.Count(a => Rufnummernuebersicht.Beruehrt(a, e, Rufnummernverzeichnis.Aktuell)) : null;

    public void RufnummerHinzufuegen()
    {
        // Starts as a blank entry that the form then fills in.
        Einstellungen.Rufnummern.Add(new Rufnummerneintrag());
        RufnummernGeaendert("");
    }

    /// <summary>Ändert einen Rufnummerneintrag und warnt, wenn das Muster keine Rufnummer beschreibt.</summary>
    public void RufnummerAendern(Rufnummerneintrag e, string? muster = null, string? name = null)
    {
        if (muster is not null)
        {
            e.Muster = muster.Trim();
        }
        if (name is not null)
        {
            e.Name = name.Trim();
        }
        // An empty pattern is fine. A pattern that fails to parse for the current country still
        // saves, but the message becomes a warning.
        var ok = e.Muster.Length == 0 || Rufnummernverzeichnis.TryLesen(e.Muster, Land, out _);
        RufnummernGeaendert(ok ? "" : Sprache.T("«{0}» ist keine Rufnummer (Beispiele: +49 30 1110000 · 030 1110 100 – 199 · +49 800 555 0*)", e.Muster), !ok);
    }

    public void RufnummerEntfernen(Rufnummerneintrag e)
    {
        Einstellungen.Rufnummern.Remove(e);
        // Removing the entry that filters the list also drops the filter.
        if (Rufnummernfilter == e)
        {
            Rufnummernfilter = null;
        }
        RufnummernGeaendert(Sprache.T("{0} entfernt", e.Name.Length > 0 ? e.Name : e.Muster));
    }

    /// <summary>Rufnummern aus einer CSV-Datei übernehmen — nur solche, deren Muster noch nicht eingetragen ist.</summary>
    public async Task RufnummernAusCsvAsync()
    {
        var pfad = await Dateiwahl.CsvWaehlenAsync();
        if (pfad is null)
        {
            return;
        }
        string text;
        try
        {
            text = await File.ReadAllTextAsync(pfad);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            Stand(Sprache.T("Nicht lesbar: {0}", ausnahme.Message), true);
            return;
        }
        // Parses the CSV for the current country and keeps only patterns not yet present, ignoring
        // case.
        var neu = Rufnummernverzeichnis.AusCsv(text, Land)
            .Where(n => Einstellungen.Rufnummern.All(a => !string.Equals(a.Muster, n.Muster, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        Einstellungen.Rufnummern.AddRange(neu);
        // The status becomes a warning when nothing new was taken over and names the expected
        // format.
        RufnummernGeaendert(neu.Count > 0
            ? Sprache.T("{0} Rufnummern aus {1} übernommen", neu.Count, Path.GetFileName(pfad))
            : Sprache.T("In {0} keine neuen Rufnummern gefunden (erwartet: Nummer;Name je Zeile)", Path.GetFileName(pfad)), neu.Count == 0);
    }

    private void RufnummernGeaendert(string meldung, bool warnung = false)
    {
        // Applies the numbers before the common save and rebuild.
        Einstellungen.Anwenden();
        EinstellungenGeaendert(meldung, warnung);
    }
}
