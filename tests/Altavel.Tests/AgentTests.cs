/*
 * Runs the agent service for real in test folders and checks it from the outside: through the
 * desktop's status object, through the service channel and through its setup step. Warten polls a
 * condition until a deadline, and Starten sets up a service folder with a free port and then runs
 * it on a background task until its token is cancelled. One test couples an agent with a server,
 * one builds an installer name that carries code and port, and two check that missing or failing
 * services end quickly.
 */
using System.Diagnostics;
using Altavel.Agent;
using Altavel.Kern.Aufzeichnung;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Tests;

/// <summary>
/// Tests in the same xUnit collection do not run in parallel, so these tests do not run at the same
/// time as the others in it.
/// </summary>
[Collection("Umgebung")]
public class AgentTests
{
    /// <summary>
    /// Polls every 100 ms until the limit, then checks once more, so a condition that turns true at
    /// the very end still passes.
    /// </summary>
    internal static async Task Warten(Func<bool> bedingung, int sekunden = 20)
    {
        var uhr = Stopwatch.StartNew();
        while (!bedingung() && uhr.Elapsed.TotalSeconds < sekunden) await Task.Delay(100);
        Assert.True(bedingung(), "Zeit abgelaufen");
    }

    /// <summary>Richtet einen Dienst in seinem Ordner ein, wie es die Befehlszeile tut, und lässt ihn laufen.</summary>
    internal static (Task Lauf, int Port) Starten(string ordner, bool lokal, CancellationToken ende, params string[] args)
    {
        // The given arguments come first, then a fresh port and --still; setup must return 0
        // before the run starts.
        var port = AufzeichnungTests.FreierPort();
        Assert.Equal(0, Einrichtung.Ausfuehren(Einrichtung.Lesen([.. args, "--port", port.ToString(), "--still"], null)!, ordner));
        return (Task.Run(() => Lauf.AusfuehrenAsync(ordner, lokal, _ => { }, ende)), port);
    }

    [Fact]
    public async Task Zustand_sieht_den_Dienst_seine_Auftraege_und_koppelt_einen_Server()
    {
        var ordner = Umgebung.Einrichten();
        using var ende = new CancellationTokenSource();
        var (lauf, _) = Starten(Path.Combine(ordner, "Agent"), true, ende.Token);
        var code = Kopplungscode.Neu();
        // Both services share one token, so the single Cancel below stops both runs.
        var (server, serverPort) = Starten(Path.Combine(ordner, "Server"), false, ende.Token, "--einrichten", "--koppeln", code);

        var fenster = new Testfenster();
        var z = new Zustand(fenster, fenster);
        z.Zeigen(Seite.Aufzeichnung);
        await Warten(() => z.Dienst is not null);
        Assert.Equal("0.9.0", z.Dienst!.Version);

        // Without a licence the mask makes no job; the agent takes it through its channel, and answers
        // within the desktop's wait for a local agent although dumpcap needs longer to start.
        z.AuftragNeu();
        Assert.Null(z.Bearbeitet);
        Assert.True(z.StandzeileWarnung);
        var nord = new Auftrag
        {
            Name = "Nord", Netzkarte = "lo", Umfang = Umfang.NurSip, Ordner = Path.Combine(ordner, "Aufnahmen"),
            Zeitplan = new Zeitplan { Art = Zeitplanart.Einmal, EinmalBis = DateTime.Now.AddMinutes(5) },
        };
        // The job goes straight to the agent, and Single also asserts that exactly one status
        // entry carries its Kennung.
        var antwort = await Dienstverbindung.SendenAsync(new Dienstanfrage { Befehl = "Uebernehmen", Auftrag = nord }, 1500);
        Assert.True(antwort!.Ok && antwort.Stand!.Staende.Single(s => s.Kennung == nord.Kennung).Laeuft);
        await Warten(() => z.Dienst?.Auftraege.Any(a => a.Name == "Nord") == true);

        antwort = await Dienstverbindung.SendenAsync(new Dienstanfrage { Befehl = "Koppeln", Name = "Box", Adresse = "127.0.0.1", Port = serverPort, Code = code }, 6000);
        Assert.True(antwort!.Ok);
        // Coupling is done once an entry no longer couples, has a fingerprint and reports the
        // server's version.
        await Warten(() => z.Rechnerliste.Any(r => !r.Koppelt && r.Rechner.Fingerabdruck.Length > 0 && r.Stand?.Version == "0.9.0"));

        z.Zeigen(Seite.Dateien);
        ende.Cancel();
        // Awaiting both runs passes on any exception either one threw while stopping.
        await Task.WhenAll(lauf, server);
    }

    [Fact]
    public async Task Ohne_Dienst_kommt_nach_der_Wartezeit_nichts()
    {
        var uhr = Stopwatch.StartNew();
        // With no service listening, the call gives null after its 500 ms wait; the 3000 ms bound
        // leaves slack.
        Assert.Null(await Dienstverbindung.SendenAsync(new Dienstanfrage(), 500));
        Assert.InRange(uhr.ElapsedMilliseconds, 0, 3000);
    }

    [Fact]
    public async Task Der_angebotene_Serverinstaller_traegt_Code_und_Port_im_Namen()
    {
        var ordner = AufzeichnungTests.Ordner();
        using var ausweis = Ausweis.LadenOderAnlegen(ordner);
        using var auf = new Aufzeichner(Path.Combine(ordner, "auftraege.json"));
        var seite = new Serverseite(auf, new Gegenstellen(ordner), Ausweis.Fingerabdruck(ausweis), "0.9.0");
        var abholer = new Abholer(ordner, ausweis) { EigeneDatei = Environment.ProcessPath, InstallerPort = 0 };
        var code = Kopplungscode.Neu();
        // The code is sent with spaces instead of dashes; the check below expects the server to
        // store its Normal form.
        var koppeln = new Dienstanfrage { Befehl = "Koppeln", Name = "Box", Adresse = "127.0.0.1", Port = 5000, Code = code.Replace("-", " "), Installer = true };
        var datei = Assert.Single((await Lauf.BedienenAsync(koppeln, auf, seite, abholer, default)).Rechner!).InstallerDatei!;
        var server = AufzeichnungTests.Ordner();

        // The installer name with a copy suffix " (2)" must still yield settings.
        var e = Einrichtung.Lesen([], "/opt/" + datei.Replace(".exe", " (2).exe"));

        Assert.Equal(0, Einrichtung.Ausfuehren(e! with { Still = true }, server));
        Assert.Equal(Kopplungscode.Normal(code), new Gegenstellen(server).Code(DateTime.UtcNow)!.Code);
        Assert.Equal(5000, Agenteinstellungen.Laden(server).Port);
        // A file name without code and port gives no settings.
        Assert.Null(Einrichtung.Lesen([], "/opt/Altavel.Agent.exe"));
        // The service starts the same file with --dienst: its ordinary run.
        Assert.Null(Einrichtung.Lesen(["--dienst"], "/opt/" + datei));
        abholer.KopplungAbbrechen(abholer.Staende()[0].Rechner.Kennung);
    }

    [Fact]
    public async Task Ein_belegter_Port_beendet_den_Dienst_sofort()
    {
        // Port 0 lets the system pick a free port, which this listener then holds.
        var belegt = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        belegt.Start();
        var ordner = AufzeichnungTests.Ordner();
        Einrichtung.Ausfuehren(Einrichtung.Lesen(["--port", ((System.Net.IPEndPoint)belegt.LocalEndpoint).Port.ToString(), "--still"], null)!, ordner);
        using var ende = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var uhr = Stopwatch.StartNew();

        await Assert.ThrowsAsync<System.Net.Sockets.SocketException>(() => Lauf.AusfuehrenAsync(ordner, false, _ => { }, ende.Token));

        // Well under the 10 s token, so the exception comes from the taken port and not from
        // cancellation.
        Assert.InRange(uhr.Elapsed.TotalSeconds, 0, 5);
        belegt.Stop();
    }
}
