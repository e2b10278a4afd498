/*
 * Fetches recordings from paired remote machines and keeps the list of paired machines, pending
 * pairings and a live status object per machine. KopplungBeginnen records a pending pairing,
 * persists it to kopplungen.dat and can offer an installer over HTTP. TaktAsync then retries each
 * pending pairing by code proof until it succeeds or expires. For paired machines, TaktAsync
 * visits each one at most once per Abstand: it reads the remote status, may push an update,
 * downloads pending files resumably into a per-order inbox folder, checks them by SHA-256,
 * acknowledges them and prunes the inbox. All shared collections are guarded by _sperre, and the
 * awaited network calls run outside it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Altavel.Kern.Aufzeichnung;
/// <summary>
/// Holt von gekoppelten Rechnern deren Mitschnitt ab.
///
/// Der Eingangsordner der gekoppelten Rechner wird auf dieser Seite in
/// <see cref="Abholer.EingangVon(Rechner)"/> festgelegt; dort wird auch nach Alter und
/// Datenmenge aufgeräumt.
/// </summary>
public sealed class Abholer
{
    /// <summary>Setup der Gegenstelle vor 0.8.0: Aktualisierung über den Abholer gibt es dort nicht.</summary>
    public const string VorFernupdate =
        "Dieser Server ist älter als 0.8.0 — dort einmal das Altavel-Setup ausführen (Rolle «Nur Aufzeichnung»), " +
        "danach geht es von hier aus";

    /// <summary>
    /// Lock for _staende, _kopplungen, _gefragt, _angebote, _uebertraegt, _versucht and the Rechner
    /// list. It is held only around short accesses, because C# does not allow an await inside a
    /// lock.
    /// </summary>
    private readonly object _sperre = new();
    /// <summary>
    /// Data folder holding rechner.json and kopplungen.dat; EingangWurzel derives the inbox root
    /// from it.
    /// </summary>
    private readonly string _ordner;
    /// <summary>
    /// Client certificate sent with every Netz.SendenAsync call; its fingerprint (_eigen) goes into
    /// both pairing proofs.
    /// </summary>
    private readonly X509Certificate2 _ausweis;
    /// <summary>
    /// Status per Kennung, created lazily by StandVon. Callers get the same instances, so later
    /// changes made by Merken show up in lists that Staende has already returned.
    /// </summary>
    private readonly Dictionary<string, Rechnerstand> _staende = new();
    /// <summary>
    /// Pending pairings with their UTC expiry and whether an installer belongs to them.
    /// KopplungBeginnen keeps at most one entry per address and port.
    /// </summary>
    private readonly List<(Rechner R, string Code, DateTime BisUtc, bool Installer)> _kopplungen = new();
    /// <summary>
    /// Local time (from _uhr) of the last visit per Kennung; TaktAsync compares it with Abstand,
    /// and SofortFragen clears it.
    /// </summary>
    private readonly Dictionary<string, DateTime> _gefragt = new();
    private readonly string _eigen;
    /// <summary>
    /// Injectable clock for the local times shown in the status; pairing expiry and _versucht use
    /// DateTime.UtcNow instead.
    /// </summary>
    private readonly Func<DateTime> _uhr;

    /// <summary>Mindestabstand zwischen zwei Besuchen eines Rechners.</summary>
    public TimeSpan Abstand { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Paired machines, written to rechner.json by Speichern and changed under _sperre.
    /// </summary>
    public List<Rechner> Rechner { get; private set; } = new();

    /// <summary>Port, auf dem der Installer angeboten wird.</summary>
    public int InstallerPort { get; set; } = 47824;

    /// <summary>Je Rechner der angebotene Installer und sein lauschender Anschluss.</summary>
    private readonly Dictionary<string, Installerangebot> _angebote = new();

    /// <summary>
    /// Compared via Fassung.Neuer with the remote Stand.Version to fill Verfuegbar and to decide
    /// whether AktualisierenAsync sends EigeneDatei.
    /// </summary>
    public string EigeneFassung { get; set; } = "";

    /// <summary>Der Installer der eigenen Fassung, der an die Gegenstellen geschickt wird.</summary>
    public string? EigeneDatei { get; set; }

    /// <summary>
    /// Kennungen with an update upload in progress; a failed HashSet.Add turns a second concurrent
    /// upload into "Schon unterwegs".
    /// </summary>
    private readonly HashSet<string> _uebertraegt = new();

    /// <summary>
    /// Last update attempt per machine (version and UTC time); automatic attempts of the same
    /// version are suppressed for six hours.
    /// </summary>
    private readonly Dictionary<string, (string Fassung, DateTime Wann)> _versucht = new();

    public Abholer(string datenordner, X509Certificate2 ausweis, Func<DateTime>? uhr = null)
    {
        _ordner = datenordner;
        _ausweis = ausweis;
        // Computed once; the same fingerprint enters the proof sent by KoppelnVersuchenAsync and
        // the check of the server's proof.
        _eigen = Ausweis.Fingerabdruck(ausweis);
        _uhr = uhr ?? (() => DateTime.Now);
        try
        {
            // A missing file leaves the empty list. A file that is unreadable or not valid JSON
            // also yields an empty list instead of failing construction, and the next Speichern
            // overwrites it.
            if (File.Exists(Liste))
                Rechner = JsonSerializer.Deserialize<List<Rechner>>(File.ReadAllText(Liste), Format) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Rechner = new();
        }
        // Must run after Rechner is loaded, because KopplungenLaden skips pending entries whose
        // Kennung is already paired.
        KopplungenLaden();
    }

    private string Liste => Path.Combine(_ordner, "rechner.json");

    /// <summary>
    /// Rewrites the whole list; every caller holds _sperre.
    /// </summary>
    private void Speichern() => Ablage.Schreiben(Liste, JsonSerializer.Serialize(Rechner, Format));

    /// <summary>
    /// Wohin die Aufzeichnungen der gekoppelten Rechner gelegt werden.
    /// </summary>
    public static string EingangWurzel(string datenordner)
    {
        // Only whether the variable is non-empty matters, not its value. For example, with
        // datenordner C:\X\Daten the inbox root is C:\X\Eingang when the variable is unset, and
        // C:\X\Daten\Eingang when it is set.
        var wurzel = Environment.GetEnvironmentVariable("ALTAVEL_AGENT_DATEN");
        // When ALTAVEL_AGENT_DATEN is set, the inbox lies inside the data folder. Otherwise it
        // lies next to it, as a sibling folder named "Eingang".
        return wurzel is { Length: > 0 } ? Path.Combine(datenordner, "Eingang") : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(datenordner))!, "Eingang");
    }

    /// <summary>Eigener Ordner je Gegenstelle: Kennung und Fingerabdruck ändern sich beim Neukoppeln, der Name nicht.</summary>
    public string EingangVon(Rechner r) => Path.Combine(EingangWurzel(_ordner), Ordnername(r.Name.Length > 0 ? r.Name : r.Kennung));

    /// <summary>
    /// Eigener Ordner je Auftrag unterhalb der Gegenstelle.
    /// </summary>
    public string EingangVon(Rechner r, Auftrag a) => Path.Combine(EingangVon(r), a.Dateiname);

    private static string Ordnername(string s)
    {
        // Invalid file-name characters and spaces become '-', then leading and trailing '-' and
        // '.' are trimmed. For example, "Büro PC/2." gives "Büro-PC-2"; a name that trims to
        // nothing gives "Rechner".
        var ohneVerbote = new string(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '-' : c).ToArray()).Trim('-', '.');
        return ohneVerbote.Length > 0 ? ohneVerbote : "Rechner";
    }

    /// <summary>Merkt sich den Rechner als kommend und liefert seinen Stand.</summary>
    public Rechnerstand KopplungBeginnen(string name, string adresse, int port, string code, bool installer = false)
    {
        // A port of zero or less falls back to Netz.Port; name and address are trimmed before they
        // are compared or used for the folder.
        var r = new Rechner { Name = name.Trim(), Adresse = adresse.Trim(), Port = port > 0 ? port : Netz.Port };
        // KopplungBis is local time for display, while the _kopplungen entry carries the same
        // lifetime in UTC.
        var st = new Rechnerstand { Rechner = r, Koppelt = true, KopplungBis = _uhr() + Kopplungscode.Gueltig, Eingang = EingangVon(r) };
        lock (_sperre)
        {
            // A new pairing for the same address and port replaces the earlier one. Its installer
            // offer is ended first, while the old entry and its Kennung are still at hand.
            foreach (var vorher in _kopplungen.Where(k => string.Equals(k.R.Adresse, r.Adresse, StringComparison.OrdinalIgnoreCase) && k.R.Port == r.Port).ToList())
                AngebotBeenden(vorher.R.Kennung);
            _kopplungen.RemoveAll(k => string.Equals(k.R.Adresse, r.Adresse, StringComparison.OrdinalIgnoreCase) && k.R.Port == r.Port);
            _kopplungen.Add((r, code, DateTime.UtcNow + Kopplungscode.Gueltig, installer));
            _staende[r.Kennung] = st;
            // Persisted at once, so a restart within the code's lifetime keeps the pending
            // pairing.
            KopplungenSpeichern();
        }
        // Runs after the lock is released; InstallerAnbieten takes _sperre itself.
        if (installer) InstallerAnbieten(st, code);
        return st;
    }

    // Lebensdauer wie der Code; verschlüsselt, weil der Code darin steht.
    private string KopplungsDatei => Path.Combine(_ordner, "kopplungen.dat");

    private void KopplungenSpeichern()
    {
        try
        {
            // An empty list deletes the file instead of writing an empty one.
            if (_kopplungen.Count == 0) { if (File.Exists(KopplungsDatei)) File.Delete(KopplungsDatei); return; }
            var roh = JsonSerializer.SerializeToUtf8Bytes(_kopplungen.Select(k => new WartendeKopplung { R = k.R, Code = k.Code, BisUtc = k.BisUtc, Installer = k.Installer }).ToList());
            // On Windows the JSON is protected with DPAPI for the current user, using
            // KopplungsZusatz as extra entropy; elsewhere the JSON bytes are written as they are.
            var codiert = OperatingSystem.IsWindows() ? ProtectedData.Protect(roh, KopplungsZusatz, DataProtectionScope.CurrentUser) : roh;
            Directory.CreateDirectory(_ordner);
            // Written to a .tmp file and then moved over the target, so an interrupted write does
            // not replace the previous file. IO and crypto errors are swallowed, and the in-memory
            // list stays in use.
            File.WriteAllBytes(KopplungsDatei + ".tmp", codiert);
            File.Move(KopplungsDatei + ".tmp", KopplungsDatei, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    private void KopplungenLaden()
    {
        try
        {
            if (!File.Exists(KopplungsDatei)) return;
            var codiert = File.ReadAllBytes(KopplungsDatei);
            // Unprotect needs the same scope and entropy as KopplungenSpeichern.
            var roh = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(codiert, KopplungsZusatz, DataProtectionScope.CurrentUser) : codiert;
            foreach (var k in JsonSerializer.Deserialize<List<WartendeKopplung>>(roh) ?? new())
            {
                // Expired entries and entries already present in Rechner are dropped. Each kept
                // entry gets a fresh status marked Koppelt, with its expiry converted to local
                // time.
                if (DateTime.UtcNow >= k.BisUtc || Rechner.Any(x => x.Kennung == k.R.Kennung)) continue;
                _kopplungen.Add((k.R, k.Code, k.BisUtc, k.Installer));
                _staende[k.R.Kennung] = new Rechnerstand { Rechner = k.R, Koppelt = true, KopplungBis = k.BisUtc.ToLocalTime(), Eingang = EingangVon(k.R) };
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { }
    }

    /// <summary>
    /// Gives the pending-pairing tuple serializable properties. System.Text.Json skips fields by
    /// default, and tuple elements are fields.
    /// </summary>
    private sealed class WartendeKopplung { public Rechner R { get; set; } = new(); public string Code { get; set; } = ""; public DateTime BisUtc { get; set; } public bool Installer { get; set; } }

    /// <summary>
    /// Removes the pending entry, its status and its installer offer, then persists.
    /// EntkoppelnAsync also uses it for Kennungen that are not paired.
    /// </summary>
    public void KopplungAbbrechen(string kennung)
    {
        lock (_sperre)
        {
            _kopplungen.RemoveAll(k => k.R.Kennung == kennung);
            _staende.Remove(kennung);
            AngebotBeenden(kennung);
            KopplungenSpeichern();
        }
    }

    /// <summary>Öffnet den Anschluss, aus dem der Gastrechner den Installer zieht.</summary>
    public Action<int>? PortOeffnen { get; set; }
    /// <summary>
    /// Called by AngebotBeenden with the port of the ended offer. Both callbacks run while _sperre
    /// is held.
    /// </summary>
    public Action<int>? PortSchliessen { get; set; }

    private void InstallerAnbieten(Rechnerstand st, string code)
    {
        // Without an existing EigeneDatei, only an error is set and no listener is opened.
        if (EigeneDatei is not { } datei || !File.Exists(datei)) { st.Fehler = "Keine Fassung zum Schicken"; return; }
        lock (_sperre)
        {
            // Every existing offer is ended first, so only one installer is on offer at a time.
            foreach (var k in _angebote.Keys.ToList()) AngebotBeenden(k);
            // A SocketException anywhere in this block, such as a taken port, becomes a status
            // error. If the Installerangebot constructor throws, nothing is stored.
            try
            {
                var name = Serverinstaller.Dateiname(st.Rechner.Name.Length > 0 ? st.Rechner.Name : st.Rechner.Adresse, code, st.Rechner.Port);
                var angebot = new Installerangebot(datei, name, code, InstallerPort, Kopplungscode.Gueltig);
                _angebote[st.Rechner.Kennung] = angebot;
                PortOeffnen?.Invoke(angebot.LauschPort);
                // One http link per address from Installerangebot.Adressen, with the listening
                // port and path; the SHA-256 lets the guest check the download.
                st.InstallerLinks = Installerangebot.Adressen().Select(x => $"http://{x}:{angebot.LauschPort}{angebot.Pfad}").ToList();
                st.InstallerSha = angebot.Sha256;
                st.InstallerDatei = name;
            }
            catch (System.Net.Sockets.SocketException) { st.Fehler = "Port für den Installer ist belegt"; }
        }
    }

    /// <summary>
    /// Every caller holds _sperre. Does nothing when no offer exists for the Kennung.
    /// </summary>
    private void AngebotBeenden(string kennung)
    {
        if (!_angebote.Remove(kennung, out var angebot)) return;
        // The port is read before Dispose because it is passed to PortSchliessen afterwards.
        var port = angebot.LauschPort;
        angebot.Dispose();
        if (_staende.TryGetValue(kennung, out var st)) st.InstallerLinks = null;
        PortSchliessen?.Invoke(port);
    }

    /// <summary>Beweist die Gegenstelle am Code, dass sie es ist, und überträgt ihren Schlüssel als Ausweis des Rechners.</summary>
    public async Task<bool> KoppelnVersuchenAsync(Rechner r, string code, CancellationToken abbruch = default)
    {
        // Pairing takes two calls. A "Stand" request without an expected fingerprint yields the
        // server's certificate fingerprint. "Koppeln" is then sent expecting exactly that
        // fingerprint, with a proof built from the code, the role "pc" and both fingerprints.
        var st = StandVon(r);
        var vorab = await Netz.SendenAsync(r.Adresse, r.Port, _ausweis, null, new Netzanfrage { Befehl = "Stand" }, null, null, abbruch);
        var server = vorab.ServerFingerabdruck;
        if (server is null) { st.Fehler = vorab.Fehler ?? "Nicht erreichbar"; return false; }
        st.Erreichbar = true;
        var ergebnis = await Netz.SendenAsync(r.Adresse, r.Port, _ausweis, server,
            new Netzanfrage
            {
                Befehl = "Koppeln",
                Name = Environment.MachineName,
                Beweis = Kopplungscode.Beweis(code, "pc", server, _eigen),
            }, null, null, abbruch);
        var antwort = ergebnis.Antwort;
        if (antwort is null) { st.Fehler = ergebnis.Fehler ?? "Keine Antwort"; return false; }
        if (!antwort.Ok) { st.Fehler = antwort.Fehler; return false; }
        // The server's answer must carry a proof for the role "server" over the same code and
        // fingerprints; otherwise pairing fails even though the answer was Ok.
        if (!Kopplungscode.Pruefen(code, "server", server, _eigen, antwort.Beweis)) { st.Fehler = "Der Server konnte den Code nicht bestätigen"; return false; }
        r.Fingerabdruck = server;
        r.Seit = _uhr();
        // An empty name is filled from the remote machine name, or else from the address.
        if (r.Name.Length == 0) r.Name = antwort.Rechnername ?? r.Adresse;
        lock (_sperre)
        {
            // Removing by Kennung or by server fingerprint makes re-pairing a known server replace
            // its old record instead of adding a duplicate.
            Rechner.RemoveAll(x => x.Kennung == r.Kennung || x.Fingerabdruck == server);
            Rechner.Add(r);
            Speichern();
            _kopplungen.RemoveAll(k => k.R.Kennung == r.Kennung);
            KopplungenSpeichern();
            AngebotBeenden(r.Kennung);
        }
        // Eingang is recomputed because the name may have just been filled. A pending pairing
        // without a name used the Kennung as its folder name.
        st.Koppelt = false; st.KopplungBis = null; st.Fehler = "";
        st.Stand = antwort.Stand;
        st.Version = antwort.Stand?.Version ?? "";
        st.LetzterKontakt = _uhr();
        st.Eingang = EingangVon(r);
        return true;
    }

    /// <summary>Hebt die Kopplung auf; was dort schon aufgenommen wurde, bleibt vorerst unangerührt.</summary>
    public async Task EntkoppelnAsync(string kennung, CancellationToken abbruch = default)
    {
        Rechner? r;
        lock (_sperre) r = Rechner.FirstOrDefault(x => x.Kennung == kennung);
        // An unknown Kennung is treated as a pending pairing to cancel.
        if (r is null) { KopplungAbbrechen(kennung); return; }
        // The answer is ignored, so the machine is removed locally even when the remote side is
        // unreachable.
        await Netz.SendenAsync(r.Adresse, r.Port, _ausweis, r.Fingerabdruck, new Netzanfrage { Befehl = "Entkoppeln" }, null, null, abbruch);
        lock (_sperre)
        {
            Rechner.RemoveAll(x => x.Kennung == kennung);
            _staende.Remove(kennung);
            Speichern();
        }
    }

    /// <summary>Alle bekannten Rechner — gekoppelte und kommende.</summary>
    public List<Rechnerstand> Staende()
    {
        lock (_sperre)
        {
            // Paired machines come first, then pending ones; StandVon creates any missing status.
            var liste = Rechner.Select(StandVon).ToList();
            liste.AddRange(_kopplungen.Select(k => StandVon(k.R)));
            // Inbox size is summed only for paired machines: files directly in the inbox plus
            // files in each direct subfolder, one per order.
            foreach (var st in liste)
                if (!st.Koppelt)
                    st.EingangBytes = Ringpuffer.Dateien(st.Eingang).Sum(f => f.Length)
                        + (Directory.Exists(st.Eingang) ? Directory.EnumerateDirectories(st.Eingang).Sum(d => Ringpuffer.Dateien(d).Sum(f => f.Length)) : 0);
            return liste;
        }
    }

    private Rechnerstand StandVon(Rechner r)
    {
        lock (_sperre)
        {
            // Get-or-create. st.Rechner is reset to the passed object so the status follows the
            // current Rechner instance. Re-entering _sperre from Staende works because Monitor
            // locks are reentrant.
            if (!_staende.TryGetValue(r.Kennung, out var st)) _staende[r.Kennung] = st = new Rechnerstand { Rechner = r, Eingang = EingangVon(r) };
            st.Rechner = r;
            return st;
        }
    }

    /// <summary>Reicht eine Dienstanfrage an den gekoppelten Rechner weiter.</summary>
    public async Task<Netzantwort> WeiterleitenAsync(string kennung, Dienstanfrage anfrage, CancellationToken abbruch = default)
    {
        Rechner? r;
        lock (_sperre) r = Rechner.FirstOrDefault(x => x.Kennung == kennung);
        // Only paired machines are reached; pending pairings get this error.
        if (r is null) return new Netzantwort { Ok = false, Fehler = "Rechner nicht gekoppelt" };
        var ergebnis = await Netz.SendenAsync(r.Adresse, r.Port, _ausweis, r.Fingerabdruck,
            new Netzanfrage
            {
                Befehl = anfrage.Befehl,
                Auftrag = anfrage.Auftrag,
                Kennung = anfrage.Kennung,
                Tage = anfrage.Tage,
                Hoechstens = anfrage.Hoechstens,
            }, null, null, abbruch);
        // Every forwarded answer also refreshes the status. A missing answer becomes Ok = false
        // with the transport error.
        Merken(r, ergebnis);
        return ergebnis.Antwort ?? new Netzantwort { Ok = false, Fehler = ergebnis.Fehler ?? "Nicht erreichbar" };
    }

    private void Merken(Rechner r, Netz.Ergebnis e)
    {
        var st = StandVon(r);
        // Erreichbar means any answer arrived, even one with Ok = false.
        st.Erreichbar = e.Antwort is not null;
        if (e.Antwort is { } a)
        {
            st.LetzterKontakt = _uhr();
            if (a.Stand is not null) { st.Stand = a.Stand; st.Version = a.Stand.Version; }
            // Verfuegbar compares against st.Version, which keeps the last known version when this
            // answer has no Stand.
            st.Verfuegbar = EigeneDatei is not null && Fassung.Neuer(EigeneFassung, st.Version) ? EigeneFassung : null;
            if (a.Dateien is not null) Wartend(st, a.Dateien);
            // An answer with Ok clears the error text; a failed answer shows its own error.
            st.Fehler = a.Ok ? "" : a.Fehler;
        }
        else st.Fehler = e.Fehler ?? "Nicht erreichbar";
    }

    private void Wartend(Rechnerstand st, List<Abholdatei> dateien)
    {
        // Counts only files whose order appears in the remote status with Abholen other than Nie.
        // For example, with three files where one belongs to a Nie order and one to an unknown
        // order, Wartend is 1.
        var von = dateien.Where(d => st.Stand?.Auftraege.FirstOrDefault(a => a.Kennung == d.Auftrag) is { Abholen: not Abholen.Nie }).ToList();
        st.Wartend = von.Count;
        st.WartendBytes = von.Sum(d => d.Bytes);
    }

    // --- Abholungslauf ---

    public async Task TaktAsync(CancellationToken abbruch)
    {
        // One round: expire pending pairings, restore missing installer offers, retry each
        // pairing, then visit paired machines that are due.
        List<(Rechner, string, DateTime, bool)> kommend;
        List<Rechner> gekoppelt;
        lock (_sperre)
        {
            // Expired offers are ended while their entries still exist; the file is rewritten only
            // if something was removed.
            foreach (var v in _kopplungen.Where(k => DateTime.UtcNow >= k.BisUtc).ToList()) AngebotBeenden(v.R.Kennung);
            if (_kopplungen.RemoveAll(k => DateTime.UtcNow >= k.BisUtc) > 0) KopplungenSpeichern();
            kommend = _kopplungen.ToList();
        }
        // Installer offers live only in memory, while pending entries are reloaded from disk. This
        // step offers the installer again, for example after a restart or after another pairing
        // ended the offer.
        foreach (var k in kommend.Where(k => { lock (_sperre) return k.Item4 && !_angebote.ContainsKey(k.Item1.Kennung); })) InstallerAnbieten(StandVon(k.Item1), k.Item2);
        // Pending pairings are retried on every tick without regard to Abstand; a failure only
        // leaves its error in the status.
        foreach (var k in kommend) await KoppelnVersuchenAsync(k.Item1, k.Item2, abbruch);
        lock (_sperre) gekoppelt = Rechner.ToList();
        foreach (var r in gekoppelt)
        {
            if (abbruch.IsCancellationRequested) return;
            var jetzt = _uhr();
            lock (_sperre)
            {
                // The visit time is stored before fetching, so an unreachable machine also waits
                // for Abstand. With 30 s: visited at 10:00:00, it is skipped at 10:00:20 and
                // visited at 10:00:31.
                if (_gefragt.TryGetValue(r.Kennung, out var vorher) && jetzt - vorher < Abstand) continue;
                _gefragt[r.Kennung] = jetzt;
            }
            await RechnerAbholenAsync(r, abbruch);
        }
    }

    public void WartungSetzen(string kennung, Wartung w)
    {
        lock (_sperre)
        {
            var r = Rechner.FirstOrDefault(x => x.Kennung == kennung);
            // An unknown Kennung is ignored; otherwise the rule is persisted with the whole list.
            if (r is null) return;
            r.Wartung = w;
            Speichern();
        }
    }

    /// <summary>Ersetzt die Fassung des Dienstes auf dem Rechner.</summary>
    public async Task<string?> AktualisierenAsync(Rechner r, bool knopf, CancellationToken abbruch = default)
    {
        var st = StandVon(r);
        // Checks run in order and return a message; null means the update was accepted. A known
        // remote Stand is required.
        if (EigeneDatei is not { } datei || !File.Exists(datei) || st.Stand is not { } stand) return "Keine Fassung zum Schicken";
        if (!Fassung.Neuer(EigeneFassung, stand.Version)) return "Der Server ist aktuell";
        // Remote versions below AbFernupdate cannot be updated from here.
        if (Fassung.Lesen(stand.Version) < AbFernupdate) return VorFernupdate;
        if (!knopf && r.Wartung.Art == Updateart.Knopfdruck) return "Nur auf Knopfdruck";
        // The automatic path skips machines set to Knopfdruck and machines that already report
        // this version as their pending update.
        if (!knopf && stand.UpdateVersion == EigeneFassung) return "Schon unterwegs";
        if (!knopf)
        {
            lock (_sperre)
                if (_versucht.TryGetValue(r.Kennung, out var vv) && vv.Fassung == EigeneFassung && DateTime.UtcNow - vv.Wann < TimeSpan.FromHours(6)) return "Schon versucht";
        }
        // Recorded before the upload, even when knopf is true, so a manual push also blocks
        // automatic retries of that version for six hours.
        lock (_sperre) _versucht[r.Kennung] = (EigeneFassung, DateTime.UtcNow);
        // Cleared again in finally, whatever the upload's outcome.
        lock (_sperre) if (!_uebertraegt.Add(r.Kennung)) return "Schon unterwegs";
        st.Uebertraegt = true;
        try
        {
            var sha = Fernupdate.Pruefsumme(datei);
            var laenge = new FileInfo(datei).Length;
            // Any rule other than Fenster is sent as SobaldFrei. A Knopfdruck machine pushed by
            // hand therefore installs as soon as it is free, while Fenster keeps its schedule.
            var regel = r.Wartung.Art != Updateart.Fenster ? new Wartung { Art = Updateart.SobaldFrei } : r.Wartung;
            // Checksum and length go with the request, and the file itself is streamed afterwards
            // through the callback.
            var ergebnis = await Netz.SendenAsync(r.Adresse, r.Port, _ausweis, r.Fingerabdruck,
                new Netzanfrage { Befehl = "Aktualisieren", Version = EigeneFassung, Sha256 = sha, Laenge = laenge, Regel = regel },
                null, null, abbruch, async strom =>
                {
                    await using var f = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
                    await f.CopyToAsync(strom, 65536, abbruch);
                });
            Merken(r, ergebnis);
            // The remote error is preferred, then the transport error, then the fallback text.
            return ergebnis.Antwort is { Ok: true } ? null : ergebnis.Antwort?.Fehler ?? ergebnis.Fehler ?? "Nicht erreichbar";
        }
        finally { st.Uebertraegt = false; lock (_sperre) _uebertraegt.Remove(r.Kennung); }
    }

    /// <summary>Manuell: Rechner erst befragen, danach mit dem frischen Stand aktualisieren.</summary>
    public async Task<string?> AktualisierenAsync(string kennung, CancellationToken abbruch = default)
    {
        Rechner? r;
        lock (_sperre) r = Rechner.FirstOrDefault(x => x.Kennung == kennung);
        if (r is null) return "Rechner nicht gekoppelt";
        // A fresh status is fetched first, because the update decides by the remote version.
        Merken(r, await Netz.SendenAsync(r.Adresse, r.Port, _ausweis, r.Fingerabdruck, new Netzanfrage { Befehl = "Stand" }, null, null, abbruch));
        // knopf: true bypasses the Knopfdruck, pending-update and six-hour checks, but not the
        // file and version checks.
        return await AktualisierenAsync(r, knopf: true, abbruch);
    }

    /// <summary>Den nächsten Besuch nicht auf den Abstand warten lassen.</summary>
    public void SofortFragen(string kennung) { lock (_sperre) _gefragt.Remove(kennung); }

    public async Task RechnerAbholenAsync(Rechner r, CancellationToken abbruch)
    {
        var vorher = await Netz.SendenAsync(r.Adresse, r.Port, _ausweis, r.Fingerabdruck, new Netzanfrage { Befehl = "Stand" }, null, null, abbruch);
        Merken(r, vorher);
        // Stops without an answer, on Ok = false, or when Stand or the file list is missing.
        if (vorher.Antwort is not { Ok: true, Stand: { } stand, Dateien: { } dateien } ) return;
        // The result is ignored; the update check runs on each visit and usually returns at one of
        // its early checks.
        await AktualisierenAsync(r, knopf: false, abbruch);
        var st = StandVon(r);
        // Oldest recordings first; the loop stops at the first file that DateiHolenAsync reports
        // as failed, and the rest wait for a later visit.
        foreach (var d in dateien.OrderBy(d => d.GeaendertUtc))
        {
            if (abbruch.IsCancellationRequested) break;
            // Files of orders unknown to the remote status, or whose AbholenJetzt is false at this
            // moment, are skipped.
            if (stand.Auftraege.FirstOrDefault(a => a.Kennung == d.Auftrag) is not { } auftrag || !auftrag.AbholenJetzt(_uhr())) continue;
            if (!await DateiHolenAsync(r, auftrag, d, st, abbruch)) break;
        }
        st.Holt = ""; st.BytesJeSekunde = 0;
        foreach (var auftrag in stand.Auftraege)
            Ringpuffer.Aufraeumen(EingangVon(r, auftrag), auftrag.BehaltenGb * 1000000000L, TimeSpan.FromDays(auftrag.BehaltenTage), DateTime.UtcNow, null);
        // Asked again so the status reflects the files just acknowledged and pruned.
        var nachher = await Netz.SendenAsync(r.Adresse, r.Port, _ausweis, r.Fingerabdruck, new Netzanfrage { Befehl = "Stand" }, null, null, abbruch);
        Merken(r, nachher);
    }

    /// <summary>
    /// Returns false to stop the loop (no answer, short file or checksum mismatch) and true
    /// whenever the remote answered, even with a refusal.
    /// </summary>
    public async Task<bool> DateiHolenAsync(Rechner r, Auftrag auftrag, Abholdatei d, Rechnerstand st, CancellationToken abbruch)
    {
        var ziel = EingangVon(r, auftrag);
        Directory.CreateDirectory(ziel);
        // Only the last segment of the remote name is kept, so the file lands directly in the
        // order folder.
        var pfad = Path.Combine(ziel, Path.GetFileName(d.Name));
        var teil = pfad + ".teil";
        // An already finished file skips the download and goes straight to acknowledgment.
        if (!File.Exists(pfad))
        {
            var ab = File.Exists(teil) ? new FileInfo(teil).Length : 0;
            // A partial file larger than the remote size starts over. For example, a 700-byte
            // .teil file against d.Bytes 500 is deleted and ab becomes 0.
            if (ab > d.Bytes) { File.Delete(teil); ab = 0; }
            st.Holt = d.Name;
            // Decimal megabytes per second; 2 gives 2,000,000 bytes per second, and zero or a
            // negative value means no limit.
            var bremse = Math.Max(0, auftrag.AbholenMbJeSekunde) * 1_000_000L;
            var uhr = System.Diagnostics.Stopwatch.StartNew();
            long geholt = 0;
            string? sha = null;
            var ergebnis = await Netz.SendenAsync(r.Adresse, r.Port, _ausweis, r.Fingerabdruck,
                new Netzanfrage { Befehl = "Holen", Kennung = d.Auftrag, Datei = d.Name, Ab = ab }, async (strom, antwort) =>
                {
                    sha = antwort.Sha256;
                    await using var f = new FileStream(teil, FileMode.Append, FileAccess.Write, FileShare.Read, 65536);
                    var puffer = new byte[65536];
                    // Only the bytes after the resume offset are read. With Laenge 1000 and ab
                    // 400, 600 bytes are read; an early end of stream leaves the loop.
                    var rest = antwort.Laenge - ab;
                    while (rest > 0)
                    {
                        var n = await strom.ReadAsync(puffer.AsMemory(0, (int)Math.Min(puffer.Length, rest)), abbruch);
                        if (n <= 0) break;
                        await f.WriteAsync(puffer.AsMemory(0, n), abbruch);
                        rest -= n; geholt += n;
                        // Rate over the bytes of this call only; Math.Max avoids dividing by zero
                        // at the start.
                        st.BytesJeSekunde = geholt / Math.Max(0.001, uhr.Elapsed.TotalSeconds);
                        if (bremse > 0)
                        {
                            // Pacing: after 3,000,000 bytes at 2,000,000 B/s the target is 1.5 s,
                            // so with 1.0 s elapsed it waits 0.5 s.
                            var soll = TimeSpan.FromSeconds(geholt / (double)bremse);
                            if (soll > uhr.Elapsed) await Task.Delay(soll - uhr.Elapsed, abbruch);
                        }
                    }
                }, null, abbruch);
            Merken(r, ergebnis);
            var holen = ergebnis.Antwort;
            // No answer returns false; a refusal returns true, so the caller moves on to the next
            // file.
            if (holen is null || !holen.Ok) return holen is not null;
            // A short file is kept as .teil so the next visit resumes from its end.
            if (new FileInfo(teil).Length != holen.Laenge) return false;
            string summeTeil;
            await using (var f = new FileStream(teil, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                summeTeil = Convert.ToHexString(await SHA256.HashDataAsync(f, abbruch));
            if (!string.Equals(summeTeil, sha, StringComparison.OrdinalIgnoreCase))
            {
                // Deleted so the next attempt starts at offset 0 instead of appending to bad data.
                File.Delete(teil);
                st.Fehler = "Prüfsumme passt nicht — die Datei wird neu geholt";
                return false;
            }
            // Renamed only after the check, so a file without .teil is always a verified file.
            File.Move(teil, pfad, overwrite: true);
            // «Zuletzt geschrieben» der Datei auf den Zeitpunkt der Aufzeichnung setzen, damit die Aufräumregel nach dem Alter der Aufnahme geht.
            File.SetLastWriteTimeUtc(pfad, d.GeaendertUtc);
        }
        string summe;
        // Recomputed from the final file even when the download was skipped, because the
        // acknowledgment sends it.
        await using (var f = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            summe = Convert.ToHexString(await SHA256.HashDataAsync(f, abbruch));
        var quittung = await Netz.SendenAsync(r.Adresse, r.Port, _ausweis, r.Fingerabdruck,
            new Netzanfrage { Befehl = "Quittieren", Kennung = d.Auftrag, Datei = d.Name, Sha256 = summe }, null, null, abbruch);
        // A refusal is recorded in the status but does not stop the loop.
        if (quittung.Antwort is { Ok: false } abgelehnt) st.Fehler = abgelehnt.Fehler;
        return quittung.Antwort is not null;
    }

    /// <summary>
    /// Used for rechner.json; kopplungen.dat is serialized with default options.
    /// </summary>
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    /// <summary>
    /// Message texts, several of which this class returns or stores in Fehler, including
    /// VorFernupdate.
    /// </summary>
    public static readonly string[] Meldungen =
    {
        "Nicht gekoppelt",
        "Datei nicht abholbar",
        "Falsche Stelle",
        "Prüfsumme passt nicht",
        "Unbekannter Befehl",
        "Auf dem Server ist kein Kopplungscode freigegeben",
        "Falscher Kopplungscode",
        "Keine Antwort",
        "Nicht erreichbar",
        "Der Server hat ein anderes Zertifikat als beim Koppeln — neu koppeln",
        "Der Server konnte den Code nicht bestätigen",
        "Rechner nicht gekoppelt",
        "Prüfsumme passt nicht — die Datei wird neu geholt",
        "Kein Zugang zu anderen Rechnern",
        "Adresse und Kopplungscode angeben",
        "Keine Fassung zum Schicken",
        "Der Server ist aktuell",
        "Nur auf Knopfdruck",
        "Schon unterwegs",
        "Dieser Dienst nimmt keine Aktualisierung an",
        "Unvollständige Angabe",
        "Falsche Länge",
        "Übertragung abgebrochen",
        "Nicht neuer als die laufende Fassung",
        "Der Dienst liess sich nicht anhalten",
        "Die neue Fassung startete nicht — die alte läuft wieder",
        "Schon versucht",
        VorFernupdate,
        "Port für den Installer ist belegt",
    };

    /// <summary>
    /// Extra entropy for ProtectedData. Unprotect needs the same bytes, so a different value would
    /// make an existing kopplungen.dat unreadable, and its pending pairings would be dropped.
    /// </summary>
    private static readonly byte[] KopplungsZusatz = Encoding.UTF8.GetBytes("Altavel.Kopplungen");

    /// <summary>
    /// Lowest remote version that accepts "Aktualisieren"; it is compared with the parsed
    /// Stand.Version in AktualisierenAsync.
    /// </summary>
    public static readonly Version AbFernupdate = new(0, 8, 0);
}
