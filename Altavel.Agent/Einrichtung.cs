using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Altavel.Kern.Aufzeichnung;

namespace Altavel.Agent;

/// <summary>Was die Befehlszeile oder der Name eines Installers verlangt.</summary>
public sealed record Einrichtung(bool Einrichten, bool Entfernen, bool Still, string? Code, int? Port, (string Adresse, string Code, int Port)? Sammler)
{
    /// <summary>Die Einrichtung aus den Argumenten oder dem Programmnamen; null für den gewöhnlichen Lauf.</summary>
    public static Einrichtung? Lesen(string[] args, string? programm)
    {
        string? Wert(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        // The service starts with --dienst: its ordinary run, whatever the program file is named.
        if (args.Contains("--dienst")) return null;
        var still = args.Contains("--still");
        if (Serverinstaller.Lesen(programm) is { } server)
            return new Einrichtung(true, false, still, server.Code, server.Port, null);
        if (Arbeitsplatzinstaller.Lesen(programm) is { } arbeitsplatz)
            return new Einrichtung(true, false, still, null, null, arbeitsplatz);
        if (!args.Contains("--einrichten") && !args.Contains("--entfernen") && Wert("--koppeln") is null && Wert("--port") is null)
            return null;
        return new Einrichtung(args.Contains("--einrichten"), args.Contains("--entfernen"), still, Wert("--koppeln"),
            int.TryParse(Wert("--port"), out var p) && p is > 0 and < 65536 ? p : null, null);
    }

    /// <summary>Speichert Code, Port und Sammler und richtet unter Windows den Dienst ein oder entfernt ihn. 0 heißt: gelungen.</summary>
    public static int Ausfuehren(Einrichtung e, string ordner)
    {
        Directory.CreateDirectory(ordner);
        if (e.Code is { } code)
        {
            if (Kopplungscode.Normal(code) is null) return Melden(e, "Kein Kopplungscode: " + code, 2);
            new Gegenstellen(ordner).CodeSetzen(code, DateTime.UtcNow);
        }
        var s = Agenteinstellungen.Laden(ordner);
        if (e.Port is { } port) s.Port = port;
        if (e.Sammler is { } sammler) (s.Sammler, s.Sammelcode, s.Sammlerport) = sammler;
        s.Speichern(ordner);
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } programm)
            return Melden(e, e.Einrichten ? "Eingerichtet; den Dienst hier von Hand starten" : "Gespeichert", 0);
        var ergebnis = 0;
        if (e.Entfernen)
        {
            Sc($"stop {Programm.Dienstname}");
            ergebnis = Sc($"delete {Programm.Dienstname}");
        }
        else if (e.Einrichten)
        {
            var pfad = $"binPath= \"\\\"{programm}\\\" --dienst\"";
            ergebnis = Sc($"create {Programm.Dienstname} {pfad} start= auto DisplayName= \"Altavel Aufzeichnung\"");
            // 1073: the service exists already; it is stopped and pointed at this program.
            if (ergebnis == 1073)
            {
                Anhalten();
                ergebnis = Sc($"config {Programm.Dienstname} {pfad}");
            }
            // Interactive users may start and stop it, as the desktop does when it opens and closes.
            if (ergebnis == 0) ergebnis = Sc($"sdset {Programm.Dienstname} D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPWPDTLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)");
            // 1056: it runs already.
            if (ergebnis == 0) ergebnis = Sc($"start {Programm.Dienstname}") is 0 or 1056 ? 0 : 1;
        }
        return Melden(e, ergebnis == 0 ? "Fertig" : "Fehlgeschlagen: " + ergebnis, ergebnis);
    }

    /// <summary>Hält den Dienst an und wartet, bis er steht.</summary>
    [SupportedOSPlatform("windows")]
    private static void Anhalten()
    {
        using var dienst = new ServiceController(Programm.Dienstname);
        if (dienst.Status == ServiceControllerStatus.Stopped) return;
        if (dienst.CanStop) dienst.Stop();
        dienst.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    /// <summary>Ruft sc.exe; gibt dessen Rückgabewert.</summary>
    private static int Sc(string argumente)
    {
        using var p = Process.Start(new ProcessStartInfo("sc.exe", argumente) { UseShellExecute = false, CreateNoWindow = true });
        p?.WaitForExit();
        return p?.ExitCode ?? 1;
    }

    private static int Melden(Einrichtung e, string text, int code)
    {
        if (!e.Still) Console.WriteLine(text);
        return code;
    }
}
