using System.IO.Compression;
using System.Text;
using Altavel.Kern.Mitschnitt;

namespace Altavel.Tests;

public class MitschnittTests
{
    private const string Invite = """
        INVITE sip:+41445550000@10.0.0.10 SIP/2.0
        Via: SIP/2.0/UDP 203.0.113.5:5060;branch=z9hG4bK1
        f: "Kunde" <sip:+41445550101@203.0.113.5>;tag=a
        t: <sip:+41445550000@10.0.0.10>
        i: abc@203.0.113.5
        CSeq: 1 INVITE
        User-Agent: Test
        c: application/sdp
        l: 114

        v=0
        o=- 1 1 IN IP4 203.0.113.5
        s=-
        c=IN IP4 203.0.113.5
        t=0 0
        m=audio 20000 RTP/AVP 8
        a=rtpmap:8 PCMA/8000

        """;

    private static string Datei(byte[] inhalt, string endung)
    {
        var pfad = Path.Combine(Path.GetTempPath(), $"altavel-{Guid.NewGuid():N}{endung}");
        File.WriteAllBytes(pfad, inhalt);
        return pfad;
    }

    [Fact]
    public void Paketleser_liest_pcap_und_pcapng_samt_Geheimnisblock_vor_dem_naechsten_Rahmen()
    {
        var bau = new Mitschnittbau()
            .Udp(1765962000.25, "10.0.0.1", 1000, "10.0.0.2", 2000, [1, 2, 3])
            .Geheimnis(0x544C534B, "CLIENT_RANDOM aa bb\n")
            .Udp(1765962001.5, "10.0.0.2", 2000, "10.0.0.1", 1000, [4, 5]);

        var pcap = Paketleser.Lesen(Datei(bau.Pcap(), ".pcap")).ToList();
        Assert.Equal([1, 2], pcap.Select(r => r.Nummer));
        Assert.All(pcap, r => Assert.Equal(1, r.Linktyp));
        Assert.Equal(1765962000.25, pcap[0].Epoche, 6);
        Assert.Equal(14 + 20 + 8 + 3, pcap[0].Daten.Length);

        var ereignisse = new List<string>();
        foreach (var r in Paketleser.Lesen(Datei(bau.Pcapng(), ".pcapng"), (art, inhalt) => ereignisse.Add($"{art:X8}:{Encoding.ASCII.GetString(inhalt).Trim()}")))
            ereignisse.Add($"Rahmen {r.Nummer} {r.Epoche:0.00}");
        Assert.Equal(["Rahmen 1 1765962000.25", "544C534B:CLIENT_RANDOM aa bb", "Rahmen 2 1765962001.50"], ereignisse);
    }

    [Fact]
    public void Sip_ueber_Udp_und_ueber_zerteilte_Tcp_Segmente_wird_zur_Nachricht_mit_Sdp()
    {
        var text = Encoding.UTF8.GetBytes(Invite.Replace("\n", "\r\n"));
        var bau = new Mitschnittbau()
            .Udp(1, "203.0.113.5", 5060, "10.0.0.10", 5060, text)
            .Tcp(2, "203.0.113.5", 40000, "10.0.0.10", 5060, 100, text[..50])
            .Tcp(3, "203.0.113.5", 40000, "10.0.0.10", 5060, 150, text[50..]);

        var n = Mitschnittleser.SipNachrichten(Datei(bau.Pcap(), ".pcap"));

        Assert.Equal(2, n.Count);
        Assert.All(n, x =>
        {
            Assert.Equal("INVITE", x.Methode);
            Assert.Equal("abc@203.0.113.5", x.CallId);
            Assert.Equal("+41445550101", x.VonNutzer);
            Assert.Equal("sip:+41445550000@10.0.0.10", x.AnAdresse);
            Assert.Equal("IN IP4 203.0.113.5", x.Sdp!.Verbindung);
            Assert.Equal(20000, x.Sdp.ErsterPort);
            Assert.Equal(["rtpmap:8 PCMA/8000"], x.Sdp.Medienattribute);
        });
        Assert.Equal(3, n[1].Rahmen);
    }

    [Fact]
    public void Sip_ueber_Websocket_gepackt_mit_Verweisen_auf_fruehere_Nachrichten()
    {
        var strom = new List<byte>(Encoding.ASCII.GetBytes("GET /sip HTTP/1.1\r\nHost: 10.0.0.10\r\nUpgrade: websocket\r\nSec-WebSocket-Extensions: permessage-deflate\r\n\r\n"));
        using var gepackt = new MemoryStream();
        using var packer = new DeflateStream(gepackt, CompressionLevel.Optimal, true);
        foreach (var cseq in new[] { 1, 2 })
        {
            // One packer for both messages: the second refers back to the text of the first.
            var vorher = (int)gepackt.Length;
            packer.Write(Encoding.UTF8.GetBytes(Invite.Replace("\n", "\r\n").Replace("CSeq: 1", $"CSeq: {cseq}")));
            packer.Flush();
            var teil = gepackt.ToArray()[vorher..^4];
            strom.AddRange([0xC1, 126, (byte)(teil.Length >> 8), (byte)teil.Length, .. teil]);
        }
        var bau = new Mitschnittbau().Tcp(1, "203.0.113.5", 40000, "10.0.0.10", 8080, 100, [.. strom]);

        var n = Mitschnittleser.SipNachrichten(Datei(bau.Pcap(), ".pcap"));

        Assert.Equal(["1 INVITE", "2 INVITE"], n.Select(x => x.CSeq));
        Assert.All(n, x => Assert.True(x.Websocket));
    }

    [Fact]
    public void Gzip_abgeschnittener_Schluss_und_fremde_Nutzlast()
    {
        var bau = new Mitschnittbau()
            .Udp(1, "10.0.0.1", 5060, "10.0.0.2", 5060, "OPTIONS sip:x@10.0.0.2 SIP/2.0\nCall-ID: 1\nCSeq: 1 OPTIONS\nContent-Length: 0\n\n")
            .Udp(2, "10.0.0.1", 5060, "10.0.0.2", 5060, "GET / HTTP/1.1\nHost: x\n\n");
        var pcap = bau.Pcap();
        using var gepackt = new MemoryStream();
        using (var gz = new GZipStream(gepackt, CompressionLevel.Fastest, true)) gz.Write(pcap);

        var aus = Mitschnittleser.SipNachrichten(Datei(gepackt.ToArray(), ".pcap.gz"));
        Assert.Equal(["OPTIONS"], aus.Select(x => x.Methode));

        // The last record is cut off mid-write: the first frame remains.
        Assert.Single(Paketleser.Lesen(Datei(pcap[..^10], ".pcap")));
        Assert.Throws<InvalidDataException>(() => Paketleser.Lesen(Datei(Encoding.ASCII.GetBytes("kein Mitschnitt"), ".pcap")).ToList());
    }
}
