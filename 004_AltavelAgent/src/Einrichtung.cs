using System.Diagnostics;
using Altavel.Kern.Aufzeichnung;

namespace Altavel.Agent;

/// <summary>Was die Befehlszeile oder der Name eines Installers verlangt.</summary>
public sealed record Einrichtung(bool Einrichten, bool Entfernen, bool Still, string? Code, int? Port, (string Adresse, string Code, int Port)? Sammler)
{
    /// <summary>Die Einrichtung aus den Argumenten oder dem Programmnamen; null für den gewöhnlichen Lauf.</summary>
    public static Einrichtung? Lesen(string[] args, string? programm)
    {
        string? Wert(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        bool still = args.Contains("--still");
        if (Serverinstaller.Lesen(programm) is { } server)
            return new Einrichtung(true, false, still, server.Code, server.Port, null);
        if (Arbeitsplatzinstaller.Lesen(programm) is { } arbeitsplatz)
            return new Einrichtung(true, false, still, null, null, arbeitsplatz);
        if (!args.Contains("--einrichten") && !args.Contains("--entfernen") && Wert("--koppeln") is null && Wert("--port") is null)
            return null;
        return new Einrichtung(args.Contains("--einrichten"), args.Contains("--entfernen"), still, Wert("--koppeln"),
            int.TryParse(Wert("--port"), out int p) && p is > 0 and < 65536 ? p : null, null);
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
        Agenteinstellungen s = Agenteinstellungen.Laden(ordner);
        if (e.Port is { } port) s.Port = port;
        if (e.Sammler is { } sammler) (s.Sammler, s.Sammelcode, s.Sammlerport) = sammler;
        s.Speichern(ordner);
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } programm)
            return Melden(e, e.Einrichten ? "Eingerichtet; den Dienst hier von Hand starten" : "Gespeichert", 0);
        int ergebnis = 0;
        if (e.Entfernen)
        {
            Sc($"stop {Programm.Dienstname}");
            ergebnis = Sc($"delete {Programm.Dienstname}");
        }
        else if (e.Einrichten)
        {
            // 1073: den Dienst gibt es schon; 1056: er läuft schon.
            ergebnis = Sc($"create {Programm.Dienstname} binPath= \"{programm}\" start= auto DisplayName= \"Altavel Aufzeichnung\"");
            if (ergebnis is 0 or 1073) ergebnis = Sc($"start {Programm.Dienstname}") is 0 or 1056 ? 0 : 1;
        }
        return Melden(e, ergebnis == 0 ? "Fertig" : "Fehlgeschlagen: " + ergebnis, ergebnis);
    }

    /// <summary>Ruft sc.exe; gibt dessen Rückgabewert.</summary>
    private static int Sc(string argumente)
    {
        using Process? p = Process.Start(new ProcessStartInfo("sc.exe", argumente) { UseShellExecute = false, CreateNoWindow = true });
        p?.WaitForExit();
        return p?.ExitCode ?? 1;
    }

    private static int Melden(Einrichtung e, string text, int code)
    {
        if (!e.Still) Console.WriteLine(text);
        return code;
    }
}
