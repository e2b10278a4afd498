using System.Buffers.Binary;
using System.Security.Cryptography;
using Altavel.Kern.Mitschnitt;

namespace Altavel.Kern.Verschluesselung;

/// <summary>
/// Entschlüsselt SRTP und SRTCP eines Mitschnitts: die Schlüssel kommen aus dem SDP
/// (a=crypto) oder aus einem DTLS-Handshake. AES-CM mit HMAC-SHA1 (RFC 3711) und AES-GCM
/// (RFC 7714). Passen mehrere Schlüssel zu einem Strom, gewinnt der, dessen Prüfsumme stimmt.
/// Eine Instanz je Datei.
/// </summary>
public sealed class Srtpentschluesseler
{
    /// <summary>Die Schlüssel je Absender, "Adresse:Port", und je Adresse allein (DTLS).</summary>
    private readonly Dictionary<string, List<Srtpangebot>> _angebote = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dtls = new(StringComparer.Ordinal);
    private readonly Dictionary<Srtpangebot, Sitzungsschluessel> _sitzungen = [];
    private readonly Dictionary<uint, Strom> _stroeme = [];

    /// <summary>Der Stand je SSRC.</summary>
    public Dictionary<uint, Srtpstand> Stand { get; } = [];

    /// <summary>Die crypto-Zeilen eines SDP gelten für das, was sein Absender von dort schickt.</summary>
    public void SdpLernen(Sipnachricht n)
    {
        if (n.Sdp is not { } sdp) return;
        List<Srtpangebot> angebote = [.. sdp.Medienattribute.Select(Srtpangebot.Lesen).OfType<Srtpangebot>()];
        if (angebote.Count == 0) return;
        var adresse = sdp.Verbindung.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? n.Quelle;
        Merken($"{adresse}:{sdp.ErsterPort}", angebote);
        Merken(adresse, angebote);
    }

    /// <summary>Ein DTLS-Weg ist gesehen; seine Pakete sind SRTP, auch ehe ein Schlüssel da ist.</summary>
    public void DtlsKennen(string client, int clientport, string server, int serverport)
    {
        _dtls.Add($"{client}:{clientport}");
        _dtls.Add($"{server}:{serverport}");
    }

    /// <summary>Die aus DTLS abgeleiteten Schlüssel: der des Clients für seine Pakete, der des Servers für die anderen.</summary>
    public void DtlsLernen(double zeit, string client, Srtpangebot clientSchluessel, string server, Srtpangebot serverSchluessel)
    {
        Merken(client, [clientSchluessel]);
        Merken(server, [serverSchluessel]);
    }

    private void Merken(string wo, List<Srtpangebot> angebote)
    {
        if (!_angebote.TryGetValue(wo, out var liste)) _angebote[wo] = liste = [];
        foreach (var a in angebote)
        {
            if (!liste.Any(b => b.Suite == a.Suite && b.Schluessel.AsSpan().SequenceEqual(a.Schluessel) && b.Salz.AsSpan().SequenceEqual(a.Salz))) liste.Insert(0, a);
        }
    }

    /// <summary>Gehört das Paket zu einem Strom mit SRTP-Schlüssel oder DTLS?</summary>
    public bool IstSrtp(Transportpaket t)
    {
        string quelle = $"{t.Quelle}:{t.Quellport}", ziel = $"{t.Ziel}:{t.Zielport}";
        return _dtls.Contains(quelle) || _dtls.Contains(ziel) || _angebote.ContainsKey(quelle) || _angebote.ContainsKey(ziel);
    }

    /// <summary>Die entschlüsselte Abschrift eines RTP-Pakets, sonst das Paket selbst.</summary>
    public Transportpaket Rtp(Transportpaket t)
    {
        var p = t.Nutzlast.ToArray();
        if (p.Length < 12) return t;
        var ssrc = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(8));
        var seq = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(2));
        if (!_stroeme.TryGetValue(ssrc, out var strom)) _stroeme[ssrc] = strom = new Strom();
        if (!Stand.TryGetValue(ssrc, out var stand)) Stand[ssrc] = stand = new Srtpstand();
        var roc = strom.Roc(seq);
        foreach (var a in Kandidaten(t, strom.Schluessel))
        {
            if (RtpOeffnen(Sitzung(a), p, ssrc, seq, roc) is not { } klar) continue;
            strom.Schluessel = a;
            strom.Annehmen(seq, roc);
            stand.Entschluesselt = true;
            stand.Suite = a.Kurz;
            return Abschrift(t, klar);
        }
        return t;
    }

    /// <summary>Die entschlüsselte Abschrift eines SRTCP-Pakets; null, wenn es sich nicht öffnen lässt.</summary>
    public Transportpaket? Rtcp(Transportpaket t)
    {
        var p = t.Nutzlast.ToArray();
        if (p.Length < 12) return null;
        var ssrc = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(4));
        var bekannt = _stroeme.TryGetValue(ssrc, out var strom) ? strom.Schluessel : null;
        foreach (var a in Kandidaten(t, bekannt))
        {
            if (RtcpOeffnen(Sitzung(a), p, ssrc) is { } klar) return Abschrift(t, klar);
        }
        return null;
    }

    /// <summary>Erst der Schlüssel, der schon passte, dann die des Absenders, dann alle übrigen.</summary>
    private IEnumerable<Srtpangebot> Kandidaten(Transportpaket t, Srtpangebot? bekannt)
    {
        var alle = (bekannt is null ? [] : new[] { bekannt })
            .Concat(_angebote.TryGetValue($"{t.Quelle}:{t.Quellport}", out var a) ? a : [])
            .Concat(_angebote.TryGetValue(t.Quelle, out var b) ? b : [])
            .Concat(_angebote.Values.SelectMany(l => l));
        return alle.Distinct();
    }

    private static Transportpaket Abschrift(Transportpaket t, byte[] klar) => new()
    {
        Ticks = t.Ticks, Epoche = t.Epoche, Rahmen = t.Rahmen, Art = t.Art, Quelle = t.Quelle, Ziel = t.Ziel,
        Quellport = t.Quellport, Zielport = t.Zielport, Dscp = t.Dscp, Daten = klar, Anfang = 0, Laenge = klar.Length,
    };

    private Sitzungsschluessel Sitzung(Srtpangebot a)
    {
        if (!_sitzungen.TryGetValue(a, out var s)) _sitzungen[a] = s = Sitzungsschluessel.Ableiten(a);
        return s;
    }

    private static byte[]? RtpOeffnen(Sitzungsschluessel s, byte[] p, uint ssrc, ushort seq, uint roc)
    {
        var kopf = 12 + (p[0] & 0x0F) * 4;
        if ((p[0] & 0x10) != 0 && kopf + 4 <= p.Length) kopf += 4 + BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(kopf + 2)) * 4;
        if (kopf + s.Tag > p.Length) return null;
        if (s.Gcm)
        {
            var iv = new byte[12];
            BinaryPrimitives.WriteUInt32BigEndian(iv.AsSpan(2), ssrc);
            BinaryPrimitives.WriteUInt32BigEndian(iv.AsSpan(6), roc);
            BinaryPrimitives.WriteUInt16BigEndian(iv.AsSpan(10), seq);
            return Gcm(s.Rtp, iv, p, kopf, p.Length, p.AsSpan(0, kopf));
        }
        var ende = p.Length - s.Tag;
        var roc4 = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(roc4, roc);
        var mac = HMACSHA1.HashData(s.Rtp.Auth, (byte[])[.. p.AsSpan(0, ende), .. roc4]);
        if (!CryptographicOperations.FixedTimeEquals(mac.AsSpan(0, s.Tag), p.AsSpan(ende))) return null;
        var index = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(index, ((ulong)roc << 16) | seq);
        return Ctr(s.Rtp, ssrc, index.AsSpan(2), p, kopf, ende);
    }

    private static byte[]? RtcpOeffnen(Sitzungsschluessel s, byte[] p, uint ssrc)
    {
        // With AES-CM the tag follows E and index; with GCM, E and index stand at the end.
        var ende = p.Length - s.RtcpTag - 4;
        if (ende < 8) return null;
        var eIndex = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(s.Gcm ? p.Length - 4 : ende));
        var verschluesselt = (eIndex & 0x8000_0000) != 0;
        var index = eIndex & 0x7FFF_FFFF;
        if (s.Gcm)
        {
            // RFC 7714: E and index go into the associated data.
            var tagEnde = p.Length - 4;
            var iv = new byte[12];
            BinaryPrimitives.WriteUInt32BigEndian(iv.AsSpan(2), ssrc);
            BinaryPrimitives.WriteUInt32BigEndian(iv.AsSpan(8), index);
            if (!verschluesselt) return null;
            var klar = Gcm(s.Rtcp, iv, p, 8, tagEnde, [.. p.AsSpan(0, 8), .. p.AsSpan(tagEnde, 4)]);
            return klar;
        }
        var mac = HMACSHA1.HashData(s.Rtcp.Auth, p.AsSpan(0, ende + 4));
        if (!CryptographicOperations.FixedTimeEquals(mac.AsSpan(0, s.RtcpTag), p.AsSpan(ende + 4))) return null;
        if (!verschluesselt) return p[..ende];
        var idx = new byte[6];
        BinaryPrimitives.WriteUInt32BigEndian(idx.AsSpan(2), index);
        return Ctr(s.Rtcp, ssrc, idx, p, 8, ende);
    }

    /// <summary>AES im Zählermodus ab von bis bis; IV = Salz XOR (SSRC, Index) nach RFC 3711.</summary>
    private static byte[] Ctr(Schluesselsatz k, uint ssrc, ReadOnlySpan<byte> index48, byte[] p, int von, int bis)
    {
        var iv = new byte[16];
        k.Salz.CopyTo(iv, 0);
        for (var i = 0; i < 4; i++) iv[4 + i] ^= (byte)(ssrc >> (24 - 8 * i));
        for (var i = 0; i < 6; i++) iv[8 + i] ^= index48[i];
        var klar = p[..bis];
        var strom = Schluesselstrom(k.Aes, iv, bis - von);
        for (var i = von; i < bis; i++) klar[i] ^= strom[i - von];
        return klar;
    }

    private static byte[]? Gcm(Schluesselsatz k, byte[] iv, byte[] p, int von, int bis, ReadOnlySpan<byte> aad)
    {
        for (var i = 0; i < 12; i++) iv[i] ^= k.Salz[i];
        if (bis - von < 16) return null;
        var klar = p[..(bis - 16)];
        try
        {
            using var gcm = new AesGcm(k.Schluessel, 16);
            gcm.Decrypt(iv, p.AsSpan(von, bis - von - 16), p.AsSpan(bis - 16, 16), klar.AsSpan(von), aad);
        }
        catch (CryptographicException)
        {
            return null;
        }
        return klar;
    }

    /// <summary>Der Schlüsselstrom des Zählermodus: AES-ECB über IV, IV+1, …</summary>
    private static byte[] Schluesselstrom(Aes aes, byte[] iv, int laenge)
    {
        var bloecke = (laenge + 15) / 16;
        var zaehler = new byte[bloecke * 16];
        for (var b = 0; b < bloecke; b++)
        {
            iv.CopyTo(zaehler, b * 16);
            BinaryPrimitives.WriteUInt16BigEndian(zaehler.AsSpan(b * 16 + 14), (ushort)b);
        }
        return aes.EncryptEcb(zaehler, PaddingMode.None);
    }

    /// <summary>Die Sitzungsschlüssel eines Hauptschlüssels, je für RTP und RTCP.</summary>
    private sealed class Sitzungsschluessel
    {
        public required Schluesselsatz Rtp, Rtcp;
        public required int Tag, RtcpTag;
        public bool Gcm;

        /// <summary>Die Schlüsselableitung von RFC 3711 4.3 (Ableitungsrate 0), für GCM mit 12 Byte Salz.</summary>
        public static Sitzungsschluessel Ableiten(Srtpangebot a)
        {
            var (schluessel, salz, tag, rtcpTag, auth) = Srtpangebot.Masse(a.Suite)!.Value;
            using var haupt = Aes.Create();
            haupt.Key = a.Schluessel;
            byte[] Teil(int label, int laenge)
            {
                var x = new byte[16];
                a.Salz.CopyTo(x, 0);
                x[7] ^= (byte)label;
                return Schluesselstrom(haupt, x, laenge)[..laenge];
            }
            Schluesselsatz Satz(int basis) => new(Teil(basis, schluessel), Teil(basis + 1, auth), Teil(basis + 2, salz));
            return new Sitzungsschluessel { Rtp = Satz(0), Rtcp = Satz(3), Tag = tag, RtcpTag = rtcpTag, Gcm = auth == 0 };
        }
    }

    /// <summary>Verschlüsselungsschlüssel, Prüfschlüssel und Salz einer Richtung.</summary>
    private sealed class Schluesselsatz(byte[] schluessel, byte[] auth, byte[] salz)
    {
        public byte[] Schluessel { get; } = schluessel;
        public byte[] Auth { get; } = auth;
        public byte[] Salz { get; } = salz;
        public Aes Aes { get; } = Erstellen(schluessel);

        private static Aes Erstellen(byte[] schluessel)
        {
            var aes = Aes.Create();
            aes.Key = schluessel;
            return aes;
        }
    }

    /// <summary>Ein Strom: sein Schlüssel und der Stand des Überlaufzählers (RFC 3711, Anhang A).</summary>
    private sealed class Strom
    {
        public Srtpangebot? Schluessel;
        private uint _roc;
        private int _hoechste = -1;

        /// <summary>Der geschätzte Überlaufzähler für diese Folgenummer.</summary>
        public uint Roc(ushort seq)
        {
            if (_hoechste < 0) return _roc;
            if (_hoechste < 32768) return seq - _hoechste > 32768 && _roc > 0 ? _roc - 1 : _roc;
            return _hoechste - 32768 > seq ? _roc + 1 : _roc;
        }

        public void Annehmen(ushort seq, uint roc)
        {
            if (_hoechste < 0 || roc > _roc || (roc == _roc && seq > _hoechste))
            {
                _roc = roc;
                _hoechste = seq;
            }
        }
    }
}
