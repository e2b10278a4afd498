/*
 * Reads a capture file in one streaming pass, pairing each transport packet with any SIP message
 * it carries, and builds several views on that pass: SIP rows plus DNS answers, plain SIP
 * messages, per-call media data, and all RTP. Durchgang is the shared core. Paketleser yields
 * frames and Zerleger turns them into transport packets. TCP goes through stream reassembly, while
 * other transports are checked for SIP directly. TLS key blocks inside the capture feed a key-ring
 * overlay for that pass. Medien adds WebRTC unwrapping, DTLS handshakes and SRTP decryption on
 * top, learning keys from every SDP it sees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Kern.Mitschnitt;

public static class Mitschnittleser
{
    /// <summary>
    /// Block type that Paketleser reports through the callback; only blocks of this type are read,
    /// as ASCII key-log text.
    /// </summary>
    private const uint TlsSchluessel = 0x544C_534B; // 'TLSK'

    /// <summary>Eine Runde über die Datei: jedes Transportpaket, zusammen mit der SIP-Nachricht, die es trägt.</summary>
    public static IEnumerable<(Transportpaket? Paket, Sipnachricht? Nachricht)> Durchgang(
        string datei, Schluesselbund? bund = null, List<Tlsverbindung>? tls = null)
    {
        // Works on an overlay of the key ring, so TLS keys found in the capture stay with this
        // pass and do not leak into the shared ring; an overlay handed in is the pass's own.
        var eigen = bund is { IstUeberlagerung: true } ? bund : (bund ?? Schluesselbund.Aktuell).Ueberlagern();
        var zerleger = new Zerleger();
        // The stream reassembler gets the overlay, so TLS over TCP can use keys gathered from this
        // very capture.
        var stroeme = new TcpStroeme(eigen, Path.GetFileName(datei));

        void TlsSchluesselPaket(uint art, byte[] inhalt)
        {
            if (art == TlsSchluessel) eigen.KeylogLesen(System.Text.Encoding.ASCII.GetString(inhalt), "Mitschnitt");
        }

        try
        {
            foreach (var rahmen in Paketleser.Lesen(datei, TlsSchluesselPaket))
            {
                var tp = zerleger.Zerlegen(rahmen);
                if (tp == null) continue;
                if (tp.Art == Transport.Tcp)
                {
                    // Each TCP packet is yielded at least once: once per reassembled message, or
                    // once with a null message, so callers still see packets that complete no
                    // message.
                    var gegeben = false;
                    foreach (var sn in stroeme.Aufnehmen(tp))
                    {
                        gegeben = true;
                        yield return (tp, sn);
                    }
                    if (!gegeben) yield return (tp, null);
                }
                else
                {
                    // Non-TCP payloads need at least 12 bytes and must pass IstSip before they are
                    // parsed; otherwise the packet comes with a null message.
                    yield return (tp, tp.Laenge >= 12 && Sipleser.IstSip(tp.Nutzlast)
                        ? Sipleser.Zerlegen(tp.Nutzlast, tp) : null);
                }
            }
        }
        finally
        {
            // Because this is an iterator, the finally block also runs when the caller stops
            // enumerating early or an exception escapes, so the list gets the connections seen up
            // to that point.
            tls?.AddRange(stroeme.Verbindungen);
        }
    }

    // ─── SIP und DNS auf einmal ─────────────────────────────────────────────────

    public static Siplesung SipUndDns(string datei, Schluesselbund? bund = null)
    {
        var ss = new List<SipPacket>(); var ds = new List<DnsPaket>(); var tls = new List<Tlsverbindung>();
        var dns = new Dnsleser();
        foreach (var (tp, n) in Durchgang(datei, bund, tls))
        {
            if (n != null)
            {
                // Messages with neither a method nor a status produce no table row.
                if (n.Methode.Length > 0 || n.Status.Length > 0) ss.Add(AlsSipPacket(n, datei));
            }
            else
            {
                // Any packet without a SIP message is offered to the DNS reader, which returns
                // null for anything that is not DNS.
                var d = dns.Lesen(tp);
                if (d != null) ds.Add(d);
            }
        }
        return new Siplesung(ss, ds, tls);
    }

    /// <summary>
    /// Runs a pass without collecting TLS connections and keeps only the packets that carried a
    /// message.
    /// </summary>
    public static List<Sipnachricht> SipNachrichten(string datei, Schluesselbund? bund = null) =>
        Durchgang(datei, bund).Where(x => x.Nachricht != null).Select(x => x.Nachricht!).ToList();

    /// <summary>Die SRTP-Art, wie das SDP sie angibt.</summary>
    internal static string SrtpArt(Sdpinhalt? sdp)
    {
        // A missing SDP or one without an m-line gives an empty string. Otherwise the first media
        // attribute that parses as a crypto offer wins. Failing that, the transport field of the
        // first m-line decides: "RTP/SAVP" gives SRTP, "UDP/TLS/RTP/SAVPF" gives DTLS-SRTP, and
        // "RTP/AVP" gives "".
        if (sdp == null || sdp.Medien.Count == 0) return "";
        var angebot = sdp.Medienattribute.Select(Srtpangebot.Lesen).OfType<Srtpangebot>().FirstOrDefault();
        if (angebot != null) return angebot.Kurz;
        var p = sdp.Medien[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length < 3 || !p[2].Contains("SAVP", StringComparison.OrdinalIgnoreCase)) return "";
        return p[2].Contains("TLS", StringComparison.OrdinalIgnoreCase) ? "DTLS-SRTP" : "SRTP";
    }

    internal static List<(string Adresse, int Port)> Kandidaten(Sdpinhalt? sdp)
    {
        var liste = new List<(string, int)>();
        if (sdp == null) return liste;
        foreach (var a in sdp.Medienattribute.Concat(sdp.Sitzungsattribute))
        {
            if (!a.StartsWith("candidate:", StringComparison.OrdinalIgnoreCase)) continue;
            var p = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // candidate:<Fundament> <Komponente> <Protokoll> <Priorität> <Adresse> <Port> typ …
            if (p.Length < 6 || p[1] != "1" || !p[2].Equals("udp", StringComparison.OrdinalIgnoreCase)) continue;
            if (!System.Net.IPAddress.TryParse(p[4], out _) || !int.TryParse(p[5], out var port) || port <= 0) continue;
            // Duplicates are dropped, so the first occurrence fixes the order.
            if (!liste.Contains((p[4], port))) liste.Add((p[4], port));
        }
        return liste;
    }

    /// <summary>Die gekürzte Sicht für die Tabelle.</summary>
    public static SipPacket AlsSipPacket(Sipnachricht n, string datei)
    {
        var art = n.Methode; var status = n.Status;
        // The kind is the method for requests and "SIP/2.0 " plus the status for responses; with
        // neither it is just "SIP".
        var kind = art.Length > 0 ? art : (status.Length > 0 ? "SIP/2.0 " + status : "SIP");
        string connIp = "";
        if (n.Sdp != null && !string.IsNullOrEmpty(n.Sdp.Verbindung))
        { var cp = n.Sdp.Verbindung.Split(' ', StringSplitOptions.RemoveEmptyEntries); connIp = cp.Length > 0 ? cp[^1] : ""; }
        return new SipPacket
        {
            Frame = n.Rahmen, Timestamp = Zeit.Aus(n.Epoche),
            Source = n.Quelle, SourcePort = n.Quellport.ToString(),
            Destination = n.Ziel, DestinationPort = n.Zielport.ToString(),
            Method = art, StatusCode = status, Kind = kind.Trim(),
            CallId = n.CallId, FromUser = n.VonNutzer, ToUser = n.AnNutzer, FromAddr = n.VonAdresse, ToAddr = n.AnAdresse,
            UserAgent = n.UserAgent, CSeq = n.CSeq,
            SdpAddress = connIp, SdpPort = n.Sdp?.ErsterPort ?? 0,
            Reason = n.Reason, Tls = n.Verschluesselung, Srtp = SrtpArt(n.Sdp),
            Websocket = n.Websocket, Kandidaten = Kandidaten(n.Sdp),
            File = Path.GetFileName(datei), FilePath = datei,
            Folder = Path.GetFileName(Path.GetDirectoryName(datei)) ?? "",
        };
    }

    /// <summary>Aus einer Datei die SIP-Nachrichten, SDP-Angebote, RTP- und RTCP-Pakete der genannten Aufrufe,
    /// samt SRTP-Stand und DTLS-Aushandlungen.</summary>
    public static Mediendaten Medien(string datei, IReadOnlyCollection<string> callIds, string server,
                                     IReadOnlyCollection<int> ports, Schluesselbund? bund = null)
    {
        var d = new Mediendaten();
        var srtp = new Srtpentschluesseler();
        var ids = callIds.ToHashSet(StringComparer.Ordinal);
        var medienports = ports.ToHashSet();
        var kapsel = new Webrtcerkennung();
        var dns = new Dnsleser();
        // The same ring goes to Dtlssrtp and to Durchgang. Durchgang keeps a ring flagged as an
        // overlay rather than layering another on top.
        var eigen = (bund ?? Schluesselbund.Aktuell).Ueberlagern();
        var dtls = new Dtlssrtp(eigen);

        // Die Entkapselung sitzt vor der Auswertung; die Handshake-Pakete leitet sie an die DTLS-Aushandlung.
        foreach (var (tp, n) in Durchgang(datei, eigen))
        {
            var mp = tp;
            // UDP packets without SIP are tried as DNS first. The remainder go through WebRTC
            // unwrapping, which passes handshake packets to the DTLS negotiation through the
            // callback; null means nothing is left to evaluate.
            if (n == null && tp.Art == Transport.Udp)
            {
                // DNS before the INVITE is part of the call setup.
                if (dns.Lesen(tp) is { } antwort) { d.Dns.Add(antwort); continue; }
                var roh = kapsel.Aufnehmen(tp, p => { dtls.Aufnehmen(p, srtp); });
                if (roh == null) continue;
                mp = roh;
            }
            if (n != null)
            {
                // Jedes SDP lehrt die Entschlüsselung, auch das von Aufrufen außerhalb der Auswahl.
                srtp.SdpLernen(n);
                // Only the selected calls, and only messages with a method or status, are kept as
                // SIP.
                if (ids.Contains(n.CallId) && (n.Methode.Length > 0 || n.Status.Length > 0)) d.Sip.Add(n);
                if (ids.Contains(n.CallId) && n.Sdp is { } s && (s.Verbindung.Length > 0 || s.Medien.Count > 0))
                {
                    var angebot = SdpAngebotAus(n, s);
                    if (angebot != null) d.Sdp.Add(angebot);
                }
            }
            else if (mp.Art == Transport.Udp && server.Length != 0 && medienports.Count != 0
                     && (mp.Quelle == server || mp.Ziel == server)
                     && (medienports.Contains(mp.Quellport) || medienports.Contains(mp.Zielport)))
            {
                // Nur Ströme von und zu dem Media Server, den die Aufrufe genannt haben, und auf einem ihrer
                // Medienports.
                var rtcp = Medienleser.IstRtcp(mp.Nutzlast);
                // Decryption happens only when the SRTP state recognises the flow. An RTCP packet
                // that fails to decrypt is dropped, while the decrypted RTP result replaces the
                // packet.
                if (srtp.IstSrtp(mp))
                {
                    if (rtcp) { var r = srtp.Rtcp(mp); if (r == null) continue; mp = r; }
                    else if (Medienleser.IstRtp(mp.Nutzlast)) mp = srtp.Rtp(mp);
                }
                if (rtcp)
                {
                    var rt = Medienleser.Rtcp(mp);
                    if (rt != null) d.Rtcp.Add(rt);
                }
                else
                {
                    var r = Medienleser.Rtp(mp, true);
                    if (r != null) d.Rtp.Add(r);
                }
            }
        }
        // DTLS-Aushandlungen zählen nur, wenn auch die Antwort des Servers gesehen wurde.
        foreach (var (ssrc, stand) in srtp.Stand) d.Srtp[ssrc] = stand;
        d.Dtls.AddRange(dtls.Handshakes.Where(h => h.ServerRandom != null));
        return d;
    }

    public static List<RtpPaket> AlleRtp(string datei) => AlleMedien(datei).Rtp;

    /// <summary>
    /// Unlike Medien, this path has no server or port filter and no SRTP decryption; it uses only
    /// UDP packets that carried no SIP.
    /// </summary>
    public static (List<RtpPaket> Rtp, Webrtcerkennung Webrtc) AlleMedien(string datei)
    {
        var rtp = new List<RtpPaket>(); var webrtc = new Webrtcerkennung();
        foreach (var (tp0, n) in Durchgang(datei))
        {
            var tp = tp0;
            if (n == null && tp.Art == Transport.Udp)
            {
                var roh = webrtc.Aufnehmen(tp, null);
                if (roh == null) continue;
                tp = roh;
                // A packet that came back unchanged from unwrapping is skipped when either of its
                // ports is flagged by IstFremdport; unwrapped packets are kept whatever their
                // ports.
                if (ReferenceEquals(roh, tp0) && (Medienleser.IstFremdport(roh.Quellport) || Medienleser.IstFremdport(roh.Zielport))) continue;
                // RTCP is skipped, so only RTP is collected.
                if (!Medienleser.IstRtcp(tp.Nutzlast))
                {
                    var r = Medienleser.Rtp(tp, false);
                    if (r != null) rtp.Add(r);
                }
            }
        }
        return (rtp, webrtc);
    }

    /// <summary>
    /// Builds an offer from the first m-line and the media attributes. For example, "audio 49170/2
    /// RTP/AVP 0 8 101" gives Port 49170 and Formate [0, 8, 101].
    /// </summary>
    internal static SdpAngebot? SdpAngebotAus(Sipnachricht n, Sdpinhalt sdp)
    {
        // m=audio <Port> RTP/AVP <Formate …>; rtpmap/fmtp/ptime/rtcp/Richtung der Medienattribute.
        var m = (sdp.Medien.Count > 0 ? sdp.Medien[0] : "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var angebot = new SdpAngebot
        {
            Zeit = n.Epoche, CallId = n.CallId, Absender = n.Quelle,
            Art = n.Methode.Length > 0 ? n.Methode : n.Status,
            Adresse = sdp.Verbindung.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "",
            Port = (m.Length > 1 && int.TryParse(m[1].Split('/')[0], out var p)) ? p : 0,
        };
        // Payload formats start at the fourth token, after media, port and protocol.
        for (int i = 3; i < m.Length; i++)
            if (int.TryParse(m[i], out var pt)) angebot.Formate.Add(pt);
        foreach (var raw in sdp.Medienattribute)
        {
            var a = raw.Trim();
            if (a.StartsWith("rtpmap:", StringComparison.OrdinalIgnoreCase))
            {
                var wert = a[7..].Split(' ', 2);
                if (wert.Length == 2 && int.TryParse(wert[0], out var pt))
                {
                    var kodek = wert[1].Split('/');
                    // "101 telephone-event/8000" sets Rtpmap[101] to ("telephone-event", 8000). A
                    // missing or unparsable rate falls back to 8000, and a later line for the same
                    // type overwrites an earlier one.
                    angebot.Rtpmap[pt] = (kodek[0], kodek.Length > 1 && int.TryParse(kodek[1], out var hz) ? hz : 8000);
                }
            }
            else if (a.StartsWith("fmtp:", StringComparison.OrdinalIgnoreCase))
            {
                var wert = a[5..].Split(' ', 2);
                if (wert.Length == 2 && int.TryParse(wert[0], out var pt)) angebot.Fmtp[pt] = wert[1];
            }
            else if (a.StartsWith("ptime:", StringComparison.OrdinalIgnoreCase) && int.TryParse(a[6..], out var pt))
                angebot.Ptime = pt;
            else if (a.StartsWith("rtcp:", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(a[5..].Split(' ')[0], out var rp))
                angebot.RtcpPort = rp;
            else if (a is "sendrecv" or "sendonly" or "recvonly" or "inactive")
                angebot.Richtung = a;
        }
        // Without a usable m-line port there is no offer, and the caller adds nothing.
        return angebot.Port > 0 ? angebot : null;
    }

}
