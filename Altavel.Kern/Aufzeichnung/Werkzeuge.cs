using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// What recording tools this computer offers.</summary>
[SupportedOSPlatform("windows")]
public static class Werkzeuge
{
    public static string? Dumpcap
    {
        get
        {
            // Outside Windows dumpcap is on the search path, e.g. from Debian's wireshark-common.
            if (!OperatingSystem.IsWindows())
                return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(d => Path.Combine(d, "dumpcap")).FirstOrDefault(File.Exists);
            var ordner = Wireshark.Ordner;
            return ordner is not null && File.Exists(Path.Combine(ordner, "dumpcap.exe"))
                ? Path.Combine(ordner, "dumpcap.exe")
                : null;
        }
    }

    public static string? DumpcapVersion
        => Dumpcap is not { } d ? null : OperatingSystem.IsWindows() ? FileVersionInfo.GetVersionInfo(d).ProductVersion : VersionImPfad.Value;

    /// <summary>Die Version aus «dumpcap -v», einmal je Prozess gefragt: der Stand wird alle zwei Sekunden gebaut.</summary>
    private static readonly Lazy<string?> VersionImPfad = new(() =>
    {
        using var p = Process.Start(new ProcessStartInfo(Dumpcap!, "-v") { RedirectStandardOutput = true })!;
        return System.Text.RegularExpressions.Regex.Match(p.StandardOutput.ReadToEnd(), @"\d+\.\d+\.\d+").Value;
    });

    public static string PktMonPfad => System.IO.Path.Combine(Environment.SystemDirectory, "PktMon.exe");
    public static bool PktMon => OperatingSystem.IsWindows() && File.Exists(PktMonPfad);

    /// <summary>What the user asked for, made concrete.
    /// <see cref="Aufzeichnungsweg.Auto"/> is <i>not</i> a third path — it
    /// resolves to one of the two. Prefer dumpcap when it's there.</summary>
    public static Aufzeichnungsweg Waehlen(Aufzeichnungsweg gewuenscht) => gewuenscht == Aufzeichnungsweg.Auto
        ? Dumpcap is not null ? Aufzeichnungsweg.Dumpcap : Aufzeichnungsweg.PktMon
        : gewuenscht;

    /// Every reason this can't run, so the panel explains instead of spinning.
    public static string? Hindernis(Auftrag a)
    {
        var weg = Waehlen(a.Weg);
        if (weg == Aufzeichnungsweg.Dumpcap && Dumpcap is null) return "Wireshark (dumpcap) nicht gefunden";
        if (weg == Aufzeichnungsweg.PktMon && !PktMon) return "PktMon gibt es auf diesem Windows nicht";
        if (weg == Aufzeichnungsweg.PktMon && a.Umfang == Umfang.Koepfe)
            return "«SIP + RTP-Köpfe» geht nur über dumpcap (Wireshark)";
        if (string.IsNullOrWhiteSpace(a.Netzkarte)) return "Keine Netzwerkkarte gewählt";
        if (string.IsNullOrWhiteSpace(a.Ordner)) return "Kein Ordner gewählt";
        return Filterbau.Pruefen(a) is { } fehler ? "Ungültige Angabe: " + fehler : null;
    }

    public static IAufnahme Fuer(Auftrag a) => Waehlen(a.Weg) != Aufzeichnungsweg.PktMon
        ? new DumpcapAufnahme(a) : new PktMonAufnahme(a);
}

/// <summary>
/// Recording through dumpcap — the tool Wireshark ships.
///
/// dumpcap writes pcapng directly, honours <c>-b filesize/duration</c>
/// itself, and <c>Process.Kill(entireProcessTree: true)</c> stops it.
///
/// Two processes when the umfang calls for it (<see cref="Umfang.Koepfe"/>):
///
/// - the SIP process — the SIP filter plus UDP on odd ports, <c>snaplen 0</c>;
/// - the RTP process — the RTP filter plus
///   <c>not (udp[3] &amp; 1 = 1)</c> (even ports only), clipped to
///   <see cref="Kopflaenge"/> bytes with <c>-s</c>.
///
/// Two processes, not two filters: one dumpcap process has one snaplen.
/// Arguments come from <see cref="Argumente"/>.
/// </summary>
public sealed class DumpcapAufnahme : IAufnahme
{
    private Auftrag _a;
    /// Bytes kept per packet by the RTP process.
    public const int Kopflaenge = 80;

    /// <param name="Filter">What this process keeps.</param>
    /// <param name="Snaplen">0 = whole packet.</param>
    private sealed record Teil(string Praefix, string Filter, int Snaplen)
    {
        public Process? Prozess;
        public readonly StringBuilder Meldungen = new();
        /// Processor time of earlier runs of this process — after a restart
        /// only the new one is alive; summing only the living one would lose
        /// the time of the one before.
        public TimeSpan Vorher;
        public int Neustarts;
    }

    private const string Ungerade = "(udp[3] & 1 = 1)";

    public DumpcapAufnahme(Auftrag a)
    {
        _a = a;
        _teile = Bauen(_a);
    }

    public string Werkzeug => "dumpcap";

    /// <summary>
    /// True only when every part is alive. One dead part of a two-part recording reports the whole
    /// recording as stopped.
    /// </summary>
    public bool Laeuft => _teile.All(t => t.Prozess is { HasExited: false });

    public string? Fehler { get; private set; }

    private static List<Teil> Bauen(Auftrag a) => a.Umfang switch
    {
        Umfang.NurSip => [new Teil("sip", Filterbau.Sip(a), 0)],
        Umfang.Voll => [new Teil("voll", Filterbau.Beides(a), 0)],
        _ => [
            new Teil("sip", $"({Filterbau.Sip(a)}) or ({Filterbau.Rtp(a)} and {Ungerade})", 0),
            new Teil("rtp", Filterbau.Rtp(a) + " and not (udp[3] & 1 = 1)", Kopflaenge),
        ],
    };

    /// <summary>The argument list for one process, as dumpcap gets it.</summary>
    public IEnumerable<string> Argumente(string praefix)
    {
        var teil = _teile.First(x => x.Praefix == praefix);
        var zeilen = new List<string>
        {
            "-i", Schnittstelle(_a.Netzkarte),
            "-f", teil.Filter,
            "-q",            // no packet counts
            "-B", "32",      // kernel buffer in MB
            "-b", $"filesize:{Math.Max(1, _a.TeilenMb) * 1000}",
            "-b", $"duration:{Math.Max(1, _a.TeilenMinuten) * 60}",
            "-w", Path.Combine(_a.Ordner, _a.Dateiname + "_" + praefix + ".pcapng"),
        };
        // Inserted at index 4, after "-i" and "-f" with their values, so the snaplen sits beside
        // the filter; it is only given when the part clips packets, since 0 means the whole
        // packet.
        if (teil.Snaplen > 0) zeilen.InsertRange(4, ["-s", teil.Snaplen.ToString()]);
        return zeilen;
    }

    /// <summary>Windows names adapters <c>\Device\NPF_{guid}</c>: a bare
    /// adapter GUID becomes that name, anything else passes unchanged.</summary>
    public static string Schnittstelle(string karte)
    {
        // Only a bare GUID, with or without braces, is rewritten. For example "{abc…}" or "abc…"
        // becomes \Device\NPF_{ABC…}. Names already under \Device\ pass through.
        if (!karte.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(karte.Trim('{', '}'), out var id))
            return @"\Device\NPF_{" + id.ToString().ToUpperInvariant() + "}";
        return karte;
    }

    public IReadOnlyList<string> Praefixe => _teile.Select(t => t.Praefix).ToList();

    public string? Starten()
    {
        if (Werkzeuge.Dumpcap is not { } exe) return Fehler = "Wireshark (dumpcap) nicht gefunden";
        Directory.CreateDirectory(_a.Ordner);
        foreach (var teil in _teile)
            if (StartenTeil(exe, teil) is { } fehler) { Beenden(); return Fehler = fehler; }
        return Fehler = null;
    }

    private readonly List<Teil> _teile;

    /// Start one process, wait a blink: exiting that fast is a broken
    /// filter or a broken interface — say so, don't look like recording.
    private string? StartenTeil(string exe, Teil t)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
        };
        foreach (var z in Argumente(t.Praefix)) psi.ArgumentList.Add(z);
        lock (t.Meldungen) t.Meldungen.Clear();
        var p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (t.Meldungen) if (t.Meldungen.Length < 8000) t.Meldungen.AppendLine(e.Data); };
        p.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (t.Meldungen) if (t.Meldungen.Length < 8000) t.Meldungen.AppendLine(e.Data); };
        p.BeginErrorReadLine(); p.BeginOutputReadLine();
        t.Prozess = p;
        // A process still alive after 1.5 s counts as started. Exiting sooner means dumpcap
        // rejected the filter or the interface, and its messages become the error.
        if (!p.WaitForExit(1500)) return null;             // still running: good.
        // The untimed wait lets the async readers finish, so the messages read below are complete.
        p.WaitForExit();                                 // drain the async readers
        lock (t.Meldungen) return "dumpcap: " + Kurz(t.Meldungen.ToString());
    }

    /// dumpcap's messages in one line, without the "Capturing on" banner.
    private static string Kurz(string s)
    {
        var zeilen = s.Split('\n').Select(z => z.Trim()).Where(z => z.Length > 0
            && !z.StartsWith("Capturing on", StringComparison.Ordinal)).ToList();
        return zeilen.Count > 0 ? string.Join(" ", zeilen).Trim() : "beendet";
    }

    public void Pruefen(DateTime jetzt)
    {
        if (Werkzeuge.Dumpcap is not { } exe) return;
        foreach (var t in _teile)
        {
            if (t.Prozess is not { HasExited: true } p) continue;
            // Add the dead process's processor time before disposing it, or Prozessorzeit would
            // drop it. After exit this can throw, and then that run's time is lost.
            try { t.Vorher += p.TotalProcessorTime; } catch (InvalidOperationException) { }
            lock (t.Meldungen) Fehler = "dumpcap: " + Kurz(t.Meldungen.ToString());
            p.Dispose(); t.Prozess = null;
            // A process that exits is restarted at most 20 times per part; after that the part
            // stays down and the error text remains. The rolling of files is done by dumpcap
            // itself, so an exit here means a real stop.
            if (t.Neustarts++ < 20) StartenTeil(exe, t);       // -b rolls the file, not the process
        }
    }

    public IReadOnlySet<string> Offen
    {
        get
        {
            var offen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(_a.Ordner)) return offen;
            foreach (var t in _teile.Where(t => t.Prozess is { HasExited: false }))
            {
                // Picks the newest file per live part by the name dumpcap gives rolled files. Dead
                // parts have no open file.
                var d = new DirectoryInfo(_a.Ordner)
                    .EnumerateFiles(_a.Dateiname + "_" + t.Praefix + "_*.pcapng")
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (d is not null) offen.Add(d.FullName);
            }
            return offen;
        }
    }

    public TimeSpan Prozessorzeit
    {
        get
        {
            var summe = TimeSpan.Zero;
            foreach (var t in _teile)
            {
                summe += t.Vorher;
                try { if (t.Prozess is { HasExited: false } p) summe += p.TotalProcessorTime; }
                catch (InvalidOperationException) { }
            }
            return summe;
        }
    }

    public void Beenden()
    {
        foreach (var t in _teile)
        {
            if (t.Prozess is not { } p) continue;
            try
            {
                if (!p.HasExited) { p.Kill(entireProcessTree: true); p.WaitForExit(5000); }
                t.Vorher += p.TotalProcessorTime;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            { }
            p.Dispose(); t.Prozess = null;
        }
    }

    public void Dispose() => Beenden();
}

/// <summary>
/// Recording through PktMon, Windows' built-in packet capture (ETL, then
/// converted by PktMon itself to pcapng — no Npcap needed). It is what a
/// Windows machine without Wireshark gets.
///
/// PktMon writes packets to an ETL file and gives no callback, so
/// <see cref="Pruefen"/> rolls the file by time and size.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PktMonAufnahme : IAufnahme
{
    private Auftrag _a;
    private const string FilterName = "Altavel";

    public PktMonAufnahme(Auftrag a) => _a = a;

    public string Werkzeug => "PktMon";
    public bool Laeuft => _laeuft;
    public string? Fehler { get; private set; }

    private string? _etl;
    private DateTime _seit;
    private bool _laeuft;
    private bool _filter;

    /// Offen and CPU-time: no file is readable before it is converted,
    /// and PktMon's processor time is not ours to measure.
    public IReadOnlySet<string> Offen => new HashSet<string>();
    public TimeSpan Prozessorzeit => TimeSpan.Zero;

    /// Runs PktMon.exe with the given arguments; exit code and output, or -1 on timeout.
    private static (int Kode, string Am) Rufen(string args, int sekunden = 60)
    {
        var psi = new ProcessStartInfo(Werkzeuge.PktMonPfad, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var ausgabe = p.StandardOutput.ReadToEndAsync();
        var fehler = p.StandardError.ReadToEndAsync();
        // On timeout the tool is killed and -1 is returned, which every caller treats as failure.
        if (!p.WaitForExit(sekunden * 1000)) { try { p.Kill(true); } catch (InvalidOperationException) { } return (-1, "Zeitüberschreitung"); }
        return (p.ExitCode, (ausgabe.Result + fehler.Result).Trim());
    }

    public static IEnumerable<string> Filterbefehle(Auftrag a)
    {
        foreach (var p in EinzelPorts(a.SipPorts))
            yield return $"filter add {FilterName} -p {p}";
        if (a.Umfang == Umfang.Voll)
            yield return $"filter add Altavel -t UDP";
    }

    /// Ports one by one: ranges of up to 16 ports are expanded, unreadable entries are skipped.
    private static IEnumerable<int> EinzelPorts(string angabe)
    {
        foreach (var t in angabe.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var grenz = t.Split('-', 2);
            // A range is expanded only when it spans at most 16 ports (bis − von < 16). A larger
            // or reversed range is not expanded and, being unparsable as one number, is skipped.
            if (grenz.Length == 2 && int.TryParse(grenz[0], out var von) && int.TryParse(grenz[1], out var bis)
                && bis - von < 16)
                for (var p = von; p <= bis; p++) yield return p;
            else if (int.TryParse(t, out var ein))
                yield return ein;
        }
    }

    public string? Starten()
    {
        if (!Werkzeuge.PktMon) return Fehler = "PktMon gibt es auf diesem Windows nicht";
        var (kode, ausgabe) = Rufen("filter list");
        if (kode != 0) return Fehler = "PktMon: " + ausgabe;
        // Never touch foreign filters — but ours may be left over from an earlier run, so only the
        // lines of other filters count.
        var fremd = string.Join('\n', ausgabe.Split('\n').Where(z => !z.Contains(FilterName, StringComparison.Ordinal)));
        if (ausgabe.Contains("filter", StringComparison.OrdinalIgnoreCase)
            && System.Text.RegularExpressions.Regex.IsMatch(fremd, @"\d+\.\d+\.\d+\.\d+|\b\d{2,5}\b"))
            return Fehler = "PktMon hat schon fremde Filter — nicht angefasst";
        Rufen("filter remove");
        foreach (var zeile in Filterbefehle(_a))
        {
            (kode, ausgabe) = Rufen(zeile);
            // A failed filter command removes every filter, so no partial set is left behind.
            if (kode != 0) { Rufen("filter remove"); return Fehler = "PktMon-Filter: " + ausgabe; }
        }
        _filter = true;
        Directory.CreateDirectory(_a.Ordner);
        return Abschnitt();
    }

    /// Starts a new ETL file.
    private string? Abschnitt()
    {
        _etl = Path.Combine(_a.Ordner, $"{_a.Dateiname}_pktmon_{DateTime.Now:yyyyMMddHHmmss}.etl");
        _seit = DateTime.Now;
        (int Kode, string Am) m = Rufen($"start --capture --comp nics --pkt-size 0 -f \"{_etl}\" -s {Math.Max(16, _a.TeilenMb * 2)}");
        if (m.Kode != 0) { _laeuft = false; return Fehler = "PktMon startet nicht: " + m.Am; }
        _laeuft = true;
        return Fehler = null;
    }

    private void Abschliessen()
    {
        Rufen("stop");
        _laeuft = false;
        if (_etl is not { } etl || !File.Exists(etl)) return;
        // ETL → pcapng — PktMon's own converter, no Npcap needed.
        var pcapng = Path.ChangeExtension(etl, ".pcapng");
        var m = Rufen($"etl2pcap \"{etl}\" -o \"{pcapng}\"", sekunden: 300);
        if (m.Kode == 0 && File.Exists(pcapng))
        {
            // The ETL file is deleted only after a successful conversion, so a failed conversion
            // keeps the raw data.
            try { File.Delete(etl); } catch (IOException) { }
        }
        else Fehler = "Umwandeln: " + m.Am;
    }

    public void Pruefen(DateTime jetzt)
    {
        if (!_laeuft || _etl is null) return;
        // Rolling is done here by polling, so a file can overrun its time or size by up to one
        // Pruefen interval.
        var zulang = jetzt - _seit >= TimeSpan.FromMinutes(Math.Max(1, _a.TeilenMinuten));
        var zuMb = File.Exists(_etl) && new FileInfo(_etl).Length >= Math.Max(1, _a.TeilenMb) * 1_000_000L;
        if (!zulang && !zuMb) return;
        Abschliessen();
        Abschnitt();
    }

    public void Beenden()
    {
        if (_laeuft) Abschliessen();
        // Filters are removed only if this instance set them, so an early refusal never strips
        // foreign ones.
        if (_filter) { Rufen("filter remove"); _filter = false; }
    }

    public void Dispose() => Beenden();
}
