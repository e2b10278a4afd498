using Altavel.Kern.Mitschnitt;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Tests;

/// <summary>Die Pakete sind mit libsrtp geschützt: RFC 3711 (Hauptschlüssel aus B.3) und RFC 7714 (Schlüssel 00…0F, Salz «Quid pro quo»).</summary>
public class SrtpTests
{
    private const string CmSchluessel = "E1F97A0D3E018BE0D64FA32C06DE41390EC675AD498AFEEBB6960B3AABE6";
    private const string CmRtp = "80081234DECAFBADCAFEBABEA49203863A57BF53745D2DEE1F66FDDCFA76E68CD2A6C94931994D96841D3B";
    private const string CmRtcp = "81C90007CAFEBABECBA19BB45F2C1213155329DE52DC0E537E44132AC1142D278000000105C1A039FB9C0F852312";
    private const string GcmSchluessel = "000102030405060708090A0B0C0D0E0F517569642070726F2071756F";
    private const string GcmRtp = "80081234DECAFBADCAFEBABEA1170659CF146A419A52FA0D0CBEABBB81644D9187A567E683C3E04D819D3D23FE3AB42876";
    private const string GcmRtcp = "81C90007CAFEBABE084278D09850011299E324FC20A6AADD8B668CCDC9A09001E5627DCA4C03693371E147DC3E61C0AD80000001";
    private const string Klar = "Altavel SRTP Pruefung";
    private const string RtcpKlar = "81C90007CAFEBABE112233441000000500001234000000500000000000000000";

    private static Sipnachricht Angebot(string adresse, int port, string suite, string schluessel)
    {
        // The inline key is the hex constant as raw bytes in Base64: 60 hex digits give 30 bytes
        // (16 key, 14 salt) for AES_CM, 56 give 28 (16 key, 12 salt) for GCM. "|2^31" is the
        // optional SDES key lifetime.
        var sdp = Sdpinhalt.Lesen($"v=0\r\nc=IN IP4 {adresse}\r\nm=audio {port} RTP/SAVP 8\r\na=crypto:1 {suite} inline:{Convert.ToBase64String(Convert.FromHexString(schluessel))}|2^31\r\n");
        return new Sipnachricht { Quelle = adresse, CallId = "srtp", Status = "200", Sdp = sdp };
    }

    /// <summary>
    /// Two hex digits make one byte, so Laenge is half the string length.
    /// </summary>
    private static Transportpaket Paket(string hex) => new()
    {
        Art = Transport.Udp, Quelle = "10.0.0.1", Quellport = 4000, Ziel = "10.0.0.10", Zielport = 5000,
        Daten = Convert.FromHexString(hex), Laenge = hex.Length / 2,
    };

    [Theory]
    [InlineData("AES_CM_128_HMAC_SHA1_80", CmSchluessel, CmRtp, CmRtcp)]
    [InlineData("AEAD_AES_128_GCM", GcmSchluessel, GcmRtp, GcmRtcp)]
    public void Rtp_und_Rtcp_mit_dem_Schluessel_dessen_Pruefsumme_stimmt(string suite, string schluessel, string rtp, string rtcp)
    {
        var srtp = new Srtpentschluesseler();
        // A second offer of the same sender with a wrong key is tried first.
        srtp.SdpLernen(Angebot("10.0.0.1", 4000, suite, schluessel));
        // Filling the key with 'A' keeps the same even hex length, so the offer decodes to a key
        // of the right size and only the authentication check can reject it.
        srtp.SdpLernen(Angebot("10.0.0.1", 4000, suite, new string('A', schluessel.Length)));

        Assert.True(srtp.IstSrtp(Paket(rtp)));
        var klar = srtp.Rtp(Paket(rtp));
        // Here Nutzlast still holds the 12-byte RTP header; the plaintext starts after it.
        Assert.Equal(Klar, System.Text.Encoding.ASCII.GetString(klar.Nutzlast[12..]));
        // Rtcp returns the whole decrypted packet, header included, or null when the check fails.
        Assert.Equal(RtcpKlar, Convert.ToHexString(srtp.Rtcp(Paket(rtcp))!.Nutzlast));
        Assert.True(srtp.Stand[0xCAFEBABE].Entschluesselt);
        // Only the prefix is compared, and for the GCM case the stored name starts with "AES"
        // although the offered suite name starts with "AEAD".
        Assert.StartsWith("AES", srtp.Stand[0xCAFEBABE].Suite);

        // A tampered packet fails the check: RTP stays as it is, RTCP is dropped.
        var falsch = rtp[..^2] + "00";
        // On a failed check Rtp hands back the packet bytes unchanged, header and tag included.
        Assert.Equal(falsch, Convert.ToHexString(srtp.Rtp(Paket(falsch)).Nutzlast));
        // Overwrites the last five bytes of the RTCP packet.
        Assert.Null(srtp.Rtcp(Paket(rtcp[..^10] + "0000000000")));
    }

    [Fact]
    public void Sdes_Anruf_wird_beim_Lesen_der_Medien_entschluesselt()
    {
        // This offer has no lifetime parameter, and the key ring passed to Medien is empty, so the
        // key can only come from this SDP.
        var sdp = $"v=0\r\no=- 1 1 IN IP4 10.0.0.1\r\ns=-\r\nc=IN IP4 10.0.0.1\r\nt=0 0\r\nm=audio 4000 RTP/SAVP 8\r\na=crypto:1 AES_CM_128_HMAC_SHA1_80 inline:{Convert.ToBase64String(Convert.FromHexString(CmSchluessel))}\r\n";
        // The text is ASCII, so its character count equals the byte count needed for
        // Content-Length.
        var invite = $"INVITE sip:200@10.0.0.10 SIP/2.0\r\nFrom: <sip:100@10.0.0.1>;tag=1\r\nTo: <sip:200@10.0.0.10>\r\nCall-ID: sdes-1\r\nCSeq: 1 INVITE\r\nContent-Type: application/sdp\r\nContent-Length: {sdp.Length}\r\n\r\n{sdp}";
        var bau = new Mitschnittbau()
            .Udp(1, "10.0.0.1", 5060, "10.0.0.10", 5060, System.Text.Encoding.ASCII.GetBytes(invite))
            .Udp(2, "10.0.0.1", 4000, "10.0.0.10", 5000, Convert.FromHexString(CmRtp));
        var datei = Path.Combine(Path.GetTempPath(), $"altavel-{Guid.NewGuid():N}.pcap");
        File.WriteAllBytes(datei, bau.Pcap());

        // Filters by Call-ID, by destination address and by port 5000, the RTP packet's
        // destination.
        var d = Mitschnittleser.Medien(datei, ["sdes-1"], "10.0.0.10", [5000], new Schluesselbund());

        var p = Assert.Single(d.Rtp);
        // Unlike Srtpentschluesseler.Rtp, Medien yields only the payload, without the header.
        Assert.Equal(Klar, System.Text.Encoding.ASCII.GetString(p.Nutzlast!));
        Assert.Equal("AES_CM_128_HMAC_SHA1_80", Mitschnittleser.AlsSipPacket(d.Sip[0], datei).Srtp);
        Assert.True(d.Srtp[0xCAFEBABE].Entschluesselt);
    }

    [Fact]
    public void Dtls_srtp_Schluessel_wie_openssl_sie_exportiert()
    {
        // openssl s_client -dtls1_2 -use_srtp SRTP_AES128_CM_SHA1_80 -keymatexport EXTRACTOR-dtls_srtp -keymatexportlen 60
        const string Exportiert = "1E507AC0F93D4A13F8CC4B7591742BC1AF9115694D3973D3CD74D1455EE80B9F20A760824AB1DAC91621AAD93D62B949DEA7FF3A089CC48CA0E45878";
        var bund = new Schluesselbund();
        bund.KeylogLesen(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Daten", "dtls.keys")), "dtls.keys");
        var dtls = new Dtlssrtp(bund);
        var zerleger = new Zerleger();
        foreach (var r in Paketleser.Lesen(Path.Combine(AppContext.BaseDirectory, "Daten", "dtls.pcap")))
            if (zerleger.Zerlegen(r) is { } t) dtls.Aufnehmen(t, new Srtpentschluesseler());

        var h = Assert.Single(dtls.Handshakes);
        Assert.True(h.Schluessel);
        var (client, server) = Dtlssrtp.Schluessel(h, bund.Keylog(h.ClientRandom!)!, h.Gewaehlt!.Value)!.Value;
        // Exported key material is ordered client key, server key, client salt, server salt: 2 ×
        // 16 + 2 × 14 = 60 bytes, matching -keymatexportlen 60.
        Assert.Equal(Exportiert, Convert.ToHexString([.. client.Schluessel, .. server.Schluessel, .. client.Salz, .. server.Salz]));
    }
}
