using System.Net;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Tests;

public class UebersichtTests
{
    /// <summary>Eine RDAP-Quelle, die das IANA-Verzeichnis und eine Antwort bereithält und zählt, was gefragt wird.</summary>
    private sealed class Rdapquelle : IRdapQuelle
    {
        public List<Uri> Gefragt { get; } = [];

        public Task<string?> HolenAsync(Uri adresse, CancellationToken abbruch)
        {
            // HolenAsync may run on several tasks at once, so the list is locked.
            lock (Gefragt) Gefragt.Add(adresse);
            // Any other address gets null, as an unanswered lookup.
            return Task.FromResult<string?>(adresse.AbsoluteUri switch
            {
                "https://data.iana.org/rdap/ipv4.json" => """{"services":[[["198.51.0.0/16"],["https://rdap.example/"]]]}""",
                "https://rdap.example/ip/198.51.100.7" => """{"startAddress":"198.51.100.0","endAddress":"198.51.100.255","name":"NET-1","entities":[{"roles":["registrant"],"vcardArray":["vcard",[["fn",{},"text","Beispiel Carrier AG"]]]}]}""",
                _ => null,
            });
        }
    }

    private static Anbieterzwischenspeicher Speicher() =>
        Anbieterzwischenspeicher.Laden(Path.Combine(Path.GetTempPath(), $"altavel-{Guid.NewGuid():N}.json"));

    [Fact]
    public void Eigenes_System_in_der_Mitte_der_Anbieter_im_Ring_mit_Anrufen_und_schlechtestem_Urteil()
    {
        var b = Anrufliste.Lesen(Beispiel.Pfade);

        var bild = Uebersicht.Bauen(b, new Netzverzeichnis(Beispiel.Netze), new Anbieterbestimmung([], false, Speicher()));

        Assert.Equal("Telefonieserver", bild.EigenesSystem);
        // An empty proposal is expected when own networks are known.
        Assert.Equal("", bild.Vorschlag);
        var anbieter = Assert.Single(bild.Ziele, z => z.Art == Zielart.Anbieter);
        Assert.Equal("Beispiel-Anbieter", anbieter.Name);
        Assert.Equal(3, anbieter.Anrufe);
        Assert.Equal(1, anbieter.MaessigA);
        // The provider sits in the middle one of the three rings around the own system.
        var platz = Assert.Single(bild.Sitzordnung, s => s.Ziel == anbieter);
        // Ring distance divides the horizontal offset by Streckung before taking the radius.
        var ring = Math.Sqrt(Math.Pow((platz.X - Uebersichtsbild.MitteX) / Uebersichtsbild.Streckung, 2) + Math.Pow(platz.Y - Uebersichtsbild.MitteY, 2));
        // Compared to three decimal places.
        Assert.Equal(Uebersichtsbild.Ringe[1], ring, 3);
        Assert.Contains(bild.Ziele, z => z.Art == Zielart.EigenesNetz && z.Name == "Telefone");

        // Without own networks the overview proposes the capture's server.
        Assert.Equal("10.0.0.10", Uebersicht.Bauen(b, new Netzverzeichnis([]), new Anbieterbestimmung([], false, Speicher())).Vorschlag);
    }

    [Fact]
    public void Rdap_nennt_den_Anbieter_und_der_Zwischenspeicher_beantwortet_die_naechste_Frage()
    {
        var quelle = new Rdapquelle();
        var speicher = Speicher();
        var bestimmung = new Anbieterbestimmung([], true, speicher, quelle);

        var erste = bestimmung.BestimmenAsync("198.51.100.7").Result;
        Assert.Equal(new Anbieterauskunft(Anbieterart.Nachgeschlagen, "Beispiel Carrier AG"), erste);
        // A first lookup asks twice: the IANA directory, then the RDAP server it names.
        Assert.Equal(2, quelle.Gefragt.Count);

        // Another address of the same range comes from the cache, without asking the network.
        var zweite = new Anbieterbestimmung([], true, speicher, quelle).BestimmenAsync("198.51.100.200").Result;
        Assert.Equal("Beispiel Carrier AG", zweite.Name);
        Assert.Equal(2, quelle.Gefragt.Count);
        // A private address is answered at once as internal.
        Assert.Equal(Anbieterauskunft.Intern, bestimmung.Sofort("10.1.2.3"));
        Assert.Equal(Anbieterauskunft.Unbekannt, bestimmung.BestimmenAsync("192.0.2.1").Result);
    }

    [Theory]
    [InlineData("10.1.0.0/16", "10.1.255.255", "10.2.0.0")]
    [InlineData("192.0.2.10", "192.0.2.10", "192.0.2.11")]
    [InlineData("10.20.*", "10.20.3.4", "10.21.0.0")]
    [InlineData("10.0.0.5-20", "10.0.0.20", "10.0.0.21")]
    [InlineData("2001:db8::/32", "2001:db8:ffff::1", "2001:db9::")]
    public void Ip_bereiche_in_jeder_Schreibweise(string muster, string drin, string draussen)
    {
        Assert.True(IpBereich.TryLesen(muster, out var b));
        Assert.True(b.Enthaelt(IPAddress.Parse(drin)));
        Assert.False(b.Enthaelt(IPAddress.Parse(draussen)));
    }

    [Theory]
    [InlineData("10.0.0.0/33")]
    [InlineData("10.0.0.20-5")]
    [InlineData("*")]
    [InlineData("10.1")]
    [InlineData("kein netz")]
    public void Ip_bereich_unlesbar(string muster) => Assert.False(IpBereich.TryLesen(muster, out _));

    [Fact]
    public void Eigene_Nummern_aus_Csv_benennen_die_Nummer_und_finden_den_Anruf()
    {
        var land = Rufnummer.LandVon("CH");
        // Semicolon CSV with a header line, a quoted name, international and national formats, and
        // hyphenated groups.
        var eintraege = Rufnummernverzeichnis.AusCsv("Nummer;Name\n+41 44 555 00 00;Zentrale\n044 555 01 01;\"Kunde Meier\"\n044-555-01-02;Kunde Huber\n", land);
        Assert.Equal(["Zentrale", "Kunde Meier", "Kunde Huber"], eintraege.Select(e => e.Name));
        var verzeichnis = new Rufnummernverzeichnis(eintraege, land);

        Assert.Contains("Zentrale", Rufnummer.AnzeigeMitName("+41445550000", land, verzeichnis));
        // Hyphens between the groups of one number make no range.
        Assert.Contains("Kunde Huber", Rufnummer.AnzeigeMitName("+41445550102", land, verzeichnis));
        var b = Anrufliste.Lesen(Beispiel.Pfade);
        var meier = verzeichnis.NachName("meier").Single();
        // Only the call from Meier's number touches that entry.
        Assert.Equal(["+41445550101"], b.Anrufe.Where(a => Rufnummernuebersicht.Beruehrt(a, meier, verzeichnis)).Select(a => a.Von));
    }
}
