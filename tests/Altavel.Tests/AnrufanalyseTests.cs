using System.Buffers.Binary;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;
using NAudio.Codecs;
using NAudio.Wave;

namespace Altavel.Tests;

[Collection("Umgebung")]
public class AnrufanalyseTests
{
    /// <summary>
    /// Read once and shared by the tests of this class.
    /// </summary>
    private static readonly Dateibericht Beispielbericht = Anrufliste.Lesen(Beispiel.Pfade);

    /// <summary>
    /// A new name under the temp folder on each call, so tests do not share files.
    /// </summary>
    private static string Ordner() => Path.Combine(Path.GetTempPath(), "altavel-" + Guid.NewGuid().ToString("N"));

    /// <summary>Ein Anruf von 10.0.0.1 an 10.0.0.10, zwei Sekunden Ton in beide Richtungen im gegebenen Codec.</summary>
    internal static Dateibericht Anruf(int pt, string rtpmap, Func<int, byte[]> rahmen, bool mitTon = true, string zusatz = "", Func<int, int>? folge = null, double schluss = 104)
    {
        string Sdp(string ip, int port) => $"v=0\r\no=- 1 1 IN IP4 {ip}\r\ns=-\r\nc=IN IP4 {ip}\r\nt=0 0\r\nm=audio {port} RTP/AVP {pt}\r\na=rtpmap:{pt} {rtpmap}\r\n{zusatz}";
        string Nachricht(string kopf, string cseq, string? sdp = null) =>
            $"{kopf}\r\nFrom: <sip:0441112233@10.0.0.1>;tag=1\r\nTo: <sip:0449998877@10.0.0.10>\r\nCall-ID: codec-1\r\nCSeq: {cseq}\r\n"
            + (sdp is null ? "Content-Length: 0\r\n\r\n" : $"Content-Type: application/sdp\r\nContent-Length: {sdp.Length}\r\n\r\n{sdp}");
        var bau = new Mitschnittbau()
            .Udp(100, "10.0.0.1", 5060, "10.0.0.10", 5060, System.Text.Encoding.ASCII.GetBytes(Nachricht("INVITE sip:0449998877@10.0.0.10 SIP/2.0", "1 INVITE", Sdp("10.0.0.1", 4000))))
            .Udp(101, "10.0.0.10", 5060, "10.0.0.1", 5060, System.Text.Encoding.ASCII.GetBytes(Nachricht("SIP/2.0 200 OK", "1 INVITE", Sdp("10.0.0.10", 6000))));
        // 100 packets per direction, 20 ms apart from 101.1 s: two seconds of sound, the last at
        // 103.08 s, before the BYE at 104 s.
        for (var i = 0; mitTon && i < 100; i++)
        {
            foreach (var (von, vp, nach, np, ssrc) in new[] { ("10.0.0.1", 4000, "10.0.0.10", 6000, 1u), ("10.0.0.10", 6000, "10.0.0.1", 4000, 2u) })
            {
                var rtp = new byte[12];
                // 0x80 is RTP version 2 without padding, extension or CSRC; the second byte is the
                // payload type with the marker bit clear.
                rtp[0] = 0x80; rtp[1] = (byte)pt;
                // The cast to ushort keeps the sequence number within 16 bits.
                BinaryPrimitives.WriteUInt16BigEndian(rtp.AsSpan(2), (ushort)(folge?.Invoke(i) ?? i));
                // The timestamp advances 160 per packet: 20 ms at an 8000 Hz clock, which the
                // rtpmap also gives for G722.
                BinaryPrimitives.WriteUInt32BigEndian(rtp.AsSpan(4), (uint)(160 * i));
                BinaryPrimitives.WriteUInt32BigEndian(rtp.AsSpan(8), ssrc);
                bau.Udp(101.1 + 0.02 * i, von, vp, nach, np, [.. rtp, .. rahmen(i)]);
            }
        }
        bau.Udp(schluss, "10.0.0.1", 5060, "10.0.0.10", 5060, System.Text.Encoding.ASCII.GetBytes(Nachricht("BYE sip:0449998877@10.0.0.10 SIP/2.0", "2 BYE")));
        var datei = Ordner() + ".pcap";
        File.WriteAllBytes(datei, bau.Pcap());
        return Anrufliste.Lesen([datei]);
    }

    [Fact]
    public void Anruf_mit_Verlust_zum_Server_gibt_Beine_Streams_Mos_Urteil_und_Befunde()
    {
        var zeile = Beispielbericht.Anrufe[1];

        var a = Anrufanalyse.Erstellen(zeile.Treffer, Beispielbericht.Mitschnitte);

        Assert.Equal(["Kunde", "Nebenstelle 202"], a.Beine.Select(b => b.Titel));
        Assert.Equal(Zuordnung.Messton, a.Beine[1].Zuordnung);
        Assert.Equal(4, a.Streams.Count);
        var kunde = a.Streams[0];
        Assert.Equal(Streamrolle.KundeZumServer, kunde.Rolle);
        Assert.Equal(26, kunde.Verloren);
        Assert.True(kunde.JitterMittelMs > 0);
        Assert.Equal(kunde.Mos, a.Mos);
        Assert.Equal(QualityRating.Poor, a.Bewertung);
        Assert.Equal("Schlecht — Verlust in Schüben (①)", a.Urteil);
        Assert.Contains(a.AlleBefunde, b => b.Schwere == Schwere.Fehler && b.Stream == "①" && b.Zeitpunkte.Count > 0);
        Assert.Equal("Kunde legt auf · normal", a.Schluss);

        // An analysis rebuilt from its stored data must give the same verdict, MOS and summary.
        var neu = Anrufanalyse.AusDaten(a.Treffer, a.Daten!);
        Assert.Equal((a.Urteil, a.Mos, a.Zusammenfassung), (neu.Urteil, neu.Mos, neu.Zusammenfassung));
    }

    [Fact]
    public void Leiter_Taktbild_und_Bericht_des_Anrufs()
    {
        var a = Anrufanalyse.Erstellen(Beispielbericht.Anrufe[1].Treffer, Beispielbericht.Mitschnitte);

        var leiter = Sipleiter.Bauen(a);
        Assert.Equal(13, leiter.Zeilen.Count);
        Assert.Equal(Enumerable.Range(1, 13), leiter.Zeilen.Select(z => z.Nummer));
        Assert.Equal("INVITE", leiter.Zeilen[0].Nachricht.Methode);
        Assert.True(leiter.Zeilen.Zip(leiter.Zeilen.Skip(1)).All(p => p.First.Zeit <= p.Second.Zeit));
        var vergleich = Sipleiter.Vergleich(leiter.Zeilen[0].Nachricht, leiter.Zeilen.First(z => z.Nachricht.Status == "200" && z.Bein == 0).Nachricht);
        Assert.Contains(vergleich, z => z.Angebot.Contains("PCMA"));

        var takt = Taktbild.Bauen(a);
        Assert.Equal(4, takt.Reihen.Count);
        Assert.True(takt.Reihen[0].Felder.Count(f => f.Art == Taktart.Verlust) >= 3);
        Assert.DoesNotContain(takt.Reihen[2].Felder, f => f.Art == Taktart.Verlust);

        // Decoded so that entities in the HTML compare as plain text.
        var html = System.Net.WebUtility.HtmlDecode(Qualitaetsbericht.AlsHtml(a));
        Assert.Contains("Schlecht — Verlust in Schüben (①)", html);
        // German number format with a decimal comma.
        Assert.Contains("8,7 %", html);
    }

    [Fact]
    public void Wav_je_Richtung_und_das_Gespraech_in_Stereo()
    {
        var a = Anrufanalyse.Erstellen(Beispielbericht.Anrufe[0].Treffer, Beispielbericht.Mitschnitte);

        var dateien = a.WavSchreiben(Ordner());

        // One file per stream, four here, plus the stereo conversation.
        Assert.Equal(5, dateien.Count);
        foreach (var s in a.Streams) Assert.Single(dateien, d => Path.GetFileName(d).Contains($"_{s.Nummer}_"));
        using var stereo = new WaveFileReader(Assert.Single(dateien, d => d.Contains("_Gespraech_")));
        Assert.Equal((8000, 2), (stereo.WaveFormat.SampleRate, stereo.WaveFormat.Channels));
        // The sample call lasts 6.18 s.
        Assert.InRange(stereo.TotalTime.TotalSeconds, 6, 6.3);
    }

    [Fact]
    public void G722_spielt_mit_16_kHz_G729_ohne_Decoder_und_ein_Anruf_ohne_Rtp()
    {
        var g722 = new G722Codec();
        var zustand = new G722CodecState(64000, G722Flags.None);
        var b = Anruf(9, "G722/8000", i =>
        {
            // 320 samples at 16 kHz are 20 ms of a 440 Hz tone; counting from i * 320 keeps the
            // phase continuous across packets.
            var ton = Enumerable.Range(0, 320).Select(k => (short)(8000 * Math.Sin((i * 320 + k) * 2 * Math.PI * 440 / 16000))).ToArray();
            var aus = new byte[160];
            // At 64 kbit/s G.722 packs the 320 samples into 160 bytes.
            g722.Encode(zustand, aus, ton, ton.Length);
            return aus;
        });
        var a = Anrufanalyse.Erstellen(b.Anrufe[0].Treffer, b.Mitschnitte);
        var dateien = a.WavSchreiben(Ordner());
        // The two directions plus the stereo file.
        Assert.Equal(3, dateien.Count);
        using (var mono = new WaveFileReader(dateien[0]))
        {
            Assert.Equal((16000, 1), (mono.WaveFormat.SampleRate, mono.WaveFormat.Channels));
            // 100 packets of 20 ms are 2 s.
            Assert.InRange(mono.TotalTime.TotalSeconds, 1.9, 2.2);
        }

        // G729 is not decoded, so neither stream can be played and no file is written.
        b = Anruf(18, "G729/8000", _ => new byte[20]);
        a = Anrufanalyse.Erstellen(b.Anrufe[0].Treffer, b.Mitschnitte);
        Assert.Equal(2, a.Streams.Count);
        Assert.All(a.Streams, s => Assert.False(s.Spielbar));
        Assert.Empty(a.WavSchreiben(Ordner()));

        b = Anruf(8, "PCMA/8000", _ => [], mitTon: false);
        a = Anrufanalyse.Erstellen(b.Anrufe[0].Treffer, b.Mitschnitte);
        Assert.Empty(a.Streams);
        Assert.Contains(a.Befunde, f => f.Titel == "Kein RTP im Mitschnitt");
        Assert.Equal("Ohne Bewertung — keine Auffälligkeiten", a.Urteil);
    }

    [Fact]
    public void Ein_spaetes_Paket_von_vor_dem_Ueberlauf_der_Folgenummer_zaehlt_keinen_Verlust()
    {
        // 65534, 0, 65535, 1: the packet from before the wrap arrives after it.
        var b = Anruf(8, "PCMA/8000", _ => new byte[160], folge: i => (65530 + (i == 5 ? 6 : i == 6 ? 5 : i)) % 65536);

        var a = Anrufanalyse.Erstellen(b.Anrufe[0].Treffer, b.Mitschnitte);

        var s = a.Streams.Single(s => s.Rolle == Streamrolle.KundeZumServer);
        // The late packet is counted as reordered, not lost: 100 expected, none lost, one out of
        // order.
        Assert.Equal((100, 0, 1), (s.Erwartet, s.Verloren, s.Vertauscht));
    }

    [Fact]
    public void Langsame_Dns_Antwort_vor_dem_Invite_gibt_langsamen_Rufaufbau()
    {
        // A DNS query, or with antwort a response with one answer, for the provider's name; typ is
        // the query type.
        byte[] Dns(bool antwort, byte typ) => [0x12, 0x34, (byte)(antwort ? 0x81 : 0x01), 0, 0, 1, 0, (byte)(antwort ? 1 : 0), 0, 0, 0, 0,
            .. "sip.anbieter.test".Split('.').SelectMany(t => new[] { (byte)t.Length }.Concat(System.Text.Encoding.ASCII.GetBytes(t))), 0, 0, typ, 0, 1,
            .. (antwort ? new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 10, 0, 0, 1 } : [])];
        // These lines end in a bare \n, unlike the \r\n in Anruf.
        string Nachricht(string kopf, string von, string an, string callId) =>
            $"{kopf}\nFrom: <sip:{von}>;tag=1\nTo: <sip:{an}>\nCall-ID: {callId}\nCSeq: 1 INVITE\nContent-Length: 0\n\n";
        string Messung(params (double Zeit, bool Antwort, byte Typ)[] dns)
        {
            var bau = new Mitschnittbau()
                .Udp(98.9, "10.0.0.2", 5060, "10.0.0.10", 5060, Nachricht("INVITE sip:0449998877@10.0.0.10 SIP/2.0", "201@10.0.0.2", "0449998877@10.0.0.10", "intern"));
            // Queries go from the server to port 53, answers come back from it.
            foreach (var (zeit, antwort, typ) in dns)
                bau = antwort ? bau.Udp(zeit, "10.0.0.53", 53, "10.0.0.10", 40000, Dns(true, typ)) : bau.Udp(zeit, "10.0.0.10", 40000, "10.0.0.53", 53, Dns(false, typ));
            // The outgoing INVITE at 100.5 s; the time from the first DNS query at 99 s to it is
            // 1500 ms.
            bau.Udp(100.5, "10.0.0.10", 5060, "10.0.0.1", 5060, Nachricht("INVITE sip:0449998877@sip.anbieter.test SIP/2.0", "0441112233@10.0.0.10", "0449998877@sip.anbieter.test", "extern"))
                .Udp(101, "10.0.0.1", 5060, "10.0.0.10", 5060, Nachricht("SIP/2.0 200 OK", "0441112233@10.0.0.10", "0449998877@sip.anbieter.test", "extern"))
                .Udp(101.1, "10.0.0.10", 5060, "10.0.0.2", 5060, Nachricht("SIP/2.0 200 OK", "201@10.0.0.2", "0449998877@10.0.0.10", "intern"));
            var datei = Ordner() + ".pcap";
            File.WriteAllBytes(datei, bau.Pcap());
            var b = Anrufliste.Lesen([datei]);
            var a = Anrufanalyse.Erstellen(Assert.Single(b.Anrufe).Treffer, b.Mitschnitte);
            // Exactly one such finding is allowed.
            return Assert.Single(a.Befunde, f => f.Titel == "Langsamer Rufaufbau").Messung;
        }

        Assert.StartsWith("1.500 ms DNS vor dem INVITE, 1 Abfragen, 0 ohne Antwort", Messung((99, false, 1), (100.48, true, 1)));
        // A query and its answer with the same time stamp count once; before them an AAAA query got no answer.
        Assert.StartsWith("1.500 ms DNS vor dem INVITE, 2 Abfragen, 1 ohne Antwort", Messung((99, false, 28), (100.49, false, 1), (100.49, true, 1)));
    }
}
