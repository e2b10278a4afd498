using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Tests;

[Collection("Umgebung")]
public class AnruflisteTests
{
    /// <summary>
    /// A unique name under the temp folder, so tests do not share files.
    /// </summary>
    private static string Datei(string inhalt, string endung)
    {
        var pfad = Path.Combine(Path.GetTempPath(), $"altavel-{Guid.NewGuid():N}{endung}");
        File.WriteAllText(pfad, inhalt);
        return pfad;
    }

    [Fact]
    public void Beispiel_gibt_je_Anruf_eine_Zeile_mit_Beinen_Nummern_Dauer_und_Urteil()
    {
        var b = Anrufliste.Lesen(Beispiel.Pfade);

        Assert.Equal("10.0.0.10", b.Server);
        Assert.Equal(3, b.Anrufe.Count);
        // The sample calls come in this order: good, with loss, busy.
        var (gut, verlust, besetzt) = (b.Anrufe[0], b.Anrufe[1], b.Anrufe[2]);
        Assert.Equal(("+41445550101", "+41445550000", 2), (gut.Von, gut.An, gut.Beine));
        Assert.Equal(6.18, gut.Dauer, 2);
        Assert.Equal(Urteil.Gut, gut.Urteil);
        Assert.Equal("201", gut.Treffer.AgentName);
        Assert.Equal(4, gut.Streams.Count);
        // A stream to the server loses packets: the worse verdict.
        Assert.Equal(Urteil.Maessig, verlust.Urteil);
        Assert.True(verlust.Mos < gut.Mos);
        Assert.False(besetzt.Angenommen);
        Assert.Equal("486", besetzt.Schlusscode);
        Assert.Equal(Urteil.Unbewertet, besetzt.Urteil);
        // Only the first call is rated good.
        Assert.Equal(1, b.Gut);
    }

    [Fact]
    public void Chrome_Abzug_und_fremde_Datei_neben_dem_Mitschnitt()
    {
        // Six samples over five seconds with no loss and jitter of a few milliseconds, which
        // should rate as good.
        var abzug = Datei("""
            {"PeerConnections":{"1-1":{"url":"https://telefon.example/","stats":{
              "IT01A-kind":{"statsType":"inbound-rtp","startTime":"2025-12-17T09:05:00Z","endTime":"2025-12-17T09:05:05Z","values":"[\"audio\",\"audio\",\"audio\",\"audio\",\"audio\",\"audio\"]"},
              "IT01A-ssrc":{"statsType":"inbound-rtp","startTime":"2025-12-17T09:05:00Z","endTime":"2025-12-17T09:05:05Z","values":"[1234,1234,1234,1234,1234,1234]"},
              "IT01A-packetsReceived":{"statsType":"inbound-rtp","startTime":"2025-12-17T09:05:00Z","endTime":"2025-12-17T09:05:05Z","values":"[50,100,150,200,250,300]"},
              "IT01A-packetsLost":{"statsType":"inbound-rtp","startTime":"2025-12-17T09:05:00Z","endTime":"2025-12-17T09:05:05Z","values":"[0,0,0,0,0,0]"},
              "IT01A-jitter":{"statsType":"inbound-rtp","startTime":"2025-12-17T09:05:00Z","endTime":"2025-12-17T09:05:05Z","values":"[0.002,0.002,0.003,0.002,0.002,0.002]"}}}}}
            """, ".json");
        // A file named .pcap that is not a capture must be skipped, so only the Chrome dump adds a
        // call.
        var fremd = Datei("das ist kein Mitschnitt", ".pcap");

        var b = Anrufliste.Lesen([.. Beispiel.Pfade, abzug, fremd]);

        Assert.Equal(4, b.Anrufe.Count);
        var chrome = Assert.Single(b.Anrufe, a => a.Art == Anrufart.Chromestatistik);
        Assert.Equal(Urteil.Gut, chrome.Urteil);
        Assert.NotNull(chrome.Statistik);
        Assert.Equal(3, b.Anrufe.Count(a => a.Art == Anrufart.Signalisierung));
    }

    [Fact]
    public void Webrtc_Gespraech_aus_Mitschnitten_deren_Namen_sich_nur_in_der_Schreibweise_unterscheiden()
    {
        var beginn = new DateTime(2025, 12, 17, 9, 5, 0);
        var strom = new RtpStream { Source = "192.0.2.5", SourcePort = "50000", Destination = "10.0.0.10", DestinationPort = "3478", File = "Mitschnitt.pcap",
            Webrtc = "WebRTC", Start = beginn, End = beginn.AddSeconds(20) };

        // Both paths differ only in case and count as one capture; only the first is kept.
        var (treffer, mitglieder) = Assert.Single(Webrtcanrufe.Bilden([strom], ["/a/Mitschnitt.pcap", "/b/mitschnitt.PCAP"]));

        Assert.Equal(["/a/Mitschnitt.pcap"], treffer.Mitschnitte);
        Assert.Equal("10.0.0.10", treffer.Server);
    }

    [Fact]
    public void Richtungsverlauf_zeigt_den_Abschnitt_mit_Verlust_und_seinen_Anruf()
    {
        var b = Anrufliste.Lesen(Beispiel.Pfade);

        var v = Richtungsverlauf.Bauen(b.Streams);

        // The course is split into 10-second windows.
        Assert.Equal(TimeSpan.FromSeconds(10), v.Schritt);
        var schlecht = v.Fenster.Where(f => f.Verloren > 0).ToList();
        Assert.NotEmpty(schlecht);
        Assert.All(v.Fenster.Where(f => f.Verloren == 0 && f.Richtungen > 0), f => Assert.Equal(Urteil.Gut, f.Urteil));
        // The first lossy window belongs to the call with loss from the sample.
        Assert.Equal("+41445550102", Richtungsverlauf.AnrufeIn(b, b.Streams, schlecht[0])[0].Von);
    }
}
