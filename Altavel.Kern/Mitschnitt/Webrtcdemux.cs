using System.Buffers.Binary;

namespace Altavel.Kern.Mitschnitt;

/// <summary>
/// Einordnung einer UDP-Nutzlast nach den Multiplexregeln von RFC 7983: STUN, DTLS,
/// TURN-ChannelData, RTP oder RTCP.
/// </summary>

public enum Webrtcteil
{
    Sonstiges,
    Stun,
    TurnKanal,
    Dtls,
    Rtp,
    Rtcp,
}

/// <summary>Ausgewertete STUN-Nachricht: Typ, ICE-Merkmal, Benutzername und Lage des
/// DATA-Attributs.</summary>
public sealed record Stunnachricht(
    int Typ,
    bool Ice,
    string Nutzer,
    int DatenAnfang,
    int DatenLaenge)
{
    /// <summary>Binding-Anfrage, -Antwort oder -Anzeige (Methode 1).</summary>
    public bool Binding => (Typ & 0x3EEF) == 0x0001;

    /// <summary>TURN-Send- oder Data-Anzeige: trägt ein weitergeleitetes UDP-Paket im
    /// DATA-Attribut.</summary>
    public bool TurnDaten => Typ is 22 or 23;

    /// <summary>TURN-Nachricht: Allocate, Refresh, CreatePermission, ChannelBind oder
    /// Send/Data-Anzeige.</summary>
    public bool Turn => TurnDaten || (Typ & 0x3EEF) is 3 or 4 or 8 or 9;
}

public static class Webrtcdemux
{
    private const uint Cookie = 0x2112A442;

    public static Webrtcteil Art(ReadOnlySpan<byte> d)
    {
        if (d.Length < 4) return Webrtcteil.Sonstiges;
        // The first-byte ranges follow RFC 7983, and each range is confirmed by a structural
        // check, so a first byte in range alone is not enough.
        return d[0] switch
        {
            <= 3 when IstStun(d) => Webrtcteil.Stun,
            >= 20 and <= 63 when IstDtls(d) => Webrtcteil.Dtls,
            >= 64 and <= 79 when IstKanal(d) => Webrtcteil.TurnKanal,
            >= 128 and <= 191 when Medienleser.IstRtcp(d) => Webrtcteil.Rtcp,
            >= 128 and <= 191 when Medienleser.IstRtp(d) => Webrtcteil.Rtp,
            _ => Webrtcteil.Sonstiges,
        };
    }

    public static bool IstStun(ReadOnlySpan<byte> d)
        => d.Length >= 20 && d[0] <= 3
           && BinaryPrimitives.ReadUInt32BigEndian(d[4..]) == Cookie
           && (BinaryPrimitives.ReadUInt16BigEndian(d[2..]) is var l && l % 4 == 0 && 20 + l <= d.Length);

    public static bool IstDtls(ReadOnlySpan<byte> d)
    {
        // Content types 20–25 use the plaintext 13-byte record header, with the record length at
        // offset 11.
        if (d[0] is >= 20 and <= 25)
        {
            // Klartextkopf: Version FE FF, FE FD oder FE FC, und die Satzlänge passt ins
            // Datagramm.
            return d.Length >= 13 && d[1] == 254 && d[2] is 252 or 253 or 255
                   && 13 + BinaryPrimitives.ReadUInt16BigEndian(d[11..]) <= d.Length;
        }
        // Verschlüsselter DTLS-1.3-Kopf: die oberen drei Bits sind 001.
        return (d[0] & 0b111_00000) == 0b001_00000 && d.Length >= 8;
    }

    public static bool IstKanal(ReadOnlySpan<byte> d)
        => d.Length >= 4 && d[0] is >= 64 and <= 79 && 4 + BinaryPrimitives.ReadUInt16BigEndian(d[2..]) <= d.Length;

    /// <summary>Anfang und Länge der Nutzlast eines Kanalpakets – abzüglich Auffüllen.</summary>
    public static (int Anfang, int Laenge) Kanalnutzlast(ReadOnlySpan<byte> d)
        => (4, BinaryPrimitives.ReadUInt16BigEndian(d[2..]));

    public static Stunnachricht? Stun(ReadOnlySpan<byte> d)
    {
        if (!IstStun(d)) return null;
        int typ = BinaryPrimitives.ReadUInt16BigEndian(d);
        int ende = 20 + BinaryPrimitives.ReadUInt16BigEndian(d[2..]);
        bool ice = false;
        string nutzer = "";
        int datenAnfang = 0, datenLaenge = 0;
        // The loop stops at the length declared in the header, not at the end of the datagram, so
        // trailing bytes are never read as attributes.
        for (int o = 20; o + 4 <= ende;)
        {
            int art = BinaryPrimitives.ReadUInt16BigEndian(d[o..]);
            int dlen = BinaryPrimitives.ReadUInt16BigEndian(d[(o + 2)..]);
            int anf = o + 4;
            // An attribute whose declared length runs past the message end stops the parse;
            // attributes already read are kept.
            if (anf + dlen > ende) break;
            switch (art)
            {
                case 0x0006: nutzer = System.Text.Encoding.UTF8.GetString(d.Slice(anf, dlen)); break;
                case 0x0024 or 0x0025 or 0x8029 or 0x802A: ice = true; break;
                case 0x0013: datenAnfang = anf; datenLaenge = dlen; break;
            }
            // Values are padded to 4 bytes: a 5-byte USERNAME moves the offset by 4 + 8 = 12.
            o = anf + ((dlen + 3) & ~3);
        }
        // A Binding whose username contains a colon is treated as ICE even without the ICE
        // attributes, matching the ICE "remote:local" form.
        if ((typ & 0x3EEF) == 0x0001 && nutzer.Contains(':')) ice = true;
        return new Stunnachricht(typ, ice, nutzer, datenAnfang, datenLaenge);
    }

    /// <summary>Stellt eine eingebettete Nutzlast als eigenes Transportpaket dar.</summary>
    internal static Transportpaket Innen(Transportpaket t, int anfang, int laenge)
        => new()
        {
            Rahmen = t.Rahmen,
            Ticks = t.Ticks,
            Epoche = t.Epoche,
            Art = t.Art,
            Quelle = t.Quelle,
            Ziel = t.Ziel,
            Quellport = t.Quellport,
            Zielport = t.Zielport,
            Dscp = t.Dscp,
            Daten = t.Daten,
            Anfang = t.Anfang + anfang,
            Laenge = laenge,
        };
}

/// <summary>Auf einem Adressenpaar gesammelte WebRTC-Merkmale.</summary>
public sealed class Webrtcweg
{
    public required string A { get; init; }
    public required string B { get; init; }
    public string Nutzer { get; set; } = "";
    public double Beginn { get; set; } = double.MaxValue;
    public double Ende { get; set; }
    public int IcePruefungen { get; set; }
    public int DtlsSaetze { get; set; }
    public int Medienpakete { get; set; }
    public bool Turn { get; set; }
    public bool Erkannt => IcePruefungen > 0 || DtlsSaetze > 0;
}

/// <summary>
/// Sammelt WebRTC-Merkmale je Adressenpaar (ICE-Prüfungen, DTLS-Sätze, TURN) und packt Pakete
/// aus TURN-Weiterleitungen aus. Als WebRTC-Weg gilt ein Adressenpaar erst mit ICE-Prüfungen oder
/// DTLS-Sätzen.
/// </summary>

public sealed class Webrtcerkennung
{
    private readonly Dictionary<(string, string), Webrtcweg> _wege = [];
    public IReadOnlyCollection<Webrtcweg> Wege => _wege.Values;

    public Webrtcweg? Weg(string x, string y)
    {
        // The pair is ordered the same way as in Buchen, so either argument order finds the same
        // path.
        var k = string.CompareOrdinal(x, y) < 0 ? (x, y) : (y, x);
        return _wege.TryGetValue(k, out var w) && w.Erkannt ? w : null;
    }

    private Webrtcweg Buchen(Transportpaket t)
    {
        string a = $"{t.Quelle}:{t.Quellport}", b = $"{t.Ziel}:{t.Zielport}";
        var k = string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);
        if (!_wege.TryGetValue(k, out var w)) _wege[k] = w = new Webrtcweg { A = k.Item1, B = k.Item2 };
        if (t.Epoche < w.Beginn) w.Beginn = t.Epoche;
        if (t.Epoche > w.Ende) w.Ende = t.Epoche;
        return w;
    }

    /// <summary>Wertet ein UDP-Paket aus. Das Ergebnis ist das weiterzureichende Paket (ggf. ein
    /// aus einer TURN-Weiterleitung ausgepacktes Medium) oder null.</summary>
    public Transportpaket? Aufnehmen(Transportpaket t, Action<Transportpaket>? dtls = null)
    {
        var d = t.Nutzlast;
        switch (Webrtcdemux.Art(d))
        {
            case Webrtcteil.Stun:
                var s = Webrtcdemux.Stun(d);
                if (s is null) return null;
                // STUN ohne ICE- oder TURN-Merkmal zählt nur auf einem schon bekannten Weg.
                if (!s.Ice && !s.Turn && !_wege.ContainsKey(Schluessel(t))) return null;
                var w = Buchen(t);
                // The first non-empty username stays; later checks do not overwrite it.
                if (s.Ice && s.Binding) { w.IcePruefungen++; if (w.Nutzer.Length == 0 && s.Nutzer.Length > 0) w.Nutzer = s.Nutzer; }
                if (s.Turn) w.Turn = true;
                // Only Send and Data indications carry a relayed datagram; it is classified again
                // as if it arrived on its own.
                return s.TurnDaten && s.DatenLaenge > 0 ? Innen(Webrtcdemux.Innen(t, s.DatenAnfang, s.DatenLaenge), w, dtls) : null;
            case Webrtcteil.Dtls:
                Buchen(t).DtlsSaetze++;
                dtls?.Invoke(t);
                return null;
            case Webrtcteil.TurnKanal:
                // Die Anfangsbytes 64–79 kommen auch in fremden Protokollen vor; als
                // TURN-ChannelData gilt das Paket nur auf einem TURN-Weg oder an Port 3478.
                if (_wege.Count == 0 || !_wege.TryGetValue(Schluessel(t), out var wt) || !wt.Turn)
                    if (t.Quellport != 3478 && t.Zielport != 3478) return t;
                var wn = Buchen(t);
                wn.Turn = true;
                // The length comes from the header without padding, so the inner packet leaves out
                // any trailing fill bytes.
                var (anf, len) = Webrtcdemux.Kanalnutzlast(d);
                return Innen(Webrtcdemux.Innen(t, anf, len), wn, dtls);
            case Webrtcteil.Rtp:
            case Webrtcteil.Rtcp:
                // Medien nur einem schon bekannten Weg zuschreiben; das Paket geht unverändert weiter.
                if (_wege.Count > 0 && _wege.TryGetValue(Schluessel(t), out var wm))
                { wm.Medienpakete++; if (t.Epoche > wm.Ende) wm.Ende = t.Epoche; }
                return t;
            default:
                return t;
        }
    }

    private Transportpaket? Innen(Transportpaket innen, Webrtcweg w, Action<Transportpaket>? dtls)
    {
        var d = innen.Nutzlast;
        switch (Webrtcdemux.Art(d))
        {
            case Webrtcteil.Stun:
                var s = Webrtcdemux.Stun(d);
                // STUN inside the relay may set the username even when it is empty, unlike the
                // outer path which needs a non-empty one.
                if (s is not null && s.Ice && s.Binding) { w.IcePruefungen++; if (w.Nutzer.Length == 0) w.Nutzer = s.Nutzer; }
                return null;
            case Webrtcteil.Dtls:
                w.DtlsSaetze++;
                dtls?.Invoke(innen);
                return null;
            case Webrtcteil.Rtp:            // Medium aus der TURN-Weiterleitung
            case Webrtcteil.Rtcp:
                w.Medienpakete++;
                return innen;
            default:
                return null; // weitere Kanaldaten
        }
    }

    private static (string, string) Schluessel(Transportpaket t)
    {
        string a = $"{t.Quelle}:{t.Quellport}", b = $"{t.Ziel}:{t.Zielport}";
        return string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);
    }
}
