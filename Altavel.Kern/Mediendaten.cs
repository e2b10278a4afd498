using System.Globalization;
using Altavel.Kern.Mitschnitt;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Kern;

/// An RTCP report-block row: Source Information of one media
/// source (Ssrc) in a SR/RR — loss and jitter, sender and receiver view.
public sealed record RtcpBlock(uint Ssrc, int Anteil, int Kumuliert, uint Jitter, uint Lsr, uint Dlsr);

/// A timestamped RTCP packet (SR/RR/...). The quality strip plots its report
/// blocks (what and when RTCP says, instead of inferring from RTP statistics)
/// and marks SR/BYE.
public sealed class RtcpPaket
{
    public double Zeit { get; init; }
    public string Quelle { get; init; } = "";
    public int Quellport { get; init; }
    public string Ziel { get; init; } = "";
    public int Zielport { get; init; }
    public uint Absender { get; init; }
    public bool IstSenderbericht { get; init; }
    /// Middle 32 bits of the NTP time of a sender report (RFC 3550 6.4) — together with the
    /// RTP clock and the DLSR this yields the true RTT and one-way delay (0 = no SR).
    public uint NtpMitte { get; init; }
    public List<RtcpBlock> Bloecke { get; } = [];
}

/// A timestamped SDP offer/answer: who describes which media where (RFC 3264).
public sealed class SdpAngebot
{
    public double Zeit { get; init; }
    public string CallId { get; init; } = "";
    /// Source address of the message carrying the SDP.
    public string Absender { get; init; } = "";
    /// SIP method (request) or status code (response) of the message carrying the SDP.
    public string Art { get; init; } = "";
    /// Ip address from the connection line (c=).
    public string Adresse { get; init; } = "";
    public int Port { get; init; }
    /// Payload types in the order offered.
    public List<int> Formate { get; } = [];
    /// rtpmap per payload type: (codec name, clock rate).
    public Dictionary<int, (string Name, int Hertz)> Rtpmap { get; } = new();
    /// Codec parameter lines (fmtp) per payload type.
    public Dictionary<int, string> Fmtp { get; } = new();
    /// Packetization interval in ms (a=ptime) — null = not offered.
    public int? Ptime { get; set; }
    /// a=rtcp port (RFC 3605 — the port of the companion stream, when not port+1).
    public int? RtcpPort { get; set; }
    /// sendrecv / sendonly / recvonly / inactive — the direction the sender
    /// of this offer announces (relevant to tell answer from offer).
    public string Richtung { get; set; } = "";
}

/// All tanks at once: RTP/RTCP packets, SIP messages, SDP offers. The media timeline
/// aligns the legs on its own time axis; signalling packets are extra marks on it.
public sealed class Mediendaten
{
    // TShark fields in column order — Zeile reads them by index.
    private static readonly string[] Felder =
    [
        "frame.time_epoch", "ip.src", "ipv6.src", "ip.dst", "ipv6.dst", "udp.srcport", "udp.dstport",
        "ip.dsfield.dscp", "rtp.ssrc", "rtp.seq", "rtp.timestamp", "rtp.p_type", "rtp.marker", "rtp.payload",
        "rtcp.pt", "rtcp.senderssrc", "rtcp.ssrc.identifier", "rtcp.ssrc.fraction", "rtcp.ssrc.cum_nr",
        "rtcp.ssrc.jitter", "rtcp.ssrc.lsr", "rtcp.ssrc.dlsr", "rtcp.timestamp.ntp.msw", "rtcp.timestamp.ntp.lsw",
        "sip.Call-ID", "sip.Method", "sip.Status-Code",
        "sdp.connection_info", "sdp.media", "sdp.media_attr",
    ];

    private const char Trenner = '\x1f';

    public List<RtpPaket> Rtp { get; } = [];
    public List<RtcpPaket> Rtcp { get; } = [];
    /// DNS responses from the captures.
    public List<DnsPaket> Dns { get; } = [];
    /// SDP offers/answers (RFC 3264) — signalling context for the timeline.
    public List<SdpAngebot> Sdp { get; } = [];
    public List<Sipnachricht> Sip { get; } = [];
    /// SRTP state per SSRC, merged from all files (a decrypted state wins).
    public Dictionary<uint, Srtpstand> Srtp { get; } = [];
    public List<Dtlshandshake> Dtls { get; } = [];
    public List<string> Dateien { get; } = [];

    /// Loads the media of the given files, selected by Call-ID or by server host
    /// + UDP port (RTCP on port+1).
    public static Mediendaten Lesen(IEnumerable<string> dateien, IEnumerable<string> callIds,
        string server, IEnumerable<int> serverports,
        ProgressReporter? fortschritt = null, System.Threading.CancellationToken abbruch = default)
    {
        var m = new Mediendaten();
        var ids = callIds.Where(c => c.Length > 0).Distinct().ToList();
        // Each server port also admits port+1, where RTCP of that stream runs; e.g. 5004 yields
        // 5004 and 5005.
        var ports = serverports.Where(p => p > 0).SelectMany(p => new[] { p, p + 1 }).Distinct().ToList();
        // Without a Call-ID and without a server host with ports there is nothing to select by, so
        // an empty result is returned without opening any file.
        if (ids.Count == 0 && (ports.Count == 0 || server.Length == 0)) return m;

        // The files are loaded in parallel (I/O-bound reading + decoding) and merged
        // in the original order — otherwise the cross-file deduplication depends on it.
        var liste = dateien.Distinct().ToList();
        // Slots are indexed by file position so that parallel completion order cannot change the
        // merge order below; a file that threw leaves its slot null.
        var jeDatei = new Mediendaten?[liste.Count];
        var fertig = 0;
        Parallel.For(0, liste.Count, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = abbruch }, i =>
        {
            try
            {
                jeDatei[i] = Mitschnittleser.Medien(liste[i], ids, server, ports);
            }
            catch (Exception)
            {
                // one broken file must not cancel the load of all the others
            }
            // Counted atomically because several workers finish at once; the percentage reaches
            // 100 only after the last file.
            var n = Interlocked.Increment(ref fertig);
            fortschritt?.Invoke($"RTP {n}/{liste.Count}: {Path.GetFileName(liste[i])}", (int)(n * 100.0 / liste.Count));
        });
        for (var i = 0; i < liste.Count; i++)
        {
            var d = jeDatei[i];
            if (d is null) continue;
            m.Rtp.AddRange(d.Rtp);
            m.Rtcp.AddRange(d.Rtcp);
            m.Sdp.AddRange(d.Sdp);
            m.Sip.AddRange(d.Sip);
            m.Dtls.AddRange(d.Dtls);
            m.Dns.AddRange(d.Dns);
            // The first state seen for an SSRC is kept unless a later file has it decrypted and
            // the kept one is not.
            foreach (var (ssrc, s) in d.Srtp)
                if (!m.Srtp.TryGetValue(ssrc, out var bisher) || (s.Entschluesselt && !bisher.Entschluesselt))
                    m.Srtp[ssrc] = s;
            m.Dateien.Add(liste[i]);
        }

        // Deduplication: the same packet can appear on several capture interfaces of
        // one site (a router often duplicates each wire by design) — those
        // are not two calls, but the same call recorded twice.
        var rtp = m.Rtp.GroupBy(p => (p.Zeit, p.Ssrc, p.Seq, p.Quellport)).Select(g => g.First()).OrderBy(p => p.Zeit).ToList();
        m.Rtp.Clear(); m.Rtp.AddRange(rtp);
        var rtcp = m.Rtcp.GroupBy(p => (p.Zeit, p.Quellport, p.Absender)).Select(g => g.First()).OrderBy(p => p.Zeit).ToList();
        m.Rtcp.Clear(); m.Rtcp.AddRange(rtcp);
        var sdp = m.Sdp.GroupBy(s => (s.Zeit, s.Port, s.Art)).Select(g => g.First()).OrderBy(s => s.Zeit).ToList();
        m.Sdp.Clear(); m.Sdp.AddRange(sdp);
        // A SIP message can appear on several interfaces — without thinning it
        // stands in the timeline twice.
        var sip = m.Sip.GroupBy(n => (n.Epoche, n.Quelle, n.Quellport, n.CSeq, n.Methode, n.Status))
            .Select(g => g.First()).OrderBy(n => n.Epoche).ToList();
        m.Sip.Clear(); m.Sip.AddRange(sip);
        return m;
    }

    /// Reads one TShark line and fills the tanks. A line without a valid time
    /// is skipped.
    public void Zeile(string roh)
    {
        if (string.IsNullOrEmpty(roh)) return;
        // Fields are tab-separated in the order of Felder; each field may itself hold several
        // occurrences joined by Trenner.
        var c = roh.Split('\t');
        // Short lines are padded with empty fields so every fixed index below can be read without
        // a range check.
        if (c.Length < Felder.Length) c = c.Concat(Enumerable.Repeat("", Felder.Length - c.Length)).ToArray();
        // Only an invariant-culture number is accepted, so a decimal comma in the time makes the
        // line be skipped.
        if (!double.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var zeit)) return;
        // IPv4 wins; the IPv6 column is used only when the IPv4 one is empty.
        var quelle = Erstes(c[1]).Length > 0 ? Erstes(c[1]) : Erstes(c[2]);
        var ziel = Erstes(c[3]).Length > 0 ? Erstes(c[3]) : Erstes(c[4]);
        var sport = Ganz(Erstes(c[5]));
        var dport = Ganz(Erstes(c[6]));

        // SDP before RTP: an offer contains the sending port in its media lines and
        // is never an RTP packet itself.
        if (c[24].Length > 0 && c[27].Length + c[28].Length > 0)
        {
            SdpLesen(zeit, quelle, c);
            return;
        }

        // Both SSRC and sequence number must be present for a packet to count as RTP.
        if (c[8].Length > 0 && c[9].Length > 0)
        {
            var pt = Ganz(Erstes(c[11]));
            // Comfort noise (PT 13) carries no codec payload.
            var nutz = pt != 13 && c[13].Length > 0 ? Hex(Erstes(c[13])) : null;
            Rtp.Add(new RtpPaket
            {
                Zeit = zeit, Quelle = quelle, Quellport = sport, Ziel = ziel, Zielport = dport,
                // No DSCP field → null (not available).
                Dscp = Erstes(c[7]).Length > 0 ? Ganz(Erstes(c[7])) : null,
                Ssrc = Ssrc(Erstes(c[8])), Seq = Ganz(Erstes(c[9])), Zeitstempel = (uint)Lang(Erstes(c[10])), Pt = pt,
                Marker = Erstes(c[12]) is "1" or "True" or "true", Nutzlast = nutz,
            });
            return;
        }

        if (c[14].Length > 0)
        {
            var arten = Liste(c[14]);
            var paket = new RtcpPaket
            {
                Zeit = zeit, Quelle = quelle, Quellport = sport, Ziel = ziel, Zielport = dport,
                Absender = Ssrc(Erstes(c[15])),
                IstSenderbericht = arten.Contains("200"),
                NtpMitte = Ntp(Erstes(c[22]), Erstes(c[23])),
            };
            // One packet can carry several report blocks — the field lists run in parallel.
            var anteile = Liste(c[17]); var quellen = Liste(c[16]); var verlust = Liste(c[18]);
            var jitter = Liste(c[19]); var lsr = Liste(c[20]); var dlsr = Liste(c[21]);
            // The fraction list drives the count; any other list that is shorter fills the missing
            // values with 0.
            for (var i = 0; i < anteile.Count; i++)
                paket.Bloecke.Add(new RtcpBlock(
                    i < quellen.Count ? Ssrc(quellen[i]) : 0,
                    Ganz(anteile[i]), i < verlust.Count ? Ganz(verlust[i]) : 0,
                    i < jitter.Count ? (uint)Lang(jitter[i]) : 0,
                    i < lsr.Count ? (uint)Lang(lsr[i]) : 0,
                    i < dlsr.Count ? (uint)Lang(dlsr[i]) : 0));
            Rtcp.Add(paket);
        }
    }

    /// SDP of a SIP message: connection address, the first media line and its attributes.
    private void SdpLesen(double zeit, string quelle, string[] c)
    {
        var verbindung = Erstes(c[27]);
        // m= line: media type, port, protocol, then the payload types.
        var medien = Erstes(c[28]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var d = new SdpAngebot
        {
            Zeit = zeit, CallId = Erstes(c[24]), Absender = quelle,
            Art = Erstes(c[25]).Length > 0 ? Erstes(c[25]) : Erstes(c[26]),
            Adresse = verbindung.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "",
            Port = medien.Length > 1 ? Ganz(medien[1]) : 0,
        };
        // Payload types begin at the fourth token; non-numeric formats are skipped.
        for (var i = 3; i < medien.Length; i++)
            if (int.TryParse(medien[i], out var ziffer)) d.Formate.Add(ziffer);
        foreach (var zeile in Liste(c[29]))
        {
            if (zeile.StartsWith("rtpmap:", StringComparison.OrdinalIgnoreCase))
            {
                var teile = zeile[7..].Split(' ', 2);
                if (teile.Length == 2 && int.TryParse(teile[0], out var pt))
                {
                    var felder = teile[1].Split('/');
                    // A missing or unparsable clock rate defaults to 8000 Hz.
                    d.Rtpmap[pt] = (felder[0], felder.Length > 1 && int.TryParse(felder[1], out var hz) ? hz : 8000);
                }
            }
            else if (zeile.StartsWith("fmtp:", StringComparison.OrdinalIgnoreCase))
            {
                var teile = zeile[5..].Split(' ', 2);
                if (teile.Length == 2 && int.TryParse(teile[0], out var pt)) d.Fmtp[pt] = teile[1];
            }
            else if (zeile.StartsWith("ptime:", StringComparison.OrdinalIgnoreCase) && int.TryParse(zeile[6..], out var ptime))
                d.Ptime = ptime;
            else if (zeile.StartsWith("rtcp:", StringComparison.OrdinalIgnoreCase) && int.TryParse(zeile[5..].Split(' ')[0], out var rtcpport))
                d.RtcpPort = rtcpport;
            else if (zeile is "sendrecv" or "sendonly" or "recvonly" or "inactive") d.Richtung = zeile;
        }
        // Offers with port 0 or no parsable port are dropped.
        if (d.Port > 0) Sdp.Add(d);
    }

    // ----- field accessor ------------------------------------------------------

    private static string Erstes(string s)
    {
        var i = s.IndexOf(Trenner);
        return i >= 0 ? s[..i] : s;
    }

    /// <summary>
    /// Empty and whitespace-only occurrences are dropped, so indices of parallel lists can drift
    /// when one field has gaps.
    /// </summary>
    private static List<string> Liste(string s) => s.Length == 0
        ? []
        : s.Split(Trenner).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>
    /// Unparsable input yields 0, so 0 also stands for "missing".
    /// </summary>
    private static int Ganz(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    private static long Lang(string s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Accepts hex with a 0x prefix or decimal; anything invalid or beyond 32 bits yields 0.
    /// </summary>
    public static uint Ssrc(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return 0;
        try
        {
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt32(s[2..], 16)
                : uint.TryParse(s, out var d) ? d : 0;
        }
        catch (FormatException) { return 0; }
        catch (OverflowException) { return 0; }
    }

    /// Middle 32 bits of an NTP timestamp from its two words (RFC 3550 6.4.1) — what the
    /// DLSR and the LSR of the receiver blocks refer to. 0 = not computable.
    public static uint Ntp(string msw, string lsw)
    {
        if (!ulong.TryParse(msw, out var m) || !ulong.TryParse(lsw, out var l)) return 0;
        // Low 16 bits of the seconds word followed by the high 16 bits of the fraction word; e.g.
        // msw 0x12345678 and lsw 0x9ABCDEF0 give 0x56789ABC.
        return (uint)(((m & 0xFFFF) << 16) | (l >> 16));
    }

    private static byte[]? Hex(string s)
    {
        // Colon-separated byte pairs are accepted; an odd or too short hex string yields null.
        s = s.Replace(":", "");
        if (s.Length < 2 || s.Length % 2 != 0) return null;
        try { return Convert.FromHexString(s); }
        catch (FormatException) { return null; }
    }
}
