/*
 * Runs the agent's service and answers requests from the local user interface. AusfuehrenAsync
 * loads the certificate and the settings and builds the recorder, peer list, update, server side
 * and fetcher, which it shares across its tasks. It then runs the network listener, the optional
 * local channel and a two-second loop side by side until cancelled. BedienenAsync either forwards
 * a request for another machine through the Abholer or acts here, and answers with a status and
 * the machines' states. LiefernAsync, called from the loop, gzips each undelivered call file and
 * sends it to the configured collector, recording the delivered names in the settings.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Altavel.Kern.Aufzeichnung;

namespace Altavel.Agent;

/// <summary>
/// Der Lauf des Dienstes: Aufträge im Takt, der Dienst im Netz für gekoppelte PCs, das Abholen
/// von gekoppelten Servern, der lokale Kanal zur Oberfläche und, als Arbeitsplatz, das
/// Einliefern der Anrufdateien an den Sammler.
/// </summary>
public static class Lauf
{
    /// <summary>
    /// Gives Major.Minor.Build of the assembly, or an empty string when the assembly has no
    /// version.
    /// </summary>
    public static string Version => typeof(Lauf).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "";

    /// <param name="lokal">Den Kanal zur Oberfläche dieses Rechners bedienen.</param>
    public static async Task AusfuehrenAsync(string ordner, bool lokal, Action<string> protokoll, CancellationToken abbruch)
    {
        Directory.CreateDirectory(ordner);
        // One certificate serves the listener, the fetcher and the deliveries, and its fingerprint
        // is handed to Serverseite and Sammelstelle.
        var ausweis = Ausweis.LadenOderAnlegen(ordner);
        var fingerabdruck = Ausweis.Fingerabdruck(ausweis);
        // Settings are read once here. LiefernAsync writes its changes (delivered names, a cleared
        // code) to this same instance and saves it.
        var einstellungen = Agenteinstellungen.Laden(ordner);
        using Aufzeichner auf = new(Path.Combine(ordner, "auftraege.json"));
        var gegen = new Gegenstellen(ordner);
        // Fernupdate receives a callback that reports whether the recorder is currently running
        // something.
        Fernupdate update = new(Path.Combine(ordner, "Update"), () => auf.LaeuftEtwas);
        var seite = new Serverseite(auf, gegen, fingerabdruck, Version)
        {
            Update = update,
            Sammel = new Sammelstelle(Path.Combine(ordner, "Arbeitsplaetze")) { Fingerabdruck = fingerabdruck },
        };
        var abholer = new Abholer(ordner, ausweis) { EigeneFassung = Version, EigeneDatei = Environment.ProcessPath };

        // The listener is started and not awaited, so the other tasks run beside it.
        List<Task> laeufe = [Netz.LauschenAsync(einstellungen.Port, ausweis, seite.VerarbeitenAsync, protokoll, abbruch)];
        // A busy port fails at once: it ends the run before anything else starts.
        if (laeufe[0].IsFaulted) await laeufe[0];
        if (lokal) laeufe.Add(Dienstverbindung.LauschenAsync(a => BedienenAsync(a, auf, seite, abholer, abbruch), protokoll, abbruch));
        // Task.Run is given CancellationToken.None so it cannot cancel the loop before it starts.
        // The loop ends by checking abbruch at the top of each round.
        laeufe.Add(Task.Run(async () =>
        {
            while (!abbruch.IsCancellationRequested)
            {
                auf.Takt();
                update.Takt(DateTime.Now);
                // Only IO and access errors from fetching and delivering are logged, and the loop
                // goes on. Any other exception faults this task and with it WhenAll.
                try
                {
                    await abholer.TaktAsync(abbruch);
                    await LiefernAsync(ordner, ausweis, einstellungen, abbruch);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    protokoll(e.Message);
                }
                // The delay swallows its cancellation, so the loop leaves through the while
                // condition instead of by throwing.
                try { await Task.Delay(2000, abbruch); } catch (OperationCanceledException) { }
            }
        }, CancellationToken.None));
        // Cancellation ends the run quietly. A fault from any task propagates to the caller, where
        // a SocketException stops the host.
        try { await Task.WhenAll(laeufe); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Eine Anfrage der Oberfläche: ohne Rechner an diesen Dienst; Stand, Aufträge und die
    /// Arbeitsplätze eines gekoppelten Rechners gehen weiter an ihn.
    /// </summary>
    public static async Task<Dienstantwort> BedienenAsync(Dienstanfrage a, Aufzeichner auf, Serverseite seite, Abholer abholer, CancellationToken abbruch)
    {
        var antwort = new Dienstantwort { Ok = true };
        // Only these five commands are forwarded when a machine is named. Other commands that
        // carry Rechner, such as Entkoppeln, are handled here against that machine.
        if (a.Rechner is { } rechner && a.Befehl is "Stand" or "Uebernehmen" or "Entfernen" or "Sammelcode" or "ArbeitsplatzEntfernen")
        {
            var fern = await abholer.WeiterleitenAsync(rechner, a, abbruch);
            (antwort.Ok, antwort.Fehler, antwort.Code, antwort.BisUtc) = (fern.Ok, fern.Fehler, fern.Code, fern.BisUtc);
            // For Stand, Uebernehmen and Entfernen the remote status is returned. For the other
            // two, the local status is returned.
            antwort.Stand = a.Befehl is "Stand" or "Uebernehmen" or "Entfernen" ? fern.Stand : seite.Stand();
            antwort.Rechner = abholer.Staende();
            return antwort;
        }
        string? fehler = null;
        switch (a.Befehl)
        {
            case "Stand":
                break;
            // If a guard fails, for example a missing Auftrag, Kennung or Rechner or no Sammel,
            // the request falls through to default and is reported as an unknown command.
            case "Uebernehmen" when a.Auftrag is not null:
                auf.Uebernehmen(a.Auftrag);
                break;
            case "Entfernen" when a.Kennung is not null:
                auf.Entfernen(a.Kennung);
                break;
            case "Koppeln":
                // The code is split 4-4-rest. For example, ABCD1234EFGH becomes ABCD-1234-EFGH.
                if (string.IsNullOrWhiteSpace(a.Adresse) || Kopplungscode.Normal(a.Code) is not { } code) fehler = "Adresse und Kopplungscode angeben";
                // The installer's name carries the code in the form its pattern reads: XXXX-XXXX-XXXX.
                else abholer.KopplungBeginnen(a.Name ?? "", a.Adresse, a.Port, $"{code[..4]}-{code[4..8]}-{code[8..]}", a.Installer);
                break;
            case "KopplungAbbrechen" when a.Rechner is not null:
                abholer.KopplungAbbrechen(a.Rechner);
                break;
            case "Entkoppeln" when a.Rechner is not null:
                await abholer.EntkoppelnAsync(a.Rechner, abbruch);
                break;
            case "Wartung" when a.Rechner is not null && a.Wartung is not null:
                abholer.WartungSetzen(a.Rechner, a.Wartung);
                break;
            case "Aktualisieren" when a.Rechner is not null:
                fehler = await abholer.AktualisierenAsync(a.Rechner, abbruch);
                break;
            case "Abholen" when a.Rechner is not null:
                abholer.SofortFragen(a.Rechner);
                break;
            case "Sammelcode" when seite.Sammel is { } sammel:
                // When CodeSetzen returns null, the answer has no code and no expiry but still
                // counts as success.
                var neu = sammel.CodeSetzen(a.Tage, a.Hoechstens, DateTime.UtcNow);
                (antwort.Code, antwort.BisUtc) = (neu?.Code, neu?.BisUtc);
                break;
            case "ArbeitsplatzEntfernen" when seite.Sammel is { } sammel:
                sammel.Entfernen(a.Kennung);
                break;
            default:
                fehler = "Unbekannter Befehl";
                break;
        }
        antwort.Ok = fehler is null;
        antwort.Fehler = fehler ?? "";
        antwort.Stand = seite.Stand();
        antwort.Rechner = abholer.Staende();
        return antwort;
    }

    /// <summary>Als Arbeitsplatz: jede fertige Anrufdatei aus dem Chrome-Ordner einmal gepackt an den Sammler.</summary>
    public static async Task LiefernAsync(string ordner, X509Certificate2 ausweis, Agenteinstellungen e, CancellationToken abbruch)
    {
        // Only a workstation with both a collector address and a code delivers. Clearing the code
        // after a refusal stops all later deliveries.
        if (e.Sammler is not { } sammler || e.Sammelcode is not { } code) return;
        string? sammlerAusweis = null;
        // Oldest files by write time go first, and names already in Geliefert are skipped, so a
        // file counts as delivered by its name alone.
        foreach (var datei in Chromeablage.Anrufe().Where(f => f.Extension == ".txt" && !e.Geliefert.Contains(f.Name)).OrderBy(f => f.LastWriteTimeUtc))
        {
            // The collector's fingerprint is fetched once per round with an empty request, and
            // only when there is something to deliver. If no fingerprint comes back, the round
            // ends.
            if (sammlerAusweis is null)
            {
                // The proof of the code is bound to the collector's certificate.
                sammlerAusweis = (await Netz.SendenAsync(sammler, e.Sammlerport, ausweis, null, new Netzanfrage(), abbruch: abbruch)).ServerFingerabdruck;
                if (sammlerAusweis is null) return;
            }
            using var gepackt = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed, which
            // flushes its last block before ToArray. FileShare.ReadWrite allows reading a file
            // that another process still has open for writing.
            using (GZipStream gz = new(gepackt, CompressionLevel.Optimal, true))
            await using (FileStream f = new(datei.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                await f.CopyToAsync(gz, abbruch);
            var inhalt = gepackt.ToArray();
            var zuletzt = Chromeablage.Zuletzt();
            // Laenge and Sha256 describe the packed bytes, which are then written as the upload
            // body.
            var ergebnis = await Netz.SendenAsync(sammler, e.Sammlerport, ausweis, sammlerAusweis, new Netzanfrage
            {
                Befehl = "Einliefern",
                Beweis = Kopplungscode.Beweis(code, "arbeitsplatz", sammlerAusweis, Ausweis.Fingerabdruck(ausweis)),
                Name = Environment.MachineName,
                Version = Version,
                Erweiterung = zuletzt?.Geraet,
                ErweiterungZuletzt = zuletzt?.Stand,
                Datei = datei.Name,
                Laenge = inhalt.Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(inhalt)),
            }, abbruch: abbruch, hochladen: s => s.WriteAsync(inhalt, abbruch).AsTask());
            // Any failure ends the round. The file stays undelivered and is tried again in the
            // next round, about two seconds later.
            if (ergebnis.Antwort is not { Ok: true })
            {
                // A refused code stays refused: the workstation delivers again once it is set up anew.
                if (ergebnis.Antwort?.Fehler == "Falscher Kopplungscode") { e.Sammelcode = null; e.Speichern(ordner); }
                return;
            }
            // Because the settings are saved after each file, an interrupted round repeats at most
            // the file that was in flight.
            e.Geliefert.Add(datei.Name);
            e.Speichern(ordner);
        }
    }
}
