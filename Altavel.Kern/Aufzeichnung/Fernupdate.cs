using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Nimmt eine neue Fassung des Dienstes von einem gekoppelten PC an und spielt sie ein, sobald die
/// Regel es erlaubt und keine Aufnahme läuft. Der Stand liegt auf der Platte, damit er den
/// Neustart des Dienstes überlebt.
/// </summary>
public sealed class Fernupdate(string ordner, Func<bool> laeuftEtwas)
{
    private readonly object _sperre = new();

    private string Statusdatei => Path.Combine(ordner, "update.json");
    private string Neu => Path.Combine(ordner, "Altavel.Agent.neu");

    /// <summary>SHA-256 einer Datei, hexadezimal.</summary>
    public static string Pruefsumme(string datei)
    {
        using var f = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(f));
    }

    /// <summary>Liest die Fassung aus dem Strom; null, wenn sie angenommen ist, sonst der Grund.</summary>
    public async Task<string?> AnnehmenAsync(Stream strom, long laenge, string version, string sha256, Wartung regel,
        string laufendeVersion, CancellationToken abbruch)
    {
        if (laenge <= 0 || laenge > 1L << 30) return "Falsche Länge";
        Directory.CreateDirectory(ordner);
        var teil = Neu + ".teil";
        if (!await EmpfangenAsync(strom, laenge, teil, abbruch)) return "Übertragung abgebrochen";
        var fehler = !string.Equals(Pruefsumme(teil), sha256, StringComparison.OrdinalIgnoreCase) ? "Prüfsumme passt nicht"
            : !Fassung.Neuer(version, laufendeVersion) ? "Nicht neuer als die laufende Fassung" : null;
        if (fehler is not null)
        {
            File.Delete(teil);
            return fehler;
        }
        lock (_sperre)
        {
            File.Move(teil, Neu, true);
            Schreiben(new Lauf { Version = version, Zustand = "wartet", Regel = regel });
        }
        return null;
    }

    /// <summary>Liest genau so viele Bytes aus dem Strom in die Datei; endet er früher, ist die Datei wieder weg.</summary>
    internal static async Task<bool> EmpfangenAsync(Stream strom, long laenge, string datei, CancellationToken abbruch)
    {
        var rest = laenge;
        await using (FileStream f = new(datei, FileMode.Create, FileAccess.Write))
        {
            var puffer = new byte[65536];
            while (rest > 0)
            {
                var n = await strom.ReadAsync(puffer.AsMemory(0, (int)Math.Min(puffer.Length, rest)), abbruch);
                if (n <= 0) break;
                await f.WriteAsync(puffer.AsMemory(0, n), abbruch);
                rest -= n;
            }
        }
        if (rest > 0) File.Delete(datei);
        return rest == 0;
    }

    /// <summary>
    /// Die angenommene Fassung und wie weit sie ist: "wartet", "spielt ein", "fehlgeschlagen: …";
    /// läuft sie schon, ist der Eintrag erledigt und weg.
    /// </summary>
    public (string Version, string Zustand)? Lesen(string laufendeVersion)
    {
        lock (_sperre)
        {
            if (LaufLesen() is not { } l) return null;
            if (l.Zustand != "spielt ein" || Fassung.Neuer(l.Version, laufendeVersion)) return (l.Version, l.Zustand);
            File.Delete(Statusdatei);
            return null;
        }
    }

    /// <summary>Spielt die wartende Fassung ein, wenn die Regel es jetzt erlaubt und keine Aufnahme läuft.</summary>
    public void Takt(DateTime jetzt)
    {
        lock (_sperre)
        {
            if (LaufLesen() is not { Zustand: "wartet" } lauf || !Erlaubt(lauf.Regel, jetzt) || laeuftEtwas()) return;
            lauf.Zustand = Einspielen(lauf.Version);
            Schreiben(lauf);
        }
    }

    /// <summary>Ein Wartungsfenster gilt an seinen Tagen von bis, auch über Mitternacht; die anderen Regeln sofort.</summary>
    private static bool Erlaubt(Wartung regel, DateTime jetzt) => regel.Art != Updateart.Fenster
        || new Zeitplan { Art = Zeitplanart.Woechentlich, Tage = regel.Tage, Von = regel.Von, Bis = regel.Bis }.Aktiv(jetzt);

    /// <summary>
    /// Unter Windows hält ein Hilfsskript den Dienst an, tauscht die Programmdatei und startet ihn
    /// wieder; läuft die neue nicht an, läuft wieder die alte.
    /// </summary>
    private string Einspielen(string version)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } programm)
            return "fehlgeschlagen: Fernupdate nur für den Windows-Dienst";
        var skript = Path.Combine(ordner, "einspielen.cmd");
        File.WriteAllText(skript, string.Join("\r\n",
            "@echo off",
            // timeout needs a console, which a service has not: PowerShell waits without one.
            "sc stop AltavelAgent >nul & powershell -NoProfile -Command Start-Sleep 5",
            $"copy /y \"{programm}\" \"{programm}.alt\" >nul || goto alt",
            $"copy /y \"{Neu}\" \"{programm}\" >nul || goto alt",
            "sc start AltavelAgent >nul & powershell -NoProfile -Command Start-Sleep 10",
            "sc query AltavelAgent | find \"RUNNING\" >nul && exit /b 0",
            ":alt",
            $"copy /y \"{programm}.alt\" \"{programm}\" >nul",
            $"echo {{\"Version\":\"{version}\",\"Zustand\":\"fehlgeschlagen: Die neue Fassung startete nicht — die alte läuft wieder\"}} > \"{Statusdatei}\"",
            "sc start AltavelAgent >nul"));
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{skript}\"") { UseShellExecute = false, CreateNoWindow = true });
        return "spielt ein";
    }

    private Lauf? LaufLesen()
    {
        try { return File.Exists(Statusdatei) ? JsonSerializer.Deserialize<Lauf>(File.ReadAllText(Statusdatei)) : null; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private void Schreiben(Lauf lauf) => Ablage.Schreiben(Statusdatei, JsonSerializer.Serialize(lauf));

    private sealed class Lauf
    {
        public string Version { get; set; } = "";
        public string Zustand { get; set; } = "";
        public Wartung Regel { get; set; } = new();
    }
}
