using System.Collections;
using System.Buffers.Binary;

using Altavel.Kern.Verschluesselung;

namespace Altavel.Kern.Mitschnitt;

/// <summary>
/// Setzt TCP-Ströme je Richtung anhand der Folgenummern zusammen und liefert die darin
/// enthaltenen SIP-Nachrichten – unverschlüsselt, über TLS oder über WebSocket, auch wenn sie über
/// mehrere Pakete verteilt sind. Ein Strom ohne gesehenes SYN wird erst ab einem Paket verfolgt,
/// das wie SIP, TLS oder HTTP beginnt; vorauseilende Segmente werden zurückgehalten, bis die Lücke
/// davor geschlossen ist. Ein Strom, dessen Anfang keinem dieser Inhalte entspricht, wird nicht
/// weiter ausgewertet.
/// </summary>
public sealed class TcpStroeme
{
    private readonly Dictionary<(string, int, string, int), Strom> _stroeme = [];
    private readonly Schluesselbund _bund;
    private readonly string _datei;

    public List<Tlsverbindung> Verbindungen { get; } = [];
    private readonly Dictionary<(string, int, string, int), Tlssitzung> _tls = [];
    private readonly Dictionary<string, byte[]> _sitzungsspeicher = new(StringComparer.Ordinal);

    public TcpStroeme(Schluesselbund? bund = null, string datei = "")
    {
        _bund = bund ?? Schluesselbund.Aktuell;
        _datei = datei;
    }

    public IEnumerable<Sipnachricht> Aufnehmen(Transportpaket t)
    {
        var key = (t.Quelle, t.Quellport, t.Ziel, t.Zielport);
        if (!_stroeme.TryGetValue(key, out var s))
            _stroeme[key] = s = new Strom();
        // RST drops the stream state at once, including any held segments.
        if (t.Rst) { _stroeme.Remove(key); yield break; }
        if (t.Syn)
        {
            // SYN takes one sequence number, so payload starts one after it; the reset also
            // discards anything buffered from a previous use of the same four-tuple.
            s.Erwartet = t.Folgenummer + 1;
            s.Bekannt = true;
            s.Puffer.Clear();
            s.Voraus.Clear();
            s.Art = Inhalt.Offen;
        }
        // Empty segments only matter for SYN and FIN; a bare FIN ends the stream here because the
        // payload path below never runs.
        if (t.Laenge == 0) { if (t.Fin) _stroeme.Remove(key); yield break; }
        var d = t.Nutzlast;
        if (!s.Bekannt)
        {
            // Ohne SYN erst bei einem erkennbaren Anfang einsteigen: SIP, TLS-Record oder HTTP
            // (WebSocket). Ab da gelten die Folgenummern.
            if (!Sipleser.IstSip(d) && !Tlssitzung.IstTls(d) && !Websocket.IstHttp(d))
                yield break;
            s.Erwartet = t.Folgenummer;
            s.Bekannt = true;
        }
        // The uint difference cast to int handles sequence wraparound: expected 0xFFFFFFF0 and
        // segment 0x00000010 give +32, so the segment counts as ahead rather than billions behind.
        int ablauf = (int)(t.Folgenummer - s.Erwartet);
        if (ablauf > 0)
        {
            // Segments more than 1 MiB ahead are dropped instead of held, which caps what one gap
            // can buffer; a wrapped or far-off sequence number then never fills Voraus.
            if (ablauf < 1 << 20) s.Voraus[t.Folgenummer] = d.ToArray();
            yield break;
        }
        // A segment lying wholly before Erwartet is a retransmission and adds nothing; one that
        // overlaps contributes only its tail from -ablauf on.
        if (-ablauf >= d.Length) yield break;
        var neu = new List<byte>();
        Anhaengen(s, d[-ablauf..], neu);
        // Held segments are drained nearest first, measured from Erwartet so a wrap past 2^32
        // keeps their order, until the first one that still leaves a gap.
        while (s.Voraus.Count > 0)
        {
            var (f, teil) = s.Voraus.MinBy(v => (int)(v.Key - s.Erwartet));
            int ueber = (int)(f - s.Erwartet);
            if (ueber > 0) break;
            s.Voraus.Remove(f);
            // A held segment that is entirely covered by data already appended is removed without
            // appending anything.
            if (-ueber < teil.Length) Anhaengen(s, teil.AsSpan(-ueber), neu);
        }
        if (s.Art == Inhalt.Offen && neu.Count > 0)
        {
            s.Puffer.AddRange(neu);
            neu.Clear();
            // Detection runs on everything gathered so far, so a start split across packets is
            // recognised once enough bytes arrive; below 12 bytes without a match the stream stays
            // Offen and keeps buffering.
            var zuvor = s.Puffer.ToArray();
            // Erkennen, was der Strom trägt: SIP (auch nach vorangestellten Zeilenumbrüchen,
            // etwa Keepalives), TLS oder WebSocket. Ab 12 Bytes ohne Treffer gilt er als fremd.
            s.Art = Sipleser.IstSip(zuvor) || (zuvor.Length > 0 && zuvor[0] is 10 or 13)
                ? Inhalt.Sip
                : Tlssitzung.IstTls(zuvor) ? Inhalt.Tls
                : Websocket.IstHttp(zuvor) ? Inhalt.Ws
                : zuvor.Length >= 12 ? Inhalt.Fremd : Inhalt.Offen;
            if (s.Art == Inhalt.Offen) yield break;
            if (s.Art != Inhalt.Sip)
            {
                // For TLS and WebSocket the bytes gathered during detection are handed on as new
                // data, because the buffer is reused afterwards for decrypted SIP text.
                if (s.Art is Inhalt.Ws or Inhalt.Tls) neu.AddRange(s.Puffer);
                s.Puffer.Clear();
            }
        }
        switch (s.Art)
        {
            case Inhalt.Sip:
                s.Puffer.AddRange(neu);
                foreach (var n in Herausschneiden(s, t)) yield return n;
                break;
            case Inhalt.Ws:
                s.Ws ??= new Websocket();
                foreach (var teil in s.Ws.Aufnehmen(neu))
                {
                    var n = Sipleser.Zerlegen(teil, t);
                    if (n is not null) { n.Websocket = true; yield return n; }
                }
                // Once the WebSocket reader gives up, the stream is marked Fremd and every later
                // segment is ignored.
                if (s.Ws.Aus) s.Art = Inhalt.Fremd; // wir haben uns geirrt
                break;
            case Inhalt.Tls:
                var sitzung = Sitzung(t);
                // The direction is judged against the session's client endpoint, which is shared
                // by both directions.
                var ausSicht = sitzung.Info.Client == t.Quelle && sitzung.Info.Clientport == t.Quellport;
                foreach (var teil in sitzung.Aufnehmen(ausSicht, [.. neu], t.Epoche))
                {
                    // HTTP is only taken as a WebSocket upgrade when no SIP bytes are pending, so
                    // plaintext that merely starts like HTTP in mid-message is not misread.
                    if (s.Ws is null && s.Puffer.Count == 0 && Websocket.IstHttp(teil))
                        s.Ws = new Websocket();
                    if (s.Ws is not null)
                    {
                        foreach (var ws in s.Ws.Aufnehmen(teil))
                        {
                            var iso = Sipleser.Zerlegen(ws, t);
                            if (iso is not null) { iso.Websocket = true; iso.Verschluesselung = "TLS " + sitzung.Info.VersionText; sitzung.Info.SipNachrichten++; yield return iso; }
                        }
                        continue;
                    }
                    s.Puffer.AddRange(teil);
                    foreach (var n in Herausschneiden(s, t))
                    {
                        n.Verschluesselung = "TLS " + sitzung.Info.VersionText;
                        sitzung.Info.SipNachrichten++;
                        yield return n;
                    }
                }
                break;
        }
        if (t.Fin) _stroeme.Remove(key);
    }

    private Tlssitzung Sitzung(Transportpaket t)
    {
        // Beide Richtungen einer Verbindung teilen sich eine Sitzung.
        var k = string.CompareOrdinal($"{t.Quelle}:{t.Quellport}", $"{t.Ziel}:{t.Zielport}") < 0
            ? (t.Quelle, t.Quellport, t.Ziel, t.Zielport)
            : (t.Ziel, t.Zielport, t.Quelle, t.Quellport);
        if (_tls.TryGetValue(k, out var alt)) return alt;
        // Client ist, wer ein ClientHello schickt; sonst entscheidet der Port (5061 ist der
        // Server, ansonsten der höhere Port der Client).
        bool ausClient = t.Laenge > 5 && t.Nutzlast[0] == 22 && t.Nutzlast[5] == 1
            || t.Zielport == 5061 && t.Quellport != 5061 || (t.Quellport != 5061 && t.Quellport > t.Zielport);
        var verbindung = new Tlsverbindung
        {
            Client = ausClient ? t.Quelle : t.Ziel,
            Clientport = ausClient ? t.Quellport : t.Zielport,
            Server = ausClient ? t.Ziel : t.Quelle,
            Serverport = ausClient ? t.Zielport : t.Quellport,
            Beginn = t.Epoche,
            Ende = t.Epoche,
            Datei = _datei,
        };
        Verbindungen.Add(verbindung);
        return _tls[k] = new Tlssitzung(verbindung, _bund, _sitzungsspeicher);
    }

    private static void Anhaengen(Strom s, ReadOnlySpan<byte> teil, List<byte> neu)
    {
        foreach (var b in teil) neu.Add(b);
        s.Erwartet += (uint)teil.Length;
    }

    private static IEnumerable<Sipnachricht> Herausschneiden(Strom s, Transportpaket t)
    {
        while (true)
        {
            // Führende Zeilenumbrüche (Keepalives) verwerfen.
            int lf = 0;
            while (lf < s.Puffer.Count && (s.Puffer[lf] == 13 || s.Puffer[lf] == 10)) lf++;
            if (lf > 0) s.Puffer.RemoveRange(0, lf);
            if (s.Puffer.Count == 0) yield break;
            var a = s.Puffer.ToArray();
            if (!Sipleser.IstSip(a))
            {
                // At 12 or more bytes that are not SIP the buffer is dropped so parsing can pick
                // up on the next message start; shorter remainders are kept in case they are a
                // split beginning.
                if (a.Length >= 12) s.Puffer.Clear(); // kein SIP
                yield break;
            }
            int laenge = Sipleser.NachrichtLaenge(a);
            // A negative length means the message is not complete yet; the bytes stay buffered
            // until more data arrives.
            if (laenge < 0) yield break;
            var nachricht = Sipleser.Zerlegen(a.AsSpan(0, laenge), t);
            if (nachricht is not null) yield return nachricht;
            s.Puffer.RemoveRange(0, laenge);
        }
    }

    private enum Inhalt { Offen, Sip, Tls, Ws, Fremd }

    private sealed class Strom
    {
        public uint Erwartet;
        public bool Bekannt;
        public Inhalt Art = Inhalt.Offen;
        public Websocket? Ws;
        public readonly List<byte> Puffer = [];
        public readonly SortedDictionary<uint, byte[]> Voraus = [];
    }
}
