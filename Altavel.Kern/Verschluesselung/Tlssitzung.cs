using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Altavel.Kern.Verschluesselung;

/// <summary>
/// Eine TLS-Verbindung im Mitschnitt, beide Richtungen: setzt Records und Handshake-Nachrichten
/// zusammen, füllt die <see cref="Tlsverbindung"/> und entschlüsselt TLS 1.0 bis 1.3 mit den
/// Geheimnissen des Keylogs, mit einem RSA-Serverschlüssel oder über eine wiederaufgenommene
/// Sitzung. Heraus kommen die entschlüsselten Anwendungsdaten.
/// </summary>
public sealed class Tlssitzung
{
    private readonly Schluesselbund _bund;
    /// <summary>
    /// Master secrets stored under "ticket:" or "id:" plus the hex ticket or session ID, so a later
    /// connection using this dictionary can resume.
    /// </summary>
    private readonly Dictionary<string, byte[]> _speicher;
    private readonly Richtung _client = new(), _server = new();
    private readonly List<byte> _verlauf = [];
    private byte[]? _clientRandom, _serverRandom, _meister;
    private byte[] _sitzung = [], _ticket = [];
    private bool _tls13, _ems, _etm;

    public Tlssitzung(Tlsverbindung info, Schluesselbund bund, Dictionary<string, byte[]> sitzungsspeicher)
    {
        Info = info;
        _bund = bund;
        _speicher = sitzungsspeicher;
    }

    public Tlsverbindung Info { get; }

    /// <summary>Beginnt hier ein TLS-Record (Inhaltsart 20 bis 23, Fassung 3.x)?</summary>
    public static bool IstTls(ReadOnlySpan<byte> daten) => daten.Length >= 5 && daten[0] is >= 20 and <= 23 && daten[1] == 3 && daten[2] <= 4;

    /// <summary>Nimmt Bytes einer Richtung auf; gibt die entschlüsselten Anwendungsdaten.</summary>
    public IEnumerable<byte[]> Aufnehmen(bool vomClient, byte[] daten, double zeit)
    {
        var r = vomClient ? _client : _server;
        r.Puffer.AddRange(daten);
        Info.Bytes += daten.Length;
        Info.Ende = Math.Max(Info.Ende, zeit);
        List<byte[]> heraus = [];
        while (r.Puffer.Count >= 5)
        {
            byte[] kopf = [.. r.Puffer.GetRange(0, 5)];
            int laenge = BinaryPrimitives.ReadUInt16BigEndian(kopf.AsSpan(3));
            // Anything longer than 16384 + 2048 = 18432 bytes cannot be a TLS record.
            if (!IstTls(kopf) || laenge > (1 << 14) + 2048)
            {
                // No record any more: the rest of this direction cannot be read.
                Info.Fehler++;
                r.Puffer.Clear();
                break;
            }
            // An incomplete record stays in the buffer untouched until the next call.
            if (r.Puffer.Count < 5 + laenge) break;
            byte[] inhalt = [.. r.Puffer.GetRange(5, laenge)];
            r.Puffer.RemoveRange(0, 5 + laenge);
            Record(vomClient, r, kopf, inhalt, zeit, heraus);
        }
        // A list, not an iterator, so every complete record is processed during the call even if
        // the result is never enumerated.
        return heraus;
    }

    private void Record(bool vomClient, Richtung r, byte[] kopf, byte[] inhalt, double zeit, List<byte[]> heraus)
    {
        var art = kopf[0];
        if (art == 20)
        {
            // ChangeCipherSpec: from here on the negotiated key of this direction applies.
            if (!_tls13) Umschalten(vomClient, r);
            return;
        }
        if (r.Chiffre is not null)
        {
            // art is passed by reference because in TLS 1.3 the real content type sits inside the
            // ciphertext.
            var klar = Entschluesseln(r, kopf, inhalt, ref art);
            if (klar is null)
            {
                Info.Fehler++;
                // Still recorded, with -1 in place of the description, which cannot be read.
                if (art == 21) Info.Alarm = new Tlsalarm(-1, false, !vomClient, zeit);
                return;
            }
            inhalt = klar;
        }
        else if (art == 23 || (art == 21 && r.Verschluesselt))
        {
            // Encrypted, but without a key.
            if (art == 21) Info.Alarm = new Tlsalarm(-1, false, !vomClient, zeit);
            return;
        }

        switch (art)
        {
            case 21 when inhalt.Length >= 2:
                Info.Alarm = new Tlsalarm(inhalt[1], inhalt[0] == 2, !vomClient, zeit);
                break;
            case 22:
                // A handshake message can span records and one record can hold several, hence the
                // separate buffer.
                r.Handshake.AddRange(inhalt);
                while (r.Handshake.Count >= 4)
                {
                    var l = (r.Handshake[1] << 16) | (r.Handshake[2] << 8) | r.Handshake[3];
                    if (r.Handshake.Count < 4 + l) break;
                    byte[] nachricht = [.. r.Handshake.GetRange(0, 4 + l)];
                    r.Handshake.RemoveRange(0, 4 + l);
                    Handshake(vomClient, r, nachricht);
                }
                break;
            case 23:
                Info.Entschluesselt = true;
                heraus.Add(inhalt);
                break;
        }
    }

    private void Handshake(bool vomClient, Richtung r, byte[] n)
    {
        ReadOnlySpan<byte> k = n.AsSpan(4);
        var typ = n[0];
        // The transcript of the messages up to ClientKeyExchange is needed by the Extended Master Secret.
        if (typ != 4 && !_tls13) _verlauf.AddRange(n);
        switch (typ)
        {
            // Two version bytes and 32 random bytes come first, so the session ID length sits at
            // offset 34.
            case 1 when k.Length >= 35:
                Info.ClientHelloGesehen = true;
                _clientRandom = k.Slice(2, 32).ToArray();
                _sitzung = k.Slice(35, Math.Min(k[34], k.Length - 35)).ToArray();
                Erweiterungen(k, 34 + 1 + k[34], true);
                break;
            // 38 bytes is the shortest ServerHello: version, random, empty session ID, two-byte
            // suite, compression byte.
            case 2 when k.Length >= 38:
                ServerHello(k);
                break;
            case 11:
                Zertifikate(k);
                break;
            case 16 when vomClient && !_tls13:
                ClientKeyExchange(k);
                break;
            // Four bytes of lifetime and two of ticket length precede the ticket, hence at least 6
            // bytes.
            case 4 when !vomClient && !_tls13 && k.Length >= 6:
            {
                // NewSessionTicket (TLS 1.2): lifetime, then the ticket.
                int l = BinaryPrimitives.ReadUInt16BigEndian(k[4..]);
                if (_meister is not null && 6 + l <= k.Length) _speicher["ticket:" + Convert.ToHexString(k.Slice(6, l))] = _meister;
                break;
            }
            case 20 when _tls13:
                // After the Finished the traffic key of this direction applies.
                Tls13Schluessel(r, vomClient ? Keylog()?.ClientVerkehr : Keylog()?.ServerVerkehr);
                break;
            case 24 when _tls13 && r.Geheimnis is { } alt:
            {
                // KeyUpdate: the next traffic key of this direction.
                var hash = Info.Verfahren!.Hash;
                Tls13Schluessel(r, Tlsableitung.ExpandLabel(hash, alt, "traffic upd", alt.Length));
                break;
            }
        }
    }

    private void ServerHello(ReadOnlySpan<byte> k)
    {
        Info.ServerHelloGesehen = true;
        Info.Version = BinaryPrimitives.ReadUInt16BigEndian(k);
        _serverRandom = k.Slice(2, 32).ToArray();
        int sid = k[34];
        if (35 + sid + 3 > k.Length) return;
        var sitzung = k.Slice(35, sid).ToArray();
        Info.Verfahren = Tlsverfahren.Von(BinaryPrimitives.ReadUInt16BigEndian(k[(35 + sid)..]));
        // Must run before _tls13 is read, because supported_versions sets it.
        Erweiterungen(k, 35 + sid + 3, false);
        if (_tls13)
        {
            Info.Version = 0x0304;
            var e = Keylog();
            // Messages after the ServerHello are already encrypted, so both directions switch
            // here.
            Tls13Schluessel(_client, e?.ClientHandshake);
            Tls13Schluessel(_server, e?.ServerHandshake);
            return;
        }
        // The same session ID as in the ClientHello: the session is resumed.
        if (sitzung.Length > 0 && sitzung.AsSpan().SequenceEqual(_sitzung))
        {
            Info.Wiederaufnahme = true;
            // Keylog first, then the offered ticket, then the cached session ID; if all miss,
            // _meister stays null.
            _meister = Keylog()?.Master
                ?? (_ticket.Length > 0 && _speicher.TryGetValue("ticket:" + Convert.ToHexString(_ticket), out var t) ? t : null)
                ?? (_speicher.TryGetValue("id:" + Convert.ToHexString(sitzung), out var m) ? m : null);
        }
        // The server's ID replaces the client's, so ClientKeyExchange caches the master under the
        // ID in use.
        _sitzung = sitzung;
    }

    /// <summary>Liest die Erweiterungen ab o: SNI, supported_versions, EMS, EtM, Ticket, PSK.</summary>
    private void Erweiterungen(ReadOnlySpan<byte> k, int o, bool client)
    {
        // In a ClientHello the cipher suites and compression methods still lie between the session
        // ID and the extensions.
        if (client)
        {
            if (o + 2 > k.Length) return;
            o += 2 + BinaryPrimitives.ReadUInt16BigEndian(k[o..]); // Cipher Suites
            if (o + 1 > k.Length) return;
            o += 1 + k[o]; // compression
        }
        if (o + 2 > k.Length) return;
        // Clamped to the message, so an overstated length cannot read past it.
        var ende = Math.Min(k.Length, o + 2 + BinaryPrimitives.ReadUInt16BigEndian(k[o..]));
        o += 2;
        while (o + 4 <= ende)
        {
            int typ = BinaryPrimitives.ReadUInt16BigEndian(k[o..]);
            int l = BinaryPrimitives.ReadUInt16BigEndian(k[(o + 2)..]);
            if (o + 4 + l > ende) break;
            var w = k.Slice(o + 4, l);
            switch (typ)
            {
                // List length, type byte and name length take 5 bytes before the first name; only
                // that name is read.
                case 0 when client && w.Length >= 5:
                    Info.Servername = System.Text.Encoding.ASCII.GetString(w.Slice(5, Math.Min(BinaryPrimitives.ReadUInt16BigEndian(w[3..]), w.Length - 5)));
                    break;
                // Encrypt-then-MAC and Extended Master Secret count only when the server echoes
                // them.
                case 22: if (!client) _etm = true; break;
                case 23: if (!client) _ems = true; break;
                case 35 when client: _ticket = w.ToArray(); break;
                case 41 when !client: Info.Wiederaufnahme = true; break;
                case 43 when !client && w.Length >= 2: _tls13 = BinaryPrimitives.ReadUInt16BigEndian(w) == 0x0304; break;
            }
            o += 4 + l;
        }
    }

    private void Zertifikate(ReadOnlySpan<byte> k)
    {
        var o = 0;
        if (_tls13)
        {
            if (k.Length < 1) return;
            // TLS 1.3 puts a request context with a one-byte length before the list.
            o = 1 + k[0]; // request context
        }
        if (o + 3 > k.Length) return;
        var ende = Math.Min(k.Length, o + 3 + ((k[o] << 16) | (k[o + 1] << 8) | k[o + 2]));
        o += 3;
        Info.Zertifikate.Clear();
        while (o + 3 <= ende)
        {
            var l = (k[o] << 16) | (k[o + 1] << 8) | k[o + 2];
            if (o + 3 + l > ende) break;
            if (Zertifikatsangabe.Lesen(k.Slice(o + 3, l).ToArray()) is { } z) Info.Zertifikate.Add(z);
            o += 3 + l;
            // In TLS 1.3 every entry is followed by its own extensions with a two-byte length.
            if (_tls13 && o + 2 <= ende) o += 2 + BinaryPrimitives.ReadUInt16BigEndian(k[o..]);
        }
    }

    /// <summary>RSA-Schlüsseltausch: das Pre-Master-Secret mit dem Serverschlüssel öffnen.</summary>
    private void ClientKeyExchange(ReadOnlySpan<byte> k)
    {
        if (Keylog()?.Master is { } m)
        {
            _meister = m;
        }
        else if (Info.Verfahren?.Tausch == Schluesseltausch.Rsa && Info.Serverzertifikat?.Modul is { } modul
            && _bund.Serverschluessel(modul) is { } schluessel && _clientRandom is not null && _serverRandom is not null)
        {
            // From TLS 1.0 on the length stands before the encrypted secret.
            var geheim = Info.Version >= 0x0301 && k.Length >= 2 ? k[2..] : k;
            byte[] pms;
            try
            {
                // The key object belongs to the Schluesselbund, not this session, so its RSA
                // instance is used only under its lock.
                lock (schluessel.Sperre) pms = schluessel.Rsa.Decrypt(geheim.ToArray(), RSAEncryptionPadding.Pkcs1);
            }
            catch (CryptographicException)
            {
                // This return also skips caching the session ID below.
                Info.Fehler++;
                return;
            }
            // _verlauf already holds this ClientKeyExchange, since Handshake appends before
            // dispatching.
            _meister = _ems
                ? Prf(pms, "extended master secret", Tlsableitung.Hash(Info.Verfahren.Hash, [.. _verlauf]), 48)
                : Prf(pms, "master secret", [.. _clientRandom, .. _serverRandom], 48);
            Info.Schluesselquelle = schluessel.Quelle;
        }
        // Also runs with a keylog master, so a later connection offering this session ID resumes
        // without its own key.
        if (_meister is not null && _sitzung.Length > 0) _speicher["id:" + Convert.ToHexString(_sitzung)] = _meister;
    }

    /// <summary>TLS 1.0 bis 1.2: Schlüsselblock ableiten und die Richtung umschalten.</summary>
    private void Umschalten(bool vomClient, Richtung r)
    {
        // Set even without keys, so later alerts of this direction are known to be encrypted.
        r.Verschluesselt = true;
        r.Folge = 0;
        // A last attempt when neither ServerHello nor ClientKeyExchange supplied the master.
        _meister ??= Keylog()?.Master;
        if (_meister is null || _clientRandom is null || _serverRandom is null || Info.Verfahren is not { Entschluesselbar: true } v) return;
        if (Info.Schluesselquelle.Length == 0) Info.Schluesselquelle = Keylog()?.Quelle ?? "";
        int mac = v.Aead ? 0 : v.Maclaenge, schl = v.Schluessellaenge, iv = v.IvLaenge;
        // Order: client MAC, server MAC, client key, server key, client IV, server IV. With MAC
        // 20, key 16, IV 16 that is 104 bytes, and the server key starts at 2 × 20 + 16 = 56.
        var block = Prf(_meister, "key expansion", [.. _serverRandom, .. _clientRandom], 2 * (mac + schl + iv));
        var o = vomClient ? 0 : 1;
        r.Mac = block.AsSpan(o * mac, mac).ToArray();
        r.Schluessel = block.AsSpan(2 * mac + o * schl, schl).ToArray();
        r.Iv = block.AsSpan(2 * mac + 2 * schl + o * iv, iv).ToArray();
        r.Chiffre = v.Chiffre;
        r.Etm = _etm;
    }

    /// <summary>TLS 1.3: Schlüssel und IV aus einem Verkehrsgeheimnis.</summary>
    private void Tls13Schluessel(Richtung r, byte[]? geheimnis)
    {
        r.Verschluesselt = true;
        r.Folge = 0;
        if (geheimnis is null || Info.Verfahren is not { Entschluesselbar: true } v) return;
        if (Info.Schluesselquelle.Length == 0) Info.Schluesselquelle = Keylog()?.Quelle ?? "";
        r.Geheimnis = geheimnis;
        r.Schluessel = Tlsableitung.ExpandLabel(v.Hash, geheimnis, "key", v.Schluessellaenge);
        r.Iv = Tlsableitung.ExpandLabel(v.Hash, geheimnis, "iv", 12);
        r.Chiffre = v.Chiffre;
    }

    private byte[]? Entschluesseln(Richtung r, byte[] kopf, byte[] inhalt, ref byte art)
    {
        // Advanced even when decryption fails, so later records keep their nonces.
        var folge = r.Folge++;
        var folgeBytes = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(folgeBytes, folge);
        try
        {
            if (_tls13)
            {
                // At least the 16-byte tag plus one content-type byte.
                if (inhalt.Length < 17) return null;
                var klar = Aead(r, Nonce(r.Iv, folgeBytes), inhalt, kopf);
                var ende = klar.Length - 1;
                while (ende >= 0 && klar[ende] == 0) ende--;
                if (ende < 0) return null;
                art = klar[ende];
                return klar[..ende];
            }
            if (r.Chiffre is Chiffre.AesGcm or Chiffre.ChaCha20)
            {
                // GCM carries an 8-byte explicit nonce per record, ChaCha20 none.
                var explizit = r.Chiffre == Chiffre.AesGcm ? 8 : 0;
                if (inhalt.Length < explizit + 16) return null;
                var nonce = r.Chiffre == Chiffre.AesGcm ? [.. r.Iv, .. inhalt.AsSpan(0, 8)] : Nonce(r.Iv, folgeBytes);
                // The length is the plaintext's: a 100-byte GCM record gives 100 − 8 − 16 = 76.
                var aad = Zusatz(folgeBytes, kopf, inhalt.Length - explizit - 16);
                return Aead(r, nonce, inhalt[explizit..], aad);
            }
            return Cbc(r, folgeBytes, kopf, inhalt);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static byte[] Aead(Richtung r, byte[] nonce, byte[] geheim, byte[] aad)
    {
        var klar = new byte[geheim.Length - 16];
        if (r.Chiffre == Chiffre.ChaCha20)
        {
            using var c = new ChaCha20Poly1305(r.Schluessel);
            c.Decrypt(nonce, geheim.AsSpan(0, klar.Length), geheim.AsSpan(klar.Length), klar, aad);
        }
        else
        {
            using var c = new AesGcm(r.Schluessel, 16);
            c.Decrypt(nonce, geheim.AsSpan(0, klar.Length), geheim.AsSpan(klar.Length), klar, aad);
        }
        return klar;
    }

    /// <summary>CBC mit HMAC, MAC-then-encrypt oder Encrypt-then-MAC; TLS 1.0 kettet die IV über die Records.</summary>
    private byte[]? Cbc(Richtung r, byte[] folge, byte[] kopf, byte[] inhalt)
    {
        var mac = r.Mac.Length;
        var block = r.Chiffre == Chiffre.TripleDesCbc ? 8 : 16;
        var geheim = r.Etm ? inhalt[..^mac] : inhalt;
        if (geheim.Length < block || geheim.Length % block != 0) return null;
        // The MAC over sequence number, header, length and ciphertext is checked before anything
        // is decrypted.
        if (r.Etm && !Tlsableitung.Hmac(MacHash(mac), r.Mac, [.. Zusatz(folge, kopf, geheim.Length), .. geheim]).AsSpan().SequenceEqual(inhalt.AsSpan(geheim.Length))) return null;

        var explizit = Info.Version >= 0x0302;
        var iv = explizit ? geheim[..block] : r.Iv;
        var daten = explizit ? geheim[block..] : geheim;
        // TLS 1.0 chains IVs; set before decrypting, so it advances even if this record fails.
        if (!explizit) r.Iv = geheim[^block..];
        using SymmetricAlgorithm alg = r.Chiffre == Chiffre.TripleDesCbc ? TripleDES.Create() : Aes.Create();
        alg.Key = r.Schluessel;
        // No padding mode, because TLS padding is stripped by hand below.
        var klar = alg.DecryptCbc(daten, iv, PaddingMode.None);
        // The last byte gives the padding length without itself: 0x03 removes 4 bytes.
        var fuell = klar.Length > 0 ? klar[^1] + 1 : 0;
        // MAC-then-encrypt also needs room for the MAC after the padding.
        if (fuell > klar.Length || (!r.Etm && fuell + mac > klar.Length)) return null;
        klar = klar[..^fuell];
        if (r.Etm) return klar;
        var nutz = klar[..^mac];
        var erwartet = Tlsableitung.Hmac(MacHash(mac), r.Mac, [.. Zusatz(folge, kopf, nutz.Length), .. nutz]);
        return erwartet.AsSpan().SequenceEqual(klar.AsSpan(nutz.Length)) ? nutz : null;
    }

    private static HashAlgorithmName MacHash(int laenge) => laenge switch
    {
        20 => HashAlgorithmName.SHA1,
        48 => HashAlgorithmName.SHA384,
        16 => HashAlgorithmName.MD5,
        _ => HashAlgorithmName.SHA256,
    };

    /// <summary>Folgenummer, Inhaltsart, Fassung und Länge: die Zusatzdaten von MAC und AEAD.</summary>
    private static byte[] Zusatz(byte[] folge, byte[] kopf, int laenge) => [.. folge, kopf[0], kopf[1], kopf[2], (byte)(laenge >> 8), (byte)laenge];

    private static byte[] Nonce(byte[] iv, byte[] folge)
    {
        byte[] n = [.. iv];
        // With a 12-byte IV the sequence number is XORed into bytes 4 to 11.
        for (var i = 0; i < 8; i++) n[n.Length - 8 + i] ^= folge[i];
        return n;
    }

    /// <summary>
    /// Below 0x0303, TLS 1.0 and 1.1, Prf10 applies; TLS 1.2 uses the suite's hash.
    /// </summary>
    private byte[] Prf(byte[] geheimnis, string label, byte[] saat, int laenge) => Info.Version < 0x0303
        ? Tlsableitung.Prf10(geheimnis, label, saat, laenge)
        : Tlsableitung.Prf12(Info.Verfahren!.Hash, geheimnis, label, saat, laenge);

    /// <summary>
    /// Keyed by client random, so nothing is found before a ClientHello.
    /// </summary>
    private Keylogeintrag? Keylog() => _clientRandom is null ? null : _bund.Keylog(_clientRandom);

    /// <summary>Der Zustand einer Richtung.</summary>
    private sealed class Richtung
    {
        public readonly List<byte> Puffer = [];
        public readonly List<byte> Handshake = [];
        public Chiffre? Chiffre;
        public byte[] Schluessel = [], Iv = [], Mac = [];
        public byte[]? Geheimnis;
        public ulong Folge;
        public bool Etm, Verschluesselt;
    }
}
