using Altavel.Kern;
using Altavel.Kern.Aufzeichnung;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Oberflaeche.Dienste;

/// <summary>
/// Alles, womit die Seiten arbeiten. Berechnen tut der Kern; diese Klasse hält nur fest, was gerade offen ist, und
/// benachrichtigt die Seite, sobald sich etwas ändert.
/// </summary>
public sealed partial class Zustand
{
    public const string TonHost = "ton.altavel";
    /// <summary>Eine Lizenz umfasst bis zu fünf Server und Arbeitsplätze zusammen.</summary>
    public const int HoechstensRechner = 5;
    /// <summary>Was der Dienst den gerade eben gestarteten Auftrag nennt.</summary>
    private const string SofortKennung = "sofort";

    private CancellationTokenSource? _anrufAbbruch;
    private CancellationTokenSource? _dienstAbfrage;
    private CancellationTokenSource? _abbruch;
    private CancellationTokenSource? _nachschlagen;
    private Anbieterbestimmung _anbieter;
    private readonly Anbieterzwischenspeicher _speicher;
    /// <summary>Der zuletzt angelegte Zustand — für den Aufruf aus der Seite.</summary>
    private static Zustand? Aktuell;

    public Zustand(IDateiwahl dateiwahl, IFenster fenster)
    {
        Dateiwahl = dateiwahl;
        Fenster = fenster;

        Einstellungen = Einstellungen.Laden(Einstellungen.Pfad);
        Einstellungen.Anwenden();
        Sprache.Setzen(Sprache.Laden());
        Lizenz = new Lizenz();

        SchluesselLaden();
        _speicher = Anbieterzwischenspeicher.Laden(Einstellungen.AnbieterSpeicherPfad);
        _anbieter = NeueBestimmung();
        Aktuell = this;
    }

    public IDateiwahl Dateiwahl { get; }
    public IFenster Fenster { get; }
    public Einstellungen Einstellungen { get; }
    public Lizenz Lizenz { get; }
    public Seite Seite { get; private set; }
    public Dateibericht? Bericht { get; private set; }
    public Uebersichtsbild? Bild { get; private set; }
    public bool Liest { get; private set; }
    public int Fortschritt { get; private set; }
    public string Standzeile { get; private set; } = "";
    public bool StandzeileWarnung { get; private set; }
    public Urteil? Filter { get; private set; }
    public Zielzeile? Zielfilter { get; private set; }
    public Zaehlweise Zaehlweise { get; private set; }
    public Land Land => Rufnummer.LandVon(Einstellungen.Land);
    public bool BeispielOffen { get; private set; }
    public Neuerung? Neuerung { get; private set; }
    public bool Aktualisiert { get; private set; }
    private static bool OhneNetz => Environment.GetEnvironmentVariable("ALTAVEL_OHNE_NETZ") == "1";

    public event Action? Geaendert;

    public static string Version
    {
        get
        {
            var v = typeof(Zustand).Assembly.GetName().Version;
            return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public void Zeigen(Seite s)
    {
        Seite = s;
        Melden();
        AufzeichnungBeobachten();
    }

    /// <summary>Erneut dasselbe Urteil wählen hebt den Filter wieder auf.</summary>
    public void Filtern(Urteil? u)
    {
        Filter = Filter == u ? null : u;
        Melden();
    }

    public void ZaehlweiseSetzen(Zaehlweise z)
    {
        Zaehlweise = z;
        Melden();
    }

    public void ZielZeigen(Zielzeile? ziel)
    {
        Zielfilter = ziel;
        Filter = null;
        if (ziel is not null)
        {
            Seite = Seite.Dateien;
        }
        Melden();
    }

    public void Stand(string text, bool warnung = false)
    {
        Standzeile = text;
        StandzeileWarnung = warnung;
        Melden();
    }

    public string StandzeileText => Standzeile.Length > 0 ? Standzeile : Sprache.T("Bereit");

    private void Melden() => Geaendert?.Invoke();

    public static string Name(IReadOnlyList<string> dateien)
        => dateien.Count == 1 ? Path.GetFileName(dateien[0]) : Sprache.T("{0} Dateien", dateien.Count);

    public async Task OeffnenAsync()
    {
        var dateien = await Dateiwahl.MitschnitteWaehlenAsync();
        if (dateien.Count > 0)
        {
            await LesenAsync(dateien);
        }
    }

    public Task BeispielOeffnenAsync()
    {
        if (!Beispiel.Vorhanden)
        {
            return Task.Run(() => Stand(Sprache.T("Der Beispiel-Mitschnitt fehlt — Altavel neu installieren."), true));
        }
        return LesenAsync(Beispiel.Pfade);
    }

    // ------------------------------------------------------------------
    // Aufzeichnung — die Maske fragt den Aufzeichnungsdienst und schickt ihm Befehle.
    // ------------------------------------------------------------------

    /// <summary>Der Dienststand — nach jedem Kontakt und nach jedem Befehl.</summary>
    public Dienststand? Dienst { get; private set; }

    /// <summary>Ob schon ein Kontakt versucht wurde — vorher ist die Seite in der Schwebe.</summary>
    public bool DienstGefragt { get; private set; }

    /// <summary>Was die Maske gerade zeigt. Als Arbeitskopie, denn was im Dienst steht, darf erst mit «Sichern»
    /// anders werden; neu ist er noch am Dienst unbekannt.</summary>
    public Auftrag? Bearbeitet { get; private set; }
    public bool BearbeitetNeu { get; private set; }

    /// <summary>Warten auf die Bestätigung von Windows.</summary>
    public bool DienstArbeitet { get; private set; }

    private static string AgentExe => Path.Combine(AppContext.BaseDirectory, "Altavel.Agent.exe");

    public bool DienstVeraltet => Dienst is { Version.Length: > 0 } d && d.Version != Version;

    /// <summary>
    /// Solange die Seite Aufträge oder Agenten zeigt, fragt sie den Dienst alle zwei Sekunden nach seinem Stand.
    /// Das Verlassen der Seite bricht ab.
    /// </summary>
    private void AufzeichnungBeobachten()
    {
        _dienstAbfrage?.Cancel();
        if (Seite is not (Seite.Aufzeichnung or Seite.Agenten))
        {
            return;
        }

        var cts = _dienstAbfrage = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested && Seite is Seite.Aufzeichnung or Seite.Agenten)
            {
                await DienstFragenAsync(new Dienstanfrage(), cts.Token, Seite == Seite.Agenten);
                KopplungPruefen();
                try { await Task.Delay(2000, cts.Token); } catch (OperationCanceledException) { return; }
            }
        });
    }

    private async Task<bool> DienstFragenAsync(Dienstanfrage anfrage, CancellationToken abbruch = default, bool lokal = false)
    {
        if (anfrage.Befehl is "Stand" or "Uebernehmen" or "Entfernen" && anfrage.Rechner is null && !lokal)
        {
            anfrage.Rechner = RechnerGewaehlt;
        }

        var antwort = await Dienstverbindung.SendenAsync(anfrage, anfrage.Rechner is null ? 1500 : 6000, abbruch);
        DienstGefragt = true;
        var fremd = anfrage.Rechner is not null && anfrage.Befehl is "Stand" or "Uebernehmen" or "Entfernen";
        if (antwort is null)
        {
            if (!fremd)
            {
                Dienst = null; // kein Dienst zu sehen — die Seite zeigt das, ohne dass etwas scheitert
            }
            Melden();
            return false;
        }

        Rechnerliste = antwort.Rechner ?? Rechnerliste;
        if (!fremd)
        {
            Dienst = antwort.Stand ?? Dienst;
        }
        else if (anfrage.Rechner == RechnerGewaehlt)
        {
            Fern = antwort.Stand ?? Fern;
        }

        if (!antwort.Ok)
        {
            if (anfrage.Befehl != "Stand" || anfrage.Rechner is null)
            {
                Stand(Sprache.T(antwort.Fehler), true);
            }
            Melden();
            return false;
        }

        Melden();
        return true;
    }

    /// <summary>Was die Maske nimmt — am eigenen Rechner dessen Dienst, an einem gekoppelten dessen Stand.</summary>
    public Dienststand? Anzeige => RechnerGewaehlt is null ? Dienst : Fern;

    public Auftragsstand? StandVon(Auftrag a) => Anzeige?.Staende.FirstOrDefault(s => s.Kennung == a.Kennung);

    /// <summary>Der an der Maske gewählte Rechner — leer heißt: der eigene.</summary>
    public string? RechnerGewaehlt { get; private set; }

    /// <summary>Der Stand des gewählten gekoppelten Rechners.</summary>
    public Dienststand? Fern { get; private set; }

    /// <summary>Die offene Kopplung (null, solange keine geöffnet ist).</summary>
    public Kopplungsangabe? Kopplung { get; private set; }

    /// <summary>Der Stand der offenen Kopplung unter den eingetragenen Rechnern.</summary>
    public Rechnerstand? KopplungsStand(Kopplungsangabe k) => Rechnerliste.FirstOrDefault(r => string.Equals(r.Rechner.Adresse, k.Adresse.Trim(), StringComparison.OrdinalIgnoreCase) && r.Rechner.Port == k.Port);

    public Task KopplungStartenAsync() => KopplungStartenAsync(false);

    public async Task KopplungStartenAsync(bool installer)
    {
        if (Kopplung is not { } k)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(k.Adresse))
        {
            Stand(Sprache.T("Adresse des Servers angeben"), true);
        }
        else if (await DienstFragenAsync(new Dienstanfrage { Befehl = "Koppeln", Name = k.Name.Trim(), Adresse = k.Adresse.Trim(), Port = k.Port, Code = k.Code, Installer = installer }))
        {
            k.Laeuft = true;
            _kopplungGeschickt = DateTime.UtcNow;
            Stand(Sprache.T("Wartet auf den Server — dort den Befehl als Administrator ausführen"));
        }
    }

    private DateTime _kopplungGeschickt = DateTime.MinValue;

    /// <summary>
    /// Solange die Kopplung läuft und der Server noch nicht eingetragen ist, wird sie alle zehn Sekunden erneut
    /// geschickt; ist der Server gekoppelt, wird die Kopplung geschlossen und der Server gewählt.
    /// </summary>
    private void KopplungPruefen()
    {
        if (Kopplung is not { Laeuft: true } k)
        {
            return;
        }

        if (KopplungsStand(k) is null && Dienst is not null && DateTime.UtcNow - _kopplungGeschickt > TimeSpan.FromSeconds(10))
        {
            _kopplungGeschickt = DateTime.UtcNow;
            _ = DienstFragenAsync(new Dienstanfrage { Befehl = "Koppeln", Name = k.Name.Trim(), Adresse = k.Adresse.Trim(), Port = k.Port, Code = k.Code, Installer = k.Installer is not null });
            return;
        }

        if (KopplungsStand(k) is { Koppelt: false, Rechner.Fingerabdruck.Length: > 0 } s)
        {
            Kopplung = null;
            Stand(Sprache.T("«{0}» ist gekoppelt", s.Rechner.Name));
            RechnerWaehlen(s.Rechner.Kennung);
        }
    }

    public async Task EntkoppelnAsync(Rechnerstand r)
    {
        if (await DienstFragenAsync(new Dienstanfrage { Befehl = "Entkoppeln", Rechner = r.Rechner.Kennung }))
        {
            if (RechnerGewaehlt == r.Rechner.Kennung)
            {
                RechnerWaehlen(null);
            }
            Stand(Sprache.T("«{0}» entkoppelt — die abgeholten Aufnahmen bleiben", r.Rechner.Name));
        }
    }

    /// <summary>Die Regel, wann ein Server Aktualisierungen einspielt.</summary>
    public async Task WartungSetzenAsync(Rechnerstand r)
    {
        if (await DienstFragenAsync(new Dienstanfrage { Befehl = "Wartung", Rechner = r.Rechner.Kennung, Wartung = r.Rechner.Wartung }))
        {
            Stand(Sprache.T("«{0}»: Regel für Aktualisierungen gespeichert", r.Rechner.Name));
        }
    }

    /// <summary>
    /// Beim Start mit Angaben zu einem Rechner: wartet auf den eigenen Dienst und öffnet dann die Kopplung oder den
    /// gekoppelten Rechner mit seinem ersten Auftrag.
    /// </summary>
    public async Task StartwunschAsync(string? rechner, bool kopplung, string? adresse, bool arbeitsplaetze = false)
    {
        for (var i = 0; i < 20 && Dienst is null; i++)
        {
            await DienstFragenAsync(new Dienstanfrage());
            if (Dienst is null)
            {
                await Task.Delay(500);
            }
        }

        if (Dienst is null)
        {
            return;
        }

        if (kopplung)
        {
            KopplungOeffnen();
            if (Kopplung is { } k && adresse is not null)
            {
                k.Adresse = adresse;
                k.Name = rechner ?? "";
                Melden();
            }
            return;
        }

        if (Rechnerliste.FirstOrDefault(r => string.Equals(r.Rechner.Name, rechner, StringComparison.OrdinalIgnoreCase)) is not { } ziel)
        {
            return;
        }

        RechnerWaehlen(ziel.Rechner.Kennung);
        for (var i = 0; i < 20 && Fern is null; i++)
        {
            await DienstFragenAsync(new Dienstanfrage());
            if (Fern is null)
            {
                await Task.Delay(500);
            }
        }

        if (Fern?.Auftraege.FirstOrDefault() is { } a)
        {
            AuftragWaehlen(a);
        }

        if (arbeitsplaetze)
        {
            await ArbeitsplaetzeOeffnenAsync(ziel);
        }
    }

    /// <summary>Ein neuer Auftrag, sobald der Dienst zum ersten Mal da ist.</summary>
    public async Task AuftragNeuSobaldBereitAsync()
    {
        for (var i = 0; i < 20 && Dienst is null; i++)
        {
            await DienstFragenAsync(new Dienstanfrage());
            if (Dienst is null)
            {
                await Task.Delay(500);
            }
        }

        if (Dienst is not null)
        {
            AuftragNeu();
        }
    }

    /// <summary>Die Mitschnitte eines Auftrags aus dem gewählten Zeitraum öffnen.</summary>
    public async Task AufnahmenOeffnenAsync(Auftrag a, TimeSpan? zeitraum)
    {
        var grenze = zeitraum is { } z ? DateTime.Now - z : DateTime.MinValue;
        var dateien = Ringpuffer.Dateien(GewaehlterRechner is { } gewaehlt ? Path.Combine(gewaehlt.Eingang, a.Dateiname) : a.Ordner)
            .Where(f => f.LastWriteTime >= grenze)
            .Select(f => f.FullName)
            .ToList();
        if (dateien.Count == 0)
        {
            Stand(Sprache.T("Noch keine Aufnahmen in diesem Zeitraum"), true);
            return;
        }

        _dienstAbfrage?.Cancel(); // die Seite zeigt Dateien; der Dienststand wird nicht mehr gebraucht
        Seite = Seite.Dateien;
        await LesenAsync(dateien);
    }

    // ------------------------------------------------------------------
    // Altavel für Chrome — liest die Ablage des Aufzeichnungsdienstes, stellt nichts ein.
    // ------------------------------------------------------------------

    public (DateTime Zeit, string Version)? ChromeZuletzt => Chromeablage.Zuletzt();
    public int ChromeAnrufe => Chromeablage.Anrufe().Count;
    public static string ChromeErweiterung => Path.Combine(AppContext.BaseDirectory, "Chrome");

    /// <summary>Die Anrufe, die aus Chrome gemeldet wurden, wie Mitschnitte öffnen.</summary>
    public async Task ChromeAnrufeOeffnenAsync()
    {
        var dateien = Chromeablage.Anrufe().Take(500).Select(f => f.FullName).ToList();
        if (dateien.Count == 0)
        {
            Stand(Sprache.T("Noch keine Anrufe aus Chrome"), true);
            return;
        }
        Seite = Seite.Dateien;
        await LesenAsync(dateien);
    }

    /// <summary>Den Ordner im Dateimanager zeigen — die Erweiterung wird in Chrome über «Entpackte Erweiterung laden …» eingelesen.</summary>
    public void ChromeErweiterungZeigen()
    {
        if (Directory.Exists(ChromeErweiterung))
        {
            Fenster.DateiOeffnen(ChromeErweiterung);
        }
        else
        {
            Stand(Sprache.T("Die Erweiterung fehlt — Altavel mit der Rolle «Aufzeichnung» neu installieren."), true);
        }
    }

    public string ChromeTitel
        => ChromeZuletzt is { } zuletzt
            ? Sprache.T("Altavel für Chrome {0} meldete sich zuletzt {1:g}", zuletzt.Version, zuletzt.Zeit)
            : Sprache.T("Altavel für Chrome hat sich noch nicht gemeldet — in Chrome unter chrome://extensions den Entwicklermodus einschalten und «Entpackte Erweiterung laden …» mit diesem Ordner");

    public List<Befund> ChromeBefunde { get; } = [];
    public List<Tonspur> Tonspuren { get; } = [];

    public Rechnerstand? GewaehlterRechner => Rechnerliste.FirstOrDefault(r => r.Rechner.Kennung == RechnerGewaehlt);

    /// <summary>Ohne gewählten Rechner den eigenen, sonst den gekoppelten.</summary>
    public void RechnerWaehlen(string? kennung)
    {
        if (RechnerGewaehlt == kennung)
        {
            return;
        }

        RechnerGewaehlt = kennung;
        Fern = kennung is null ? null : Rechnerliste.FirstOrDefault(r => r.Rechner.Kennung == kennung)?.Stand;
        Bearbeitet = null;
        Melden();
        _ = DienstFragenAsync(new Dienstanfrage());
    }

    public async Task ArbeitsplaetzeOeffnenAsync(Rechnerstand r)
    {
        Arbeitsplaetze = new Arbeitsplatzangabe { Rechner = r.Rechner.Kennung, Adresse = r.Rechner.Adresse, Port = r.Rechner.Port };
        Melden();
        await SammelcodeAsync(0);
    }

    public void ArbeitsplaetzeSchliessen()
    {
        Arbeitsplaetze = null;
        Melden();
    }

    /// <summary>Einen neuen Sammelcode erzeugen — nur solange die Lizenz noch Agenten frei hat.</summary>
    public Task SammelcodeErzeugenAsync()
    {
        if (FreieAgenten == 0)
        {
            Stand(Sprache.T("Eine Lizenz umfasst bis zu {0} Server und Arbeitsplätze zusammen", HoechstensRechner), true);
            return Task.CompletedTask;
        }
        return SammelcodeAsync(7);
    }

    private async Task SammelcodeAsync(int tage)
    {
        if (Arbeitsplaetze is not { } a)
        {
            return;
        }
        var antwort = await Dienstverbindung.SendenAsync(new Dienstanfrage
        {
            Befehl = "Sammelcode",
            Rechner = a.Rechner,
            Tage = tage,
            Hoechstens = FreieAgenten,
        }, 8000);
        if (antwort is null)
        {
            Stand(Sprache.T("Der Aufzeichnungsdienst antwortet nicht"), true);
            return;
        }
        Rechnerliste = antwort.Rechner ?? Rechnerliste;
        if (!antwort.Ok)
        {
            Stand(Sprache.T(antwort.Fehler), true);
            Melden();
            return;
        }
        a.Code = antwort.Code;
        a.BisUtc = antwort.BisUtc;
        if (antwort.Stand is not null && RechnerGewaehlt == a.Rechner)
        {
            Fern = antwort.Stand;
        }
        if (tage > 0)
        {
            Stand(Sprache.T("Sammelcode gilt bis {0:g}", antwort.BisUtc?.ToLocalTime()));
        }
        Melden();
    }

    /// <summary>Den Arbeitsplatz-Installer mit Quelle und Code im Dateinamen in den Download-Ordner legen.</summary>
    public async Task ArbeitsplatzInstallerSpeichernAsync()
    {
        if (Arbeitsplaetze is not { Code: { } code } a)
        {
            return;
        }
        var name = Arbeitsplatzinstaller.Dateiname(a.Adresse, code, a.Port);
        if (name is null)
        {
            Stand(Sprache.T("Für den Installer die Adresse als Namen oder IPv4 angeben (z. B. sbc01.firma.local)"), true);
            return;
        }

        if (!File.Exists(AgentExe))
        {
            Stand(Sprache.T("Altavel.Agent.exe fehlt — Altavel neu installieren"), true);
            return;
        }
        var vorgabe = Environment.GetEnvironmentVariable("ALTAVEL_DOWNLOADS");
        var zielordner = vorgabe is { Length: > 0 } ? vorgabe : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var ziel = Path.Combine(zielordner, name);
        try
        {
            Directory.CreateDirectory(zielordner);
            await Task.Run(() => File.Copy(AgentExe, ziel, true));
        }
        catch (Exception f) when (f is IOException or UnauthorizedAccessException)
        {
            Stand(Sprache.T("Nicht gespeichert: {0}", f.Message), true);
            return;
        }
        a.Installer = ziel;
        Stand(Sprache.T("Arbeitsplatz-Installer gespeichert: {0}", name));
        Melden();
    }

    /// <summary>Der stille Aufruf des Setups für das Ausrollen auf Arbeitsplätze.</summary>
    public static string StillBefehl(Arbeitsplatzangabe a) => $"Altavel-Setup.exe /VERYSILENT /TYPE=arbeitsplatz /SAMMLER={a.Adresse.Trim()}{(a.Port != Netz.Port ? $":{a.Port}" : "")} /KOPPELN={a.Code}";

    public async Task ArbeitsplatzEntfernenAsync(Rechnerstand r, Arbeitsplatz ap)
    {
        var antwort = await Dienstverbindung.SendenAsync(new Dienstanfrage { Befehl = "ArbeitsplatzEntfernen", Rechner = r.Rechner.Kennung, Kennung = ap.Fingerabdruck }, 8000);
        if (antwort is not null && antwort.Ok)
        {
            Rechnerliste = antwort.Rechner ?? Rechnerliste;
            if (antwort.Stand is not null && RechnerGewaehlt == r.Rechner.Kennung)
            {
                Fern = antwort.Stand;
            }
            Stand(Sprache.T("«{0}» ausgetragen — er liefert nichts mehr ein", ap.Name));
        }
        else
        {
            Stand(Sprache.T(antwort?.Fehler ?? "Der Aufzeichnungsdienst antwortet nicht"), true);
        }
        Melden();
    }

    /// <summary>Die offene Angabe für die Arbeitsplätze eines Rechners.</summary>
    public Arbeitsplatzangabe? Arbeitsplaetze { get; private set; }

    /// <summary>Server und Arbeitsplätze zählen zusammen gegen die Lizenz.</summary>
    public int AngebundeneArbeitsplaetze => Rechnerliste.Sum(r => r.Stand?.Arbeitsplaetze.Count ?? 0);
    public int FreieAgenten => Math.Max(0, HoechstensRechner - GekoppelteRechner - AngebundeneArbeitsplaetze);

    // ------------------------------------------------------------------
    // Auftrag bearbeiten, Start, Stopp, Ordner
    // ------------------------------------------------------------------

    /// <summary>Schaltet die Sofort-Aufzeichnung für eine Stunde ein — oder aus, wenn sie schon läuft.</summary>
    public async Task JetztAufzeichnenAsync()
    {
        if (SofortLaeuft && Sofort is { } aus)
        {
            await AuftragSchaltenAsync(aus, false);
            return;
        }

        if (!Lizenz.Gueltig)
        {
            Stand(Sprache.T("Ohne Lizenz zeigt Altavel alles am Beispiel-Mitschnitt. Eigene Mitschnitte öffnen und aufzeichnen braucht eine Lizenz."), true);
            return;
        }

        var a = Sofort is { } vorhanden ? Kopie(vorhanden) : new Auftrag { Kennung = SofortKennung, Name = Sprache.T("Jetzt"), Netzkarte = VorschlagKarte() };
        a.Ein = true;
        a.Zeitplan = new Zeitplan { Art = Zeitplanart.Einmal, EinmalBis = DateTime.Now.AddHours(1) };
        if (a.Netzkarte.Length == 0)
        {
            a.Netzkarte = VorschlagKarte();
        }

        if (await DienstFragenAsync(new Dienstanfrage { Befehl = "Uebernehmen", Auftrag = a }))
        {
            Stand(Sprache.T("Aufzeichnung läuft bis {0}", a.Zeitplan.EinmalBis!.Value.ToString("t", Sprache.Kultur)));
        }
    }

    public Auftrag? Sofort => Anzeige?.Auftraege.FirstOrDefault(a => a.Kennung == SofortKennung);
    public bool SofortLaeuft => Sofort is { } a && StandVon(a) is { Laeuft: true };

    /// <summary>Die Karte, die ein neuer Auftrag als erstes vorschlägt: bevorzugt eine mit IPv4-Adresse.</summary>
    private string VorschlagKarte()
        => Anzeige?.Netzkarten.FirstOrDefault(k => k.Adressen.Contains('.'))?.Kennung // mit IPv4 — dort kommt ein Gespräch an
           ?? Anzeige?.Netzkarten.FirstOrDefault()?.Kennung
           ?? "";

    /// <summary>«Neuer Auftrag» — ohne Lizenz gibt es nichts anzulegen.</summary>
    public void AuftragNeu()
    {
        if (!Lizenz.Gueltig)
        {
            Stand(Sprache.T("Ohne Lizenz zeigt Altavel alles am Beispiel-Mitschnitt. Eigene Mitschnitte öffnen und aufzeichnen braucht eine Lizenz."), true);
            return;
        }
        Bearbeitet = new Auftrag { Name = Sprache.T("Neuer Auftrag"), Netzkarte = VorschlagKarte() };
        BearbeitetNeu = true;
        Melden();
    }

    /// <summary>Wählt einen im Dienst vorhandenen Auftrag zum Bearbeiten — als Kopie; erneut wählen schließt ihn.</summary>
    public void AuftragWaehlen(Auftrag? a)
    {
        if (a?.Sammelstelle == true)
        {
            return; // die Sammelstelle lässt sich nicht bearbeiten
        }
        Bearbeitet = a is null || Bearbeitet?.Kennung == a.Kennung ? null : Kopie(a);
        BearbeitetNeu = false;
        Melden();
    }

    public void BearbeitenAbbrechen()
    {
        Bearbeitet = null;
        Melden();
    }

    /// <summary>Eine Änderung am Formular — nur anzeigen, gesichert wird erst mit «Sichern».</summary>
    public void Bearbeiten() => Melden();

    public async Task AuftragSpeichernAsync()
    {
        if (Bearbeitet is not { } a)
        {
            return;
        }
        if (!Lizenz.Gueltig)
        {
            Stand(Sprache.T("Ohne Lizenz zeigt Altavel alles am Beispiel-Mitschnitt. Eigene Mitschnitte öffnen und aufzeichnen braucht eine Lizenz."), true);
            return;
        }
        var meldung = Filterbau.Pruefen(a);
        if (meldung is not null)
        {
            Stand(Sprache.T("Ungültige Angabe: {0}", meldung), true);
            return;
        }
        if (a.Netzkarte.Length > 0)
        {
            a.NetzkartenName = Anzeige?.Netzkarten.FirstOrDefault(k => k.Kennung == a.Netzkarte)?.Name ?? a.NetzkartenName;
        }
        if (await DienstFragenAsync(new Dienstanfrage { Befehl = "Uebernehmen", Auftrag = a }))
        {
            Bearbeitet = null;
            Stand(Sprache.T("Auftrag «{0}» gespeichert", a.Name));
        }
    }

    public async Task AuftragSchaltenAsync(Auftrag a, bool ein)
    {
        if (!Lizenz.Gueltig && ein)
        {
            Stand(Sprache.T("Ohne Lizenz zeigt Altavel alles am Beispiel-Mitschnitt. Eigene Mitschnitte öffnen und aufzeichnen braucht eine Lizenz."), true);
            return;
        }
        var kopie = Kopie(a);
        kopie.Ein = ein;
        if (await DienstFragenAsync(new Dienstanfrage { Befehl = "Uebernehmen", Auftrag = kopie }))
        {
            Stand(ein ? Sprache.T("«{0}» eingeschaltet", a.Name) : Sprache.T("«{0}» ausgeschaltet", a.Name));
        }
    }

    public async Task AuftragEntfernenAsync(Auftrag a)
    {
        if (await DienstFragenAsync(new Dienstanfrage { Befehl = "Entfernen", Kennung = a.Kennung }))
        {
            if (Bearbeitet?.Kennung == a.Kennung)
            {
                Bearbeitet = null;
            }
            Stand(Sprache.T("Auftrag «{0}» entfernt — die Aufnahmen bleiben im Ordner", a.Name));
        }
    }

    /// <summary>Eine tiefe Kopie über JSON.</summary>
    private static Auftrag Kopie(Auftrag a) => System.Text.Json.JsonSerializer.Deserialize<Auftrag>(System.Text.Json.JsonSerializer.Serialize(a))!;

    /// <summary>Aus der Seite aufgerufen: öffnet die Dateiwahl, solange nicht schon gelesen wird.</summary>
    [Microsoft.JSInterop.JSInvokable("Oeffnen")]
    public static Task OeffnenAusSeite()
        => Aktuell is { } z && !z.Liest ? z.OeffnenAsync() : Task.CompletedTask;
}
