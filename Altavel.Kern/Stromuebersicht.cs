/*
 * Builds the per-direction RTP stream overview of a capture. Packets are grouped by source and
 * destination address and port, each group is split into the parts returned by
 * `Streamauswertung.TonUndBild`, and each part is cut at pauses longer than `AnrufPause`. Every
 * remaining section is measured on its own. Losses on streams sent by the busiest address are
 * treated as capture gaps and subtracted from all measurements. Each measurement is then turned
 * into an `RtpStream` row, tagged as WebRTC when the detector knows the address pair.
 */
using System.Linq;
using Altavel.Kern.Mitschnitt;

namespace Altavel.Kern;

/// <summary>Die Datenstrom-Übersicht: die RTP-Ströme einer PCAP, je Richtung ausgewertet — Strom,
/// SSRC, Codec, Pakete, Verluste, Jitter, MOS und Bewertung.</summary>
public static class Stromuebersicht
{
    /// <summary>Die Lücke in Sekunden, die zwischen zwei Paketen einen neuen Abschnitt aufschlägt.</summary>
    public const double AnrufPause = 30;

    /// <summary>Alle RTP-Ströme einer PCAP.</summary>
    public static List<RtpStream> Messen(string pcap)
    {
        // The detector returned with the packets is passed on so `Auswerten` can tag WebRTC paths.
        var (pakete, webrtc) = Mitschnitt.Mitschnittleser.AlleMedien(pcap);
        return Auswerten(pakete, pcap, webrtc);
    }

    /// <summary>Die Datenstrom-Übersicht aus schon zerlegten Paketen.</summary>
    public static List<RtpStream> Auswerten(IReadOnlyList<RtpPaket> pakete, string pcap,
        Mitschnitt.Webrtcerkennung? webrtc = null)
    {
        // Traffic on port 53 (DNS) is dropped first. Each direction's parts are sorted by `Zeit`
        // and cut into sections, and sections under 5 packets are discarded.
        var teile = pakete
            .Where(p => p.Quellport != 53 && p.Zielport != 53)
            .GroupBy(p => (p.Quelle, p.Quellport, p.Ziel, p.Zielport))
            .SelectMany(g => Streamauswertung.TonUndBild(g.ToList())
                .Select(teil => (Key: g.Key, Pakete: teil)))
            .SelectMany(g => Abschnitte(g.Pakete.OrderBy(p => p.Zeit).ToList())
                .Select(a => (g.Key, Pakete: a)))
            .Where(x => x.Pakete.Count >= 5)
            .ToList();
        // Without any usable section there is nothing to measure, and `First()` below would throw
        // on an empty sequence.
        if (teile.Count == 0) return [];

        // The server is the address that occurs most often, counting each section's source and
        // destination once. For example, sections A→B, B→A and B→C give B three counts, so B wins;
        // on a tie the one met first is kept.
        var server = teile.SelectMany(g => new[] { g.Key.Item1, g.Key.Item3 }).GroupBy(ip => ip)
                          .OrderByDescending(x => x.Count()).First().Key;
        var messungen = teile.Select(g =>
        {
            // Every section is measured with the same role and an empty port table, whichever way
            // it runs.
            var s = Streamauswertung.Messen(Streamrolle.KundeZumServer, g.Pakete, true,
                new Dictionary<int, (string, int)>(), null);
            return (g.Key, Messung: s, vonUns: g.Key.Item1 == server);
        }).ToList();

        // Verluste auf den Strömen des Servers gelten als Lücken der Aufzeichnung und werden von
        // allen Messungen abgezogen.
        var luecken = messungen
            .Where(m => m.vonUns)
            .SelectMany(m => m.Messung.Verluste.Select(v =>
                (v.Item1.AddMilliseconds(-v.Item2 * m.Messung.PtimeMs - 500), v.Item1.AddMilliseconds(500))))
            .ToList();
        // Gaps are subtracted from every measurement, the server's own included.
        if (luecken.Count > 0)
            foreach (var m in messungen) m.Messung.AufzeichnungslueckenAbziehen(luecken);

        return messungen
           .Select(m =>
           {
               var s = AlsStream(m.Key, m.Messung, pcap);
               // The detector is asked with "address:port" strings for both ends.
               var weg = webrtc?.Weg($"{m.Key.Item1}:{m.Key.Item2}", $"{m.Key.Item3}:{m.Key.Item4}");
               if (weg is not null) s.Webrtc = weg.Turn ? "WebRTC über TURN" : "WebRTC";
               return s;
           })
           .ToList();
    }

    /// <summary>Ein Strom in Abschnitte zerlegen, an jeder Lücke von mehr als der Pause.</summary>
    private static IEnumerable<List<RtpPaket>> Abschnitte(List<RtpPaket> nachZeit)
    {
        // A new list is started after each yield, so a section already handed out is never changed
        // again.
        var rest = new List<RtpPaket>();
        foreach (var p in nachZeit)
        {
            // Only a gap strictly larger than `AnrufPause` splits. For example, packets at 0, 10
            // and 45 give the sections [0, 10] and [45].
            if (rest.Count > 0 && p.Zeit - rest[^1].Zeit > AnrufPause)
            {
                yield return rest;
                rest = [];
            }
            rest.Add(p);
        }
        if (rest.Count > 0) yield return rest;
    }

    /// <summary>Die SSRCs als Text.</summary>
    public static string SsrcText(IEnumerable<uint> ssrcs) =>
        string.Join(", ", ssrcs.Select(x => $"0x{x:X8}"));

    /// <summary>
    /// Negative loss counts and percentages are shown as 0. Minimum jitter is 0 when there are no
    /// jitter samples. `Verlustsekunden` keeps only history entries that have losses, and `Folder`
    /// is the name of the capture's directory, or "" when there is none.
    /// </summary>
    private static RtpStream AlsStream((string, int, string, int) k, Streamauswertung s, string pcap) =>
        new()
        {
            Source = k.Item1,
            SourcePort = k.Item2.ToString(),
            Destination = k.Item3,
            DestinationPort = k.Item4.ToString(),
            Ssrc = SsrcText(s.Ssrcs),
            Codec = s.Codec,
            Packets = s.Pakete,
            Lost = Math.Max(0, s.Verloren),
            LostPercent = Math.Max(0, s.VerlustProzent),
            MinJitterMs = s.Jitter.Count > 0 ? s.Jitter.Min() : 0,
            MeanJitterMs = s.JitterMittelMs,
            MaxJitterMs = s.JitterMaxMs,
            MaxDeltaMs = s.MaxAbstandMs,
            Start = s.Erstes,
            End = s.Letztes,
            DurationSeconds = s.DauerSekunden,
            ZuSpaet = s.ZuSpaet,
            NichtAufgezeichnet = s.NichtAufgezeichnet,
            TaktdriftPpm = s.TaktdriftPpm,
            Verlustsekunden = s.Verlauf.Where(v => v.Verloren > 0).Select(v => (v.Zeit, v.Verloren)).ToList(),
            Mos = s.Mos,
            Rating = s.Bewertung,
            File = Path.GetFileName(pcap),
            Folder = Path.GetFileName(Path.GetDirectoryName(pcap)) ?? ""
        };
}
