using System.Net.Http;
using System.Security.Cryptography;
using Altavel.Agent;
using Altavel.Kern.Aufzeichnung;

namespace Altavel.Tests;

[Collection("Umgebung")]
public class ArbeitsplatzTests
{
    [Fact]
    public async Task Arbeitsplatz_liefert_Anrufe_ein_bis_er_ausgetragen_wird()
    {
        var ordner = Umgebung.Einrichten();
        string serverOrdner = Path.Combine(ordner, "Server"), pcOrdner = Path.Combine(ordner, "Pc"), apOrdner = Path.Combine(ordner, "Ap");
        var serverAusweis = Ausweis.LadenOderAnlegen(Directory.CreateDirectory(serverOrdner).FullName);
        var gegen = new Gegenstellen(serverOrdner);
        using var auf = new Aufzeichner(Path.Combine(serverOrdner, "auftraege.json"));
        var sammel = new Sammelstelle(Path.Combine(serverOrdner, "Arbeitsplaetze")) { Fingerabdruck = Ausweis.Fingerabdruck(serverAusweis) };
        var seite = new Serverseite(auf, gegen, sammel.Fingerabdruck, "0.9.0") { Sammel = sammel };
        var port = AufzeichnungTests.FreierPort();
        using var ende = new CancellationTokenSource();
        var lauscher = Netz.LauschenAsync(port, serverAusweis, seite.VerarbeitenAsync, _ => { }, ende.Token);

        // The PC pairs and issues a group code for two seats.
        var pc = new Abholer(Directory.CreateDirectory(pcOrdner).FullName, Ausweis.LadenOderAnlegen(pcOrdner));
        var kopplung = Kopplungscode.Neu();
        gegen.CodeSetzen(kopplung, DateTime.UtcNow);
        pc.KopplungBeginnen("Sammler", "127.0.0.1", port, kopplung);
        await pc.TaktAsync(CancellationToken.None);
        var r = Assert.Single(pc.Rechner);
        var code = await pc.WeiterleitenAsync(r.Kennung, new Dienstanfrage { Befehl = "Sammelcode", Tage = 7, Hoechstens = 2 });
        Assert.True(code.Ok && code.Code is not null && code.BisUtc > DateTime.UtcNow.AddDays(6));
        // Opening the workstations box reads the code and leaves it as it is.
        Assert.Equal(code.Code, (await pc.WeiterleitenAsync(r.Kennung, new Dienstanfrage { Befehl = "Sammelcode", Tage = 0 })).Code);

        // A wrong code is refused and counted once: the workstation stops until it is set up anew.
        var fremd = new Agenteinstellungen { Sammler = "127.0.0.1", Sammlerport = port, Sammelcode = Kopplungscode.Neu() };
        var chrome = Directory.CreateDirectory(Environment.GetEnvironmentVariable("ALTAVEL_CHROME_ABLAGE")!).FullName;
        File.WriteAllText(Path.Combine(chrome, "chrome_20261213-090000.txt"), "{\"PeerConnections\":{}}");
        File.WriteAllText(Path.Combine(chrome, "chrome_20261213-091000.txt"), "{\"PeerConnections\":{}}");
        File.WriteAllText(Path.Combine(chrome, "chrome_20261213-092000.teil"), "laeuft noch");
        File.WriteAllText(Path.Combine(chrome, "zuletzt-1.txt"), "1.4.2");
        var fremdAusweis = Ausweis.LadenOderAnlegen(Directory.CreateDirectory(Path.Combine(ordner, "Fremd")).FullName);
        for (var i = 0; i < 2; i++) await Lauf.LiefernAsync(Path.Combine(ordner, "Fremd"), fremdAusweis, fremd, CancellationToken.None);
        Assert.Empty(fremd.Geliefert);
        Assert.Null(fremd.Sammelcode);
        Assert.Equal(1, sammel.Code(DateTime.UtcNow)!.Fehlversuche);

        var ap = new Agenteinstellungen { Sammler = "127.0.0.1", Sammlerport = port, Sammelcode = code.Code };
        var apAusweis = Ausweis.LadenOderAnlegen(Directory.CreateDirectory(apOrdner).FullName);
        await Lauf.LiefernAsync(apOrdner, apAusweis, ap, CancellationToken.None);
        Assert.Equal(2, ap.Geliefert.Count);
        var platz = Assert.Single(seite.Stand().Arbeitsplaetze);
        Assert.Equal((2, 2, "1.4.2"), (platz.Anrufe, platz.AnrufeHeute, platz.Erweiterung));
        Assert.Equal(1, sammel.Code(DateTime.UtcNow)!.Rest);

        // The PC fetches the workstations' calls like a recording.
        await pc.RechnerAbholenAsync(r, CancellationToken.None);
        var geholt = Directory.GetFiles(pc.EingangVon(r, sammel.Auftrag));
        Assert.Equal(2, geholt.Length);
        Assert.All(geholt, f => Assert.StartsWith($"chrome_{platz.Kurz}_", Path.GetFileName(f)));

        // While the list of workstations cannot be read, a delivery fails and the list keeps its figures.
        File.WriteAllText(Path.Combine(chrome, "chrome_20261213-092500.txt"), "{}");
        using (File.Open(Path.Combine(serverOrdner, "Arbeitsplaetze", "arbeitsplaetze.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            await Lauf.LiefernAsync(apOrdner, apAusweis, ap, CancellationToken.None);
        Assert.Equal((2, 1), (Assert.Single(seite.Stand().Arbeitsplaetze).Anrufe, sammel.Code(DateTime.UtcNow)!.Rest));

        // Removed: the next file no longer arrives.
        Assert.True((await pc.WeiterleitenAsync(r.Kennung, new Dienstanfrage { Befehl = "ArbeitsplatzEntfernen", Kennung = platz.Fingerabdruck })).Ok);
        File.WriteAllText(Path.Combine(chrome, "chrome_20261213-093000.txt"), "{}");
        await Lauf.LiefernAsync(apOrdner, apAusweis, ap, CancellationToken.None);
        Assert.Equal(2, ap.Geliefert.Count);
        Assert.Empty(seite.Stand().Arbeitsplaetze);
        ende.Cancel();
        await lauscher;
    }

    [Fact]
    public void Arbeitsplatzinstaller_nur_fuer_Namen_und_IPv4()
    {
        var code = Kopplungscode.Neu();
        Assert.Equal($"Altavel-Arbeitsplatz-sbc01.firma.local-{code}-p5000.exe", Arbeitsplatzinstaller.Dateiname("sbc01.firma.local", code, 5000));
        Assert.Equal(("10.0.0.10", code, Netz.Port), Arbeitsplatzinstaller.Lesen(Arbeitsplatzinstaller.Dateiname("10.0.0.10", code, Netz.Port)));
        Assert.Null(Arbeitsplatzinstaller.Dateiname("fe80::1", code, Netz.Port));
    }

    private static async Task<(Fernupdate Update, string? Fehler)> Annehmen(byte[] inhalt, long laenge, string sha, string version, Func<bool> laeuftEtwas)
    {
        var update = new Fernupdate(AufzeichnungTests.Ordner(), laeuftEtwas);
        var fehler = await update.AnnehmenAsync(new MemoryStream(inhalt), laenge, version, sha, new Wartung(), "0.9.0", CancellationToken.None);
        return (update, fehler);
    }

    [Fact]
    public async Task Fernupdate_nimmt_nur_eine_neuere_vollstaendige_Fassung_und_wartet_auf_die_Aufnahme()
    {
        byte[] neu = [1, 2, 3, 4, 5];
        var sha = Convert.ToHexString(SHA256.HashData(neu));
        var aufnahme = true;

        var (update, fehler) = await Annehmen(neu, neu.Length, sha, "0.9.1", () => aufnahme);
        Assert.Null(fehler);
        update.Takt(DateTime.Now);
        Assert.Equal(("0.9.1", "wartet"), update.Lesen("0.9.0"));

        Assert.Equal("Übertragung abgebrochen", (await Annehmen(neu, 9, sha, "0.9.1", () => false)).Fehler);
        Assert.Equal("Falsche Länge", (await Annehmen(neu, 0, sha, "0.9.1", () => false)).Fehler);
        Assert.Equal("Prüfsumme passt nicht", (await Annehmen(neu, neu.Length, new string('0', 64), "0.9.1", () => false)).Fehler);
        Assert.Equal("Nicht neuer als die laufende Fassung", (await Annehmen(neu, neu.Length, sha, "0.8.9", () => false)).Fehler);

        // Once the new version runs, its entry is done.
        var ordner = AufzeichnungTests.Ordner();
        File.WriteAllText(Path.Combine(ordner, "update.json"), "{\"Version\":\"0.9.1\",\"Zustand\":\"spielt ein\"}");
        update = new Fernupdate(ordner, () => false);
        Assert.Equal(("0.9.1", "spielt ein"), update.Lesen("0.9.0"));
        Assert.Null(update.Lesen("0.9.1"));
        Assert.False(File.Exists(Path.Combine(ordner, "update.json")));
    }

    [Fact]
    public async Task Installerangebot_liefert_seine_Datei_mit_der_genannten_Pruefsumme()
    {
        var datei = Path.Combine(AufzeichnungTests.Ordner(), "Altavel.Agent.exe");
        File.WriteAllBytes(datei, RandomNumberGenerator.GetBytes(100_000));
        var code = Kopplungscode.Neu();
        using var angebot = new Installerangebot(datei, Serverinstaller.Dateiname("Box", code, Netz.Port), code, 0, TimeSpan.FromMinutes(1));
        using var http = new HttpClient();

        var geholt = await http.GetByteArrayAsync($"http://127.0.0.1:{angebot.LauschPort}{angebot.Pfad}");

        Assert.Contains(code, angebot.Pfad);
        Assert.Equal(angebot.Sha256, Convert.ToHexString(SHA256.HashData(geholt)));
        Assert.Equal(File.ReadAllBytes(datei), geholt);
        var fehlt = await http.GetAsync($"http://127.0.0.1:{angebot.LauschPort}/anderes.exe");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, fehlt.StatusCode);
    }
}
