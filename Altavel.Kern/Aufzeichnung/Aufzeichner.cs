// Eine Auftragsliste, n Aufzeichnungen.

using System.Text.Json;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Loads the job list once in the constructor and keeps at most one running IAufnahme per Kennung.
/// Takt must be called repeatedly: it starts, checks, stops and measures recordings. All
/// dictionaries and the list are guarded by _sperre.
/// </summary>
public sealed class Aufzeichner : IDisposable
{
    /// <summary>
    /// A non-empty ALTAVEL_AGENT_DATEN overrides the data folder under the common application-data
    /// directory.
    /// </summary>
    public static string Datenordner =>
        Environment.GetEnvironmentVariable("ALTAVEL_AGENT_DATEN") is { Length: > 0 } ordner
            ? ordner
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Altavel", "Aufzeichnung");

    /// <summary>
    /// Jobs saved without their own folder get a subfolder here, named by their Dateiname.
    /// </summary>
    public static string StandardOrdner => Path.Combine(Datenordner, "Aufnahmen");

    readonly string _ablage;
    readonly Func<DateTime> _uhr;
    readonly Func<Auftrag, IAufnahme> _fabrik;

    /// <summary>
    /// True only when no factory was passed; only then is Werkzeuge.Hindernis consulted before a
    /// start.
    /// </summary>
    readonly bool _echt;

    public List<Auftrag> Auftraege { get; private set; } = [];

    public Aufzeichner(string ablage = null, Func<DateTime> uhr = null, Func<Auftrag, IAufnahme> fabrik = null)
    {
        _ablage = ablage ?? Path.Combine(Datenordner, "auftraege.json");
        _uhr = uhr ?? (() => DateTime.Now);
        _fabrik = fabrik ?? Werkzeuge.Fuer;
        _echt = fabrik == null;
        Laden();
    }

    /// <summary>
    /// A missing file keeps the empty list, and a JSON null or a read or parse failure also ends
    /// with an empty list instead of an exception.
    /// </summary>
    void Laden()
    {
        try
        {
            if (File.Exists(_ablage))
                Auftraege = JsonSerializer.Deserialize<List<Auftrag>>(File.ReadAllText(_ablage), Format) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        { Auftraege = []; }
    }

    void Speichern()
    {
        // The directory is created first because Ablage.Schreiben is given only the file path.
        Directory.CreateDirectory(Path.GetDirectoryName(_ablage)!);
        Ablage.Schreiben(_ablage, JsonSerializer.Serialize(Auftraege, Format));
    }

    /// <summary>
    /// Replaces the job with the same Kennung or appends it, then stops its running recording so
    /// that the immediate Takt restarts it with the new settings.
    /// </summary>
    public void Uebernehmen(Auftrag a)
    {
        lock (_sperre)
        {
            if (string.IsNullOrWhiteSpace(a.Ordner))
                a.Ordner = Path.Combine(StandardOrdner, a.Dateiname);
            var i = Auftraege.FindIndex(x => x.Kennung == a.Kennung);
            if (i >= 0) Auftraege[i] = a; else Auftraege.Add(a);
            Anhalten(a.Kennung);
            Speichern();
        }
        Takt();
    }

    /// <summary>
    /// An unknown kennung changes nothing but still rewrites the file.
    /// </summary>
    public void Entfernen(string kennung)
    {
        lock (_sperre)
        {
            Anhalten(kennung);
            Auftraege.RemoveAll(a => a.Kennung == kennung);
            _staende.Remove(kennung);
            Speichern();
        }
    }

    void Anhalten(string kennung)
    {
        if (_laufend.Remove(kennung, out var r)) r.Dispose();
        // Dropping the previous sample makes the rates start afresh after a restart instead of
        // spanning the gap.
        _vorher.Remove(kennung);
    }

    public void Takt()
    {
        lock (_sperre)
        {
            var jetzt = _uhr();
            foreach (var a in Auftraege)
            {
                // A status entry is created the first time a job is seen and then reused on every
                // tick.
                var st = _staende.TryGetValue(a.Kennung, out var s)
                    ? s : _staende[a.Kennung] = new Auftragsstand { Kennung = a.Kennung };

                var soll = a.Ein && a.Zeitplan.Aktiv(jetzt);
                _laufend.TryGetValue(a.Kennung, out var r);

                if (!soll)
                {
                    if (r != null) Anhalten(a.Kennung);
                    st.Laeuft = false; st.Seit = null; st.Cpu = 0; st.BytesJeSekunde = 0;
                    // "aus" means switched off, "beendet" means a one-time plan that is no longer
                    // active, and every other inactive plan gives "wartet".
                    st.Hinweis = !a.Ein ? "aus" : a.Zeitplan.Art == Zeitplanart.Einmal ? "beendet" : "wartet";
                }
                else if (r == null)
                {
                    // Vorher das Gelände abschreiten — lieber „fehlt" als ein
                    // Aufnahmewerkzeug, das still keine Datei schreibt.
                    string grund = _echt ? Werkzeuge.Hindernis(a) : null;
                    if (grund != null) { st.Hinweis = grund; st.Laeuft = false; }
                    else
                    {
                        r = _fabrik(a);
                        // Starten returns null on success or an error text. A failed instance is
                        // disposed and not kept, so the next Takt tries again with a fresh one.
                        var fehler = r.Starten();
                        if (fehler == null)
                        {
                            _laufend[a.Kennung] = r;
                            st.Laeuft = true; st.Seit = jetzt; st.Hinweis = "";
                            st.Werkzeug = r.Werkzeug;
                        }
                        else
                        {
                            r.Dispose();
                            st.Laeuft = false; st.Hinweis = fehler;
                        }
                    }
                }
                else
                {
                    // A running recording is only checked here; its state and error text are
                    // copied into the status.
                    r.Pruefen(jetzt);
                    st.Laeuft = r.Laeuft;
                    st.Hinweis = r.Fehler ?? "";
                }
                // Every job is measured, even stopped ones, so that existing files are still
                // counted.
                Messen(a, st, jetzt);
            }

            // Aufraeumen ist Plattenarbeit und liest jede Datei —
            // einmal je Minute genuegt.
            if (jetzt - _aufgeraeumt > TimeSpan.FromMinutes(1))
            {
                // _aufgeraeumt starts at DateTime.MinValue, so the first Takt already cleans up.
                // The size limit is in decimal gigabytes: 20 gives 20,000,000,000 bytes. The open
                // files of a running recording are handed over, or null if it is not running.
                _aufgeraeumt = jetzt;
                foreach (var a in Auftraege)
                    Ringpuffer.Aufraeumen(a.Ordner, a.BehaltenGb * 1_000_000_000L,
                        TimeSpan.FromDays(a.BehaltenTage), jetzt.ToUniversalTime(),
                        _laufend.TryGetValue(a.Kennung, out var r) ? r.Offen : null);
                return;
            }
        }
    }

    void Messen(Auftrag a, Auftragsstand st, DateTime jetzt)
    {
        var dateien = Ringpuffer.Dateien(a.Ordner);
        st.Dateien = dateien.Count;
        st.Bytes = dateien.Sum(f => f.Length);

        // Offene Dateien stehen im Verzeichnis noch zu klein; ihre echte
        // Laenge liefert erst ein geoeffneter Strom.
        if (_laufend.TryGetValue(a.Kennung, out var r)) foreach (var pfad in r.Offen)
            try
            {
                // A file that is missing from the directory listing counts with its full stream
                // length. For example, a listing of 4,096 bytes against a stream of 1,048,576
                // bytes adds 1,044,480.
                using var fs = new FileStream(pfad, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                var imVerzeichnis = dateien.FirstOrDefault(f =>
                    string.Equals(f.FullName, pfad, StringComparison.OrdinalIgnoreCase))?.Length ?? 0;
                st.Bytes += Math.Max(0, fs.Length - imVerzeichnis);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // The last entry of the list is taken as the newest file.
        st.Neueste = dateien.Count > 0 ? dateien[^1].LastWriteTime : null;

        var zeit = r != null ? r.Prozessorzeit : TimeSpan.Zero;
        // Rates need an earlier sample and a later time; otherwise the previous values stay.
        // Example: 2 s of CPU time over 10 s on 4 cores gives 2 / 10 / 4 × 100 = 5 %.
        if (_vorher.TryGetValue(a.Kennung, out var v) && jetzt > v.zeit)
        {
            var s = (jetzt - v.zeit).TotalSeconds;
            st.BytesJeSekunde = Math.Max(0, (st.Bytes - v.bytes) / s);
            // Anteil ueber alle Kerne, wie im Task-Manager.
            st.Cpu = Math.Max(0, (zeit - v.cpu).TotalSeconds / s / Environment.ProcessorCount * 100);
        }
        // Stored after every measurement, so each rate covers exactly one tick.
        _vorher[a.Kennung] = (jetzt, st.Bytes, zeit);
    }

    public List<Abholdatei> Abholbar()
    {
        lock (_sperre)
        {
            // Jobs without a running recording offer every file in their folder.
            var liste = new List<Abholdatei>();
            foreach (var a in Auftraege)
            {
                // Was gerade beschrieben wird, wird nicht angeboten.
                var offen = _laufend.TryGetValue(a.Kennung, out var r) ? r.Offen : null;
                foreach (var fi in Ringpuffer.Dateien(a.Ordner))
                    if (offen == null || !offen.Contains(fi.FullName))
                        liste.Add(new Abholdatei
                        {
                            Auftrag = a.Kennung, Name = fi.Name,
                            Bytes = fi.Length, GeaendertUtc = fi.LastWriteTimeUtc
                        });
            }
            return liste;
        }
    }

    // Nur Aufnahmedateien eines bekannten Auftrags, nie die, in die gerade
    // geschrieben wird.
    public string Pfad(string auftrag, string name)
    {
        // A name with any directory part or invalid character is refused, so the result always
        // lies directly in the job's folder.
        if (name.Length == 0 || name != Path.GetFileName(name) ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        lock (_sperre)
        {
            var a = Auftraege.FirstOrDefault(x => x.Kennung == auftrag);
            if (a == null) return null;
            var pfad = Path.Combine(a.Ordner, name);
            // The extension comparison is case-sensitive, so only lower-case ".pcapng" and ".pcap"
            // are accepted.
            if (!File.Exists(pfad) || Path.GetExtension(pfad) is not ".pcapng" and not ".pcap") return null;
            // The full path is compared because Offen is checked against full paths elsewhere as
            // well.
            return _laufend.TryGetValue(a.Kennung, out var r) &&
                r.Offen.Contains(Path.GetFullPath(pfad)) ? null : pfad;
        }
    }

    public bool LaeuftEtwas
    {
        // A recording counts only while its own Laeuft is true, not merely because it is listed.
        get { lock (_sperre) return _laufend.Values.Any(a => a.Laeuft); }
    }

    static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    readonly object _sperre = new();
    /// <summary>
    /// At most one recording per Kennung, and only those whose Starten succeeded.
    /// </summary>
    readonly Dictionary<string, IAufnahme> _laufend = [];
    /// <summary>
    /// The last sample of time, bytes and CPU time per job, from which Messen derives the rates.
    /// </summary>
    readonly Dictionary<string, (DateTime zeit, long bytes, TimeSpan cpu)> _vorher = [];
    readonly Dictionary<string, Auftragsstand> _staende = [];
    DateTime _aufgeraeumt = DateTime.MinValue;

    public Auftrag AuftragVon(string kennung)
    {
        lock (_sperre) return Auftraege.FirstOrDefault(x => x.Kennung == kennung);
    }

    public Dienststand Stand(string version)
    {
        lock (_sperre)
        {
            // FreiBytes stays 0 when the drive of StandardOrdner cannot be determined.
            long frei = 0;
            try
            {
                string wurzel = Path.GetPathRoot(Path.GetFullPath(StandardOrdner));
                frei = new DriveInfo(wurzel).AvailableFreeSpace;
            }
            catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { }
            return new Dienststand
            {
                Version = version,
                Auftraege = [.. Auftraege],
                Staende = [.. Auftraege.Select(a =>
                    _staende.TryGetValue(a.Kennung, out var s) ? s : new Auftragsstand { Kennung = a.Kennung })],
                Netzkarten = Netzkarten(),
                DumpcapVersion = Werkzeuge.DumpcapVersion,
                PktMon = Werkzeuge.PktMon,
                StandardOrdner = StandardOrdner,
                FreiBytes = frei,
            };
        }
    }

    /// <summary>
    /// Lists only interfaces that are up, are not loopback and have at least one address that is
    /// not IPv6 link-local. Each entry joins the name with its description and lists the addresses
    /// comma-separated.
    /// </summary>
    public static List<Netzkarte> Netzkarten()
    {
        var liste = new List<Netzkarte>();
        foreach (var s in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (s.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                s.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
            var adressen = s.GetIPProperties().UnicastAddresses.Select(u => u.Address)
                .Where(x => !x.IsIPv6LinkLocal).Select(x => x.ToString()).ToList();
            if (adressen.Count == 0) continue;
            liste.Add(new(s.Id, s.Name + " (" + s.Description + ")", string.Join(", ", adressen)));
        }
        return liste;
    }

    public void Dispose()
    {
        lock (_sperre)
        {
            // Only recordings are stopped; the job list is not saved here.
            foreach (var a in _laufend.Values) a.Dispose();
            _laufend.Clear();
        }
    }
}
