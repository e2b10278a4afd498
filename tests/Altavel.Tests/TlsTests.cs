using System.Security.Cryptography;
using Altavel.Kern.Mitschnitt;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Tests;

public class TlsTests
{
    private static string Daten(string name) => Path.Combine(AppContext.BaseDirectory, "Daten", name);

    private static (List<Sipnachricht> Sip, List<Tlsverbindung> Tls) Lesen(string mitschnitt, Schluesselbund bund)
    {
        var tls = new List<Tlsverbindung>();
        // Durchgang also yields entries that are not SIP messages; only those with a Nachricht are
        // kept.
        var sip = Mitschnittleser.Durchgang(Daten(mitschnitt), bund, tls).Where(x => x.Nachricht is not null).Select(x => x.Nachricht!).ToList();
        return (sip, tls);
    }

    [Theory]
    [InlineData("tls12.pcap", "tls12.keys", "TLS 1.2", "AES-128-GCM")]
    [InlineData("tls13.pcap", "tls13.keys", "TLS 1.3", "AES-256-GCM")]
    public void Sip_ueber_Tls_mit_Schluesselprotokoll(string mitschnitt, string keylog, string fassung, string verfahren)
    {
        var bund = new Schluesselbund();
        // KeylogLesen returns how many entries it took from the file.
        Assert.True(bund.KeylogLesen(File.ReadAllText(Daten(keylog)), keylog) > 0);

        var (sip, tls) = Lesen(mitschnitt, bund);

        var n = Assert.Single(sip);
        Assert.Equal("OPTIONS", n.Methode);
        Assert.Equal("tls-call-1", n.CallId);
        Assert.Equal(fassung, n.Verschluesselung);
        var v = Assert.Single(tls);
        Assert.Equal(Tlszustand.Entschluesselt, v.Zustand);
        Assert.Equal(verfahren, v.Verfahren!.Verschluesselung);
        Assert.Equal(("sbc.beispiel.test", keylog, 1), (v.Servername, v.Schluesselquelle, v.Zertifikate.Count));
    }

    [Fact]
    public void Rsa_Schluesseltausch_mit_Serverschluessel_aus_der_Ablage()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "altavel-" + Guid.NewGuid().ToString("N"));
        var ablage = new Schluesselablage();
        var inhalt = File.ReadAllBytes(Daten("server-kennwort.pem"));
        Assert.True(Schluesselbund.BrauchtKennwort(inhalt));
        // A wrong passphrase must throw rather than yield an unusable key.
        Assert.ThrowsAny<CryptographicException>(() => ablage.ServerschluesselAufnehmen("server-kennwort.pem", inhalt, "falsch"));
        ablage.ServerschluesselAufnehmen("server-kennwort.pem", inhalt, "geheim");
        // The folder does not exist yet; Speichern is called with a path inside it.
        ablage.Speichern(Path.Combine(ordner, "schluessel.json"));

        var stand = new Dictionary<string, Schluesselstand>();
        // The key ring is rebuilt from the saved file, so the decryption depends on what Speichern
        // wrote.
        var bund = Schluesselablage.Laden(Path.Combine(ordner, "schluessel.json")).Bauen(stand);
        var (sip, tls) = Lesen("rsa.pcap", bund);

        Assert.Equal("tls-call-1", Assert.Single(sip).CallId);
        var v = Assert.Single(tls);
        Assert.Equal(Tlszustand.Entschluesselt, v.Zustand);
        Assert.Equal(Schluesseltausch.Rsa, v.Verfahren!.Tausch);
        Assert.Equal("server-kennwort.pem", v.Schluesselquelle);
        // The server certificate matches two subdomains but not beispiel.test itself.
        Assert.True(v.Serverzertifikat!.Passt("sbc.beispiel.test") && v.Serverzertifikat.Passt("a.beispiel.test") && !v.Serverzertifikat.Passt("beispiel.test"));
    }

    [Fact]
    public void Falscher_Schluessel_und_Mitschnitt_ohne_Handshake()
    {
        var bund = new Schluesselbund();
        var zeile = File.ReadAllLines(Daten("tls12.keys")).Last(z => z.StartsWith("CLIENT_RANDOM"));
        // Zeroing the last two bytes of the secret keeps the line well formed, so the handshake
        // finds a key but decryption fails.
        bund.KeylogLesen(zeile[..^4] + "0000", "falsch.keys");
        var (sip, tls) = Lesen("tls12.pcap", bund);
        Assert.Empty(sip);
        Assert.Equal(Tlszustand.Fehlgeschlagen, Assert.Single(tls).Zustand);
        // With no key at all the state is SchluesselFehlt rather than Fehlgeschlagen.
        Assert.Equal(Tlszustand.SchluesselFehlt, Assert.Single(Lesen("tls12.pcap", new Schluesselbund()).Tls).Zustand);

        // Without the first nine frames the handshake is missing.
        var pcap = File.ReadAllBytes(Daten("tls12.pcap"));
        // A pcap file starts with a 24-byte global header.
        var o = 24;
        // Each record has a 16-byte header whose captured length sits at offset 8; e.g. a 60-byte
        // frame moves o from 24 to 24 + 16 + 60 = 100.
        for (var i = 0; i < 9; i++) o += 16 + BitConverter.ToInt32(pcap, o + 8);
        var mitten = Path.Combine(Path.GetTempPath(), $"altavel-{Guid.NewGuid():N}.pcap");
        // Keeps the global header and drops the first nine records.
        File.WriteAllBytes(mitten, [.. pcap[..24], .. pcap[o..]]);
        var keylog = new Schluesselbund();
        keylog.KeylogLesen(File.ReadAllText(Daten("tls12.keys")), "tls12.keys");
        Assert.Equal(Tlszustand.Unvollstaendig, Assert.Single(Lesen(mitten, keylog).Tls).Zustand);
    }
}
