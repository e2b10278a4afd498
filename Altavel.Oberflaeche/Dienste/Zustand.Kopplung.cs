/*
 * Couples servers, saves installers and sends commands to the local recording service, including
 * setting it up or removing it with administrator rights. KopplungOeffnen creates a
 * Kopplungsangabe with a new code once the license and server count allow it.
 * ServerInstallerSpeichernAsync copies the agent into the downloads folder and starts the coupling
 * through KopplungStartenAsync. The polling in KopplungPruefen resends the coupling until the
 * server shows up and then closes it. Rechnerliste is replaced from the service's answers.
 */
using System.ComponentModel;
using System.Diagnostics;
using Altavel.Kern;
using Altavel.Kern.Aufzeichnung;

namespace Altavel.Oberflaeche.Dienste;

public sealed partial class Zustand
{
    /// <summary>
    /// Replaced whole by service answers rather than edited in place.
    /// </summary>
    public List<Rechnerstand> Rechnerliste { get; private set; } = [];

    /// <summary>Ab so langer Stille gilt ein Arbeitsplatz als still.</summary>
    public static readonly TimeSpan ArbeitsplatzStill = TimeSpan.FromMinutes(30);

    /// <summary>Die Arbeitsplätze, die an einem Rechner hängen, mit ihrem Sammelcode.</summary>
    public sealed class Arbeitsplatzangabe
    {
        public string Rechner { get; set; } = "";
        public string Adresse { get; set; } = "";
        /// <summary>
        /// Starts at the default port. Only a different port appears in commands and file names.
        /// </summary>
        public int Port { get; set; } = Netz.Port;
        /// <summary>Der Sammelcode für die Kopplung der Arbeitsplätze.</summary>
        public string? Code { get; set; }
        /// <summary>Gültig bis — UTC.</summary>
        public DateTime? BisUtc { get; set; }
        /// <summary>Der gespeicherte Arbeitsplatz-Installer.</summary>
        public string? Installer { get; set; }
    }

    /// <summary>Die offene Kopplung: Name, Adresse, Port und der Code, den der Server mit dem Befehl bekommt.</summary>
    public sealed class Kopplungsangabe
    {
        public string Name { get; set; } = "";
        public string Adresse { get; set; } = "";
        public int Port { get; set; } = Netz.Port;
        public string Code { get; set; } = "";
        /// <summary>Der gespeicherte Server-Installer, falls einer angelegt wurde.</summary>
        public string? Installer { get; set; }
        public bool Laeuft { get; set; }

        /// <summary>
        /// With the default port the command ends at the code. With another port, " --port" and its
        /// number follow.
        /// </summary>
        public string Befehl => $"Altavel.Agent.exe --einrichten --koppeln {Code}{(Port != Netz.Port ? $" --port {Port}" : "")}";
    }

    /// <summary>
    /// Servers still coupling are not counted against the limit.
    /// </summary>
    public int GekoppelteRechner => Rechnerliste.Count(r => !r.Koppelt);

    public void KopplungOeffnen()
    {
        // The license is checked before the count against HoechstensRechner.
        if (!Lizenz.Gueltig)
        {
            Stand(Sprache.T("Ohne Lizenz zeigt Altavel alles am Beispiel-Mitschnitt. Eigene Mitschnitte öffnen und aufzeichnen braucht eine Lizenz."), true);
            return;
        }
        if (GekoppelteRechner >= HoechstensRechner)
        {
            Stand(Sprache.T("Eine Lizenz umfasst bis zu {0} Server", HoechstensRechner), true);
            return;
        }
        Kopplung = new Kopplungsangabe { Code = Kopplungscode.Neu() };
        Melden();
    }

    /// <summary>Schließt die Kopplung; eine noch laufende wird beim Dienst abgebrochen.</summary>
    public void KopplungSchliessen()
    {
        // Only a coupling that was sent and still appears at the service as coupling is cancelled
        // there.
        if (Kopplung is { Laeuft: true } k && KopplungsStand(k) is { Koppelt: true } s)
        {
            // Not awaited: the dialog closes at once.
            _ = DienstFragenAsync(new Dienstanfrage { Befehl = "KopplungAbbrechen", Rechner = s.Rechner.Kennung });
        }
        Kopplung = null;
        Melden();
    }

    /// <summary>Den Server-Installer mit Adresse und Code im Dateinamen in den Download-Ordner legen und die Kopplung starten.</summary>
    public async Task ServerInstallerSpeichernAsync()
    {
        if (Kopplung is not { } k)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(k.Adresse))
        {
            Stand(Sprache.T("Adresse des Servers angeben"), true);
            return;
        }
        if (!File.Exists(AgentExe))
        {
            Stand(Sprache.T("Altavel.Agent.exe fehlt — Altavel neu installieren"), true);
            return;
        }
        var vorgabe = Environment.GetEnvironmentVariable("ALTAVEL_DOWNLOADS");
        // ALTAVEL_DOWNLOADS overrides the user's Downloads folder when it is set and not empty.
        var zielordner = vorgabe is { Length: > 0 } ? vorgabe : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // The file name carries the server name, or the address when no name is given, together
        // with the code and port.
        var ziel = Path.Combine(zielordner, Serverinstaller.Dateiname(k.Name.Length > 0 ? k.Name : k.Adresse, k.Code, k.Port));
        try
        {
            Directory.CreateDirectory(zielordner);
            // Copies on a worker thread and overwrites an installer of the same name.
            await Task.Run(() => File.Copy(AgentExe, ziel, true));
        }
        catch (Exception f) when (f is IOException or UnauthorizedAccessException)
        {
            Stand(Sprache.T("Nicht gespeichert: {0}", f.Message), true);
            return;
        }
        k.Installer = ziel;
        // Starts the coupling with the installer flag set. The next line then replaces its waiting
        // message with the saved file name.
        await KopplungStartenAsync(true);
        Stand(Sprache.T("Server-Installer gespeichert: {0}", Path.GetFileName(ziel)));
    }

    public async Task ServerAktualisierenAsync(Rechnerstand r)
    {
        // True only when the service answered Ok. Failures are already reported by
        // DienstFragenAsync.
        if (await DienstFragenAsync(new Dienstanfrage { Befehl = "Aktualisieren", Rechner = r.Rechner.Kennung }))
        {
            Stand(Sprache.T("«{0}»: neue Fassung wird übertragen — eingespielt, sobald dort nichts aufzeichnet", r.Rechner.Name));
        }
    }

    /// <summary>Den Agenten im Explorer markieren.</summary>
    public void AgentZeigen()
    {
        if (!File.Exists(AgentExe))
        {
            Stand(Sprache.T("Altavel.Agent.exe fehlt — Altavel neu installieren"), true);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + AgentExe + "\"") { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // If Explorer cannot be started, the path is shown in the status line instead.
            Stand(AgentExe);
        }
    }

    public async Task JetztAbholenAsync(Rechnerstand r)
    {
        if (await DienstFragenAsync(new Dienstanfrage { Befehl = "Abholen", Rechner = r.Rechner.Kennung }))
        {
            Stand(Sprache.T("«{0}»: wird gleich abgeholt", r.Rechner.Name));
        }
    }

    public Task DienstEinrichtenAsync() => AlsAdminAsync("--einrichten", Sprache.T("Aufzeichnungsdienst eingerichtet"));

    public Task DienstEntfernenAsync() => AlsAdminAsync("--entfernen", Sprache.T("Aufzeichnungsdienst entfernt"));

    /// <summary>Startet den Agenten mit Administratorrechten und wartet auf sein Ende.</summary>
    private async Task AlsAdminAsync(string argument, string erfolg)
    {
        if (!File.Exists(AgentExe))
        {
            Stand(Sprache.T("Altavel.Agent.exe fehlt — Altavel neu installieren"), true);
            return;
        }
        // Stays true while waiting for elevation and the agent's exit, and is cleared in finally.
        DienstArbeitet = true;
        Stand(Sprache.T("Warte auf die Bestätigung von Windows …"));
        try
        {
            var code = await Task.Run(() =>
            {
                // The runas verb with shell execute brings up the Windows elevation prompt.
                // Declining it throws Win32Exception.
                var start = new ProcessStartInfo(AgentExe, argument)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                using var prozess = Process.Start(start)!;
                prozess.WaitForExit();
                return prozess.ExitCode;
            });
            // Any non-zero exit code is reported with its number, and the service is not queried.
            if (code != 0)
            {
                Stand(Sprache.T("Nicht gelungen (Code {0})", code), true);
                return;
            }
            // The status query follows 1.5 s later, and only after it is the success text shown.
            await Task.Delay(1500);
            await DienstFragenAsync(new Dienstanfrage());
            Stand(erfolg);
        }
        catch (Win32Exception)
        {
            // Reached when the elevation prompt was declined.
            Stand(Sprache.T("Abgebrochen — ohne Bestätigung kein Dienst"), true);
        }
        finally
        {
            DienstArbeitet = false;
            Melden();
        }
    }
}
