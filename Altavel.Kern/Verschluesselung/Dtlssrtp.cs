/*
 * Reads DTLS records out of transport packets and keeps the ClientHello and ServerHello data of
 * each connection in one Dtlshandshake. Aufnehmen walks the records, Handshake walks the messages
 * inside epoch-0 handshake records, and ClientHello and ServerHello fill the entry found by Weg.
 * When a ServerHello arrives and a decryptor is given, Ableiten looks up the client random in the
 * key bundle and hands the keys from Schluessel to the decryptor. Keys are derived only on the
 * ServerHello, so the ClientHello must be seen first.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Altavel.Kern.Mitschnitt;

namespace Altavel.Kern.Verschluesselung;

/// <summary>Der DTLS-Handshake von WebRTC und SBC-Media-Bypass — daher kommen ihre SRTP-Schlüssel.
/// Die <b>Annahme</b> des Servers zählt, die <b>Angebote</b> nur, wenn sie fehlt.</summary>
public sealed class Dtlssrtp(Schluesselbund? bund = null) {
    /// <summary>
    /// Without an explicit bundle the current global one is used.
    /// </summary>
    private readonly Schluesselbund _bund = bund ?? Schluesselbund.Aktuell;
    /// <summary>
    /// Keyed by the ordered endpoint pair, so packets in both directions reach the same entry.
    /// </summary>
    private readonly Dictionary<(string, string), Dtlshandshake> _wege = new();

    public IReadOnlyCollection<Dtlshandshake> Handshakes => _wege.Values;

    /// <summary>Die Namen der SRTP-Schutzprofile.</summary>
    public static string? Suite(ushort profil) => profil switch { 0x0001 => "AES_CM_128_HMAC_SHA1_80", 0x0002 => "AES_CM_128_HMAC_SHA1_32", 0x0007 => "AEAD_AES_128_GCM", 0x0008 => "AEAD_AES_256_GCM", _ => null };

    /// <summary>
    /// With srtp null the handshake is still recorded, but no keys are derived.
    /// </summary>
    public void Aufnehmen(Transportpaket t, Srtpentschluesseler? srtp) {
        ReadOnlySpan<byte> d = t.Nutzlast;
        // Beide Richtungen unter einem Schlüssel
        (string, string) k = string.CompareOrdinal($"{t.Quelle}:{t.Quellport}", $"{t.Ziel}:{t.Zielport}") < 0 ? ($"{t.Quelle}:{t.Quellport}", $"{t.Ziel}:{t.Zielport}") : ($"{t.Ziel}:{t.Zielport}", $"{t.Quelle}:{t.Quellport}");

        int o = 0;
        // A DTLS record header has 13 bytes: type, version (2), epoch (2), sequence number (6) and
        // length (2), which is why the epoch is read at offset 3 and the length at offset 11.
        while(o + 13 <= d.Length) {
            byte art = d[o];
            // Only content types 20 to 25 count, so any other first byte, such as 0x80, ends
            // parsing at once.
            if(art is < 20 or > 25) break;
            ushort epoche = BinaryPrimitives.ReadUInt16BigEndian(d[(o + 3) ..]);
            int laenge = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(o + 11));
            if(o + 13 + laenge > d.Length) break;
            // Type 22 is a handshake, and epoch 0 is the only unencrypted epoch.
            if(art == 22 && epoche == 0) Handshake(d.Slice(o + 13, laenge), t, k, srtp);
            // For records of 100 and 50 bytes, the second starts at 113 and the loop ends at 176.
            o += 13 + laenge;
        }
    }

    /// <summary>Der Kopf einer DTLS-Handshake-Nachricht hat 12 Bytes, samt Fragmentversatz und Fragmentlänge.</summary>
    private void Handshake(ReadOnlySpan<byte> f, Transportpaket t, (string, string) k, Srtpentschluesseler? srtp) {
        int o = 0;
        while(o + 12 <= f.Length) {
            byte art = f[o];
            int laenge = (f[o + 1] << 16) | (f[o + 2] << 8) | f[o + 3];
            int segmentversatz = (f[o + 6] << 16) | (f[o + 7] << 8) | f[o + 8];
            int segmentlaenge = (f[o + 9] << 16) | (f[o + 10] << 8) | f[o + 11];
            // The slice is bounded by the fragment length, not the message length, so a hello
            // split into fragments is parsed from its first fragment only.
            if(o + 12 + segmentlaenge > f.Length) break;
            // Nur das erste Fragment einer Nachricht wird ausgewertet
            if(segmentversatz == 0) {
                ReadOnlySpan<byte> nutz = f.Slice(o + 12, segmentlaenge);
                if(art == 1) ClientHello(nutz, t, k);
                else if(art == 2) ServerHello(nutz, t, k, srtp);
            }
            if(laenge < 0) break;
            o += 12 + segmentlaenge;
        }
    }

    /// <summary>
    /// Creates the entry the first time a connection is seen.
    /// </summary>
    private Dtlshandshake Weg((string, string) k) => _wege.TryGetValue(k, out Dtlshandshake? w) ? w : _wege[k] = new Dtlshandshake();

    private void ClientHello(ReadOnlySpan<byte> r, Transportpaket t, (string, string) k) {
        // 35 bytes = version (2) + random (32) + session id length byte.
        if(r.Length < 35) return;
        Dtlshandshake h = Weg(k);
        h.Client = t.Quelle; h.Clientport = t.Quellport;
        h.Server = t.Ziel; h.Serverport = t.Zielport;
        h.Zeit = t.Epoche;
        h.ClientRandom = r.Slice(2, 32).ToArray();

        // Sitzung, Cookie, Verfahren, Kompression
        int o = 34;
        // A DTLS ClientHello has session id, cookie, cipher suites and compression, each preceded
        // by a 1-, 1-, 2- and 1-byte length. If any field overruns, the earlier offer list stays
        // as it is.
        if(!Ueberspringen(r, ref o, 1) || !Ueberspringen(r, ref o, 1) || !Ueberspringen(r, ref o, 2) || !Ueberspringen(r, ref o, 1)) return;

        // A repeated ClientHello, for example one carrying the cookie, replaces the offered
        // profiles instead of adding to them.
        h.Angeboten.Clear();
        foreach((int art, byte[] inhalt) in Erweiterungen(r, o)) {
            // Extension 14 (use_srtp) holds a 2-byte list length followed by 2-byte profiles. For
            // 00 04 00 01 00 07, the profiles 0x0001 and 0x0007 are read.
            if(art == 14 && inhalt.Length >= 2) {
                int laenge = BinaryPrimitives.ReadUInt16BigEndian(inhalt);
                for(int i = 2; i + 1 < 2 + laenge && i + 1 < inhalt.Length; i += 2) h.Angeboten.Add(BinaryPrimitives.ReadUInt16BigEndian(inhalt[i..]));
            }
        }
    }

    /// <summary>Liest Server-Random, Verfahren, das gewählte SRTP-Profil und die DTLS-Version.</summary>
    private void ServerHello(ReadOnlySpan<byte> r, Transportpaket t, (string, string) k, Srtpentschluesseler? srtp) {
        // 38 bytes = version (2) + random (32) + session id length (1) + cipher suite (2) +
        // compression (1).
        if(r.Length < 38) return;
        Dtlshandshake h = Weg(k);
        // If no ClientHello was seen, the sender of this packet is taken as the server.
        if(h.Client.Length == 0) { h.Client = t.Ziel; h.Clientport = t.Zielport; h.Server = t.Quelle; h.Serverport = t.Quellport; h.Zeit = t.Epoche; }

        // This is only the legacy version, which supported_versions (43) overrides below.
        ushort version = BinaryPrimitives.ReadUInt16BigEndian(r);
        h.ServerRandom = r.Slice(2, 32).ToArray();
        int o = 34;
        // The 3 bytes are the 2-byte cipher suite plus the compression byte.
        if(!Ueberspringen(r, ref o, 1) || o + 3 > r.Length) return;
        h.Verfahren = BinaryPrimitives.ReadUInt16BigEndian(r[o..]);
        o += 3;

        foreach((int art, byte[] inhalt) in Erweiterungen(r, o)) {
            // In the ServerHello, use_srtp carries a single profile right after the 2-byte list
            // length.
            if(art == 14 && inhalt.Length >= 4) h.Gewaehlt = BinaryPrimitives.ReadUInt16BigEndian(inhalt[2..]);
            if(art == 43 && inhalt.Length >= 2) version = BinaryPrimitives.ReadUInt16BigEndian(inhalt);
        }
        // The exact strings set here decide which derivation path Schluessel takes later; an
        // unknown value ends up on the DTLS 1.2 path.
        h.Version = version switch { 0xFEFC => "DTLS 1.3", 0xFEFD => "DTLS 1.2", 0xFEFF => "DTLS 1.0", _ => $"0x{version:X4}" };
        if(srtp is not null) Ableiten(h, srtp);
    }

    /// <summary>Leitet die SRTP-Schlüssel ab, sobald beide Randoms da sind und das Keylog den Client-Random kennt.</summary>
    private void Ableiten(Dtlshandshake h, Srtpentschluesseler srtp) {
        // If the ServerHello came first, this returns before the connection is even registered
        // with srtp.
        if(h.ClientRandom is null || h.ServerRandom is null) return;
        Keylogeintrag? e = _bund.Keylog(h.ClientRandom);
        // The chosen profile is tried first, then every offered one, and as a last resort profile
        // 1.
        List<ushort> kandidaten = h.Gewaehlt is ushort g ? [g] : h.Angeboten.Count > 0 ? h.Angeboten : [1];
        // The endpoints are registered even when the keylog has no entry for this handshake.
        srtp.DtlsKennen(h.Client, h.Clientport, h.Server, h.Serverport);
        if(e is null) return;
        // Each candidate that yields keys is passed on, so with several offered profiles srtp
        // learns one key set per profile.
        foreach(ushort profil in kandidaten.Distinct()) {
            (Srtpangebot jetzt, Srtpangebot dann)? abgeleitet = Schluessel(h, e, profil);
            if(abgeleitet is not null) { srtp.DtlsLernen(h.Zeit, h.Client, abgeleitet.Value.jetzt, h.Server, abgeleitet.Value.dann); h.Schluessel = true; }
        }
    }

    /// <summary>Aus den beiden Randoms, den Geheimnissen aus dem Keylog und dem gewählten Profil die SRTP-Schlüssel ableiten.
    /// DTLS 1.0 und 1.2 über die PRF mit dem Label <c>EXTRACTOR-dtls_srtp</c>; DTLS 1.3 über HKDF-Expand-Label aus dem Exporter-Geheimnis.</summary>
    public static (Srtpangebot jetzt, Srtpangebot dann)? Schluessel(Dtlshandshake h, Keylogeintrag e, ushort profil) {
        string? suite = Suite(profil);
        if(suite is null || Srtpangebot.Masse(suite) is not var (sm, ss, _, _, _) || h.ClientRandom is null || h.ServerRandom is null) return null;
        // For a 16-byte key and 14-byte salt this gives 60 bytes: keys and salts for both sides.
        int gebraucht = 2 * (sm + ss);
        HashAlgorithmName hash = Tlsverfahren.Von(h.Verfahren).Hash;

        byte[] schluessel;
        if(h.Version == "DTLS 1.3") {
            if(e.Exporter is not byte[] exporter) return null;
            // The hash of an empty input serves both as the context and as the length of the
            // intermediate secret, as in the TLS 1.3 exporter.
            byte[] leer = Tlsableitung.Hash(hash, []);
            var abgeleitet = Tlsableitung.ExpandLabel(hash, exporter, "EXTRACTOR-dtls_srtp", leer, leer.Length, "dtls13");
            schluessel = Tlsableitung.ExpandLabel(hash, abgeleitet, "exporter", leer, gebraucht, "dtls13");
        } else {
            if(e.Master is not byte[] meister) return null;
            // The seed is the client random followed by the server random, 64 bytes.
            byte[] zufall = h.ClientRandom.Concat(h.ServerRandom).ToArray();
            schluessel = h.Version == "DTLS 1.0" ? Tlsableitung.Prf10(meister, "EXTRACTOR-dtls_srtp", zufall, gebraucht) : Tlsableitung.Prf12(hash, meister, "EXTRACTOR-dtls_srtp", zufall, gebraucht);
        }
        // Reihenfolge: Client-Schlüssel, Server-Schlüssel, Client-Salz, Server-Salz
        Srtpangebot client = new(suite, schluessel[..sm], schluessel[(2 * sm) .. (2 * sm + ss)]);
        // With 16/14 this is client key 0–15, server key 16–31, client salt 32–45 and server salt
        // 46–59.
        Srtpangebot server = new(suite, schluessel[sm .. (2 * sm)], schluessel[(2 * sm + ss) ..]);
        return (client, server);
    }

    /// <summary>Überspringt ein Feld aus Länge und Inhalt.</summary>
    private static bool Ueberspringen(ReadOnlySpan<byte> r, ref int o, int laengenbytes) {
        // o is advanced even when the field overruns; callers stop on false. A length byte of 0x20
        // at offset 34 moves o to 67.
        if(o + laengenbytes > r.Length) return false;
        int l = laengenbytes == 1 ? r[o] : BinaryPrimitives.ReadUInt16BigEndian(r[o..]);
        o += laengenbytes + l;
        return o <= r.Length;
    }

    private static List<(int, byte[])> Erweiterungen(ReadOnlySpan<byte> r, int o) {
        List<(int, byte[])> v = new();
        if(o + 2 > r.Length) return v;
        // The declared total length is clipped to the buffer, and parsing stops at the first
        // extension that overruns it.
        int ende = Math.Min(r.Length, o + 2 + BinaryPrimitives.ReadUInt16BigEndian(r[o..]));
        o += 2;
        while(o + 4 <= ende) {
            int art = BinaryPrimitives.ReadUInt16BigEndian(r[o..]);
            int laenge = BinaryPrimitives.ReadUInt16BigEndian(r[(o + 2) ..]);
            if(o + 4 + laenge > ende) break;
            // Copied into an array so the list can outlive the span.
            v.Add((art, r.Slice(o + 4, laenge).ToArray()));
            o += 4 + laenge;
        }
        return v;
    }
}
