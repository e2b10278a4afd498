using System.Diagnostics;
using Altavel.Agent;
using Altavel.Kern.Aufzeichnung;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Tests;

[Collection("Umgebung")]
public class AgentTests
{
    internal static async Task Warten(Func<bool> bedingung, int sekunden = 20)
    {
        var uhr = Stopwatch.StartNew();
        while (!bedingung() && uhr.Elapsed.TotalSeconds < sekunden) await Task.Delay(100);
        Assert.True(bedingung(), "Zeit abgelaufen");
    }

    /// <summary>Richtet einen Dienst in seinem Ordner ein, wie es die Befehlszeile tut, und lässt ihn laufen.</summary>
    internal static (Task Lauf, int Port) Starten(string ordner, bool lokal, CancellationToken ende, params string[] args)
    {
        int port = AufzeichnungTests.FreierPort();
        Assert.Equal(0, Einrichtung.Ausfuehren(Einrichtung.Lesen([.. args, "--port", port.ToString(), "--still"], null)!, ordner));
        return (Task.Run(() => Lauf.AusfuehrenAsync(ordner, lokal, _ => { }, ende)), port);
    }

    [Fact]
    public async Task Zustand_sieht_den_Dienst_seine_Auftraege_und_koppelt_einen_Server()
    {
        string ordner = Umgebung.Einrichten();
        using var ende = new CancellationTokenSource();
        var (lauf, _) = Starten(Path.Combine(ordner, "Agent"), true, ende.Token);
        string code = Kopplungscode.Neu();
        var (server, serverPort) = Starten(Path.Combine(ordner, "Server"), false, ende.Token, "--einrichten", "--koppeln", code);

        var fenster = new Testfenster();
        var z = new Zustand(fenster, fenster);
        z.Zeigen(Seite.Aufzeichnung);
        await Warten(() => z.Dienst is not null);
        Assert.Equal("0.9.0", z.Dienst!.Version);

        // Ohne Lizenz legt die Maske keinen Auftrag an; der Dienst nimmt ihn über seinen Kanal.
        z.AuftragNeu();
        Assert.Null(z.Bearbeitet);
        Assert.True(z.StandzeileWarnung);
        var antwort = await Dienstverbindung.SendenAsync(new Dienstanfrage { Befehl = "Uebernehmen", Auftrag = new Auftrag { Name = "Nord", Ein = false } }, 6000);
        Assert.True(antwort!.Ok);
        await Warten(() => z.Dienst?.Auftraege.Any(a => a.Name == "Nord") == true);

        antwort = await Dienstverbindung.SendenAsync(new Dienstanfrage { Befehl = "Koppeln", Name = "Box", Adresse = "127.0.0.1", Port = serverPort, Code = code }, 6000);
        Assert.True(antwort!.Ok);
        await Warten(() => z.Rechnerliste.Any(r => !r.Koppelt && r.Rechner.Fingerabdruck.Length > 0 && r.Stand?.Version == "0.9.0"));

        z.Zeigen(Seite.Dateien);
        ende.Cancel();
        await Task.WhenAll(lauf, server);
    }

    [Fact]
    public async Task Ohne_Dienst_kommt_nach_der_Wartezeit_nichts()
    {
        var uhr = Stopwatch.StartNew();
        Assert.Null(await Dienstverbindung.SendenAsync(new Dienstanfrage(), 500));
        Assert.InRange(uhr.ElapsedMilliseconds, 0, 3000);
    }

    [Fact]
    public void Der_Name_des_Serverinstallers_traegt_Code_und_Port()
    {
        string ordner = AufzeichnungTests.Ordner();
        string code = Kopplungscode.Neu();
        var e = Einrichtung.Lesen([], $"/opt/Altavel-Server-Box-{code}-p5000 (2).exe");

        Assert.Equal(0, Einrichtung.Ausfuehren(e! with { Still = true }, ordner));
        Assert.Equal(Kopplungscode.Normal(code), new Gegenstellen(ordner).Code(DateTime.UtcNow)!.Code);
        Assert.Equal(5000, Agenteinstellungen.Laden(ordner).Port);
        Assert.Null(Einrichtung.Lesen([], "/opt/Altavel.Agent.exe"));
    }
}
