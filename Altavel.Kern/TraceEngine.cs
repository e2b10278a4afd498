namespace Altavel.Kern;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Altavel.Kern.Mitschnitt;

public static class TraceEngine
{

    public static readonly string[] CaptureExtensions = ["*.pcap", "*.pcapng", "*.cap"];

    /// <summary>Zeitstempel im Dateinamen eines Mitschnitts ("YYYYMMDDhhmmss").</summary>
    private static readonly Regex CaptureFileTimestampRegex =
        new(@"(\d{14})", RegexOptions.Compiled);

    /// <summary>Alle Mitschnittdateien (*.pcap, *.pcapng, *.cap) in den Ordnern, auch in Unterordnern.</summary>
    public static IEnumerable<string> CollectCaptureFiles(IEnumerable<string> folders)
    {
        foreach (var folder in folders)
        {
            // Missing folders are skipped silently. A file matching several patterns is yielded
            // once per match, and the callers remove the duplicates.
            if (!Directory.Exists(folder)) continue;
            foreach (var ext in CaptureExtensions)
                foreach (var f in Directory.EnumerateFiles(folder, ext, SearchOption.AllDirectories))
                    yield return f;
        }
    }

    /// <summary>
    /// Zeitpunkt aus dem Dateinamen "YYYYMMDDhhmmss"; ohne passenden Namen <c>null</c>.
    /// </summary>
    public static DateTime? CaptureFileTimestamp(string path)
    {
        var m = CaptureFileTimestampRegex.Match(Path.GetFileNameWithoutExtension(path));
        if (!m.Success) return null;
        return DateTime.TryParseExact(
            m.Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var dt) ? dt : null;
    }

    /// <summary>
    /// Wählt aus den Mitschnittdateien die aus, die das Zeitfenster <paramref name="lo"/>–<paramref name="hi"/>
    /// berühren können — über die Zeitstempel im Namen, ohne Mitschnitt zu öffnen. Die Nachbardateien
    /// einer Treffer-Datei werden mitgenommen.
    /// </summary>
    /// <remarks>
    /// Mitschnitte ohne Zeitstempel im Namen werden nie weggefiltert — sicherheitshalber
    /// mitsortiert und geöffnet.
    /// </remarks>
    public static List<string> FilterCapturesByWindow(IReadOnlyList<string> captureFiles, DateTime? lo, DateTime? hi)
    {
        // If either bound is missing, all files are returned in their original order.
        if (lo == null || hi == null) return captureFiles.ToList();  // kein Fenster → alles
        // Files without a name timestamp sort first as DateTime.MinValue. Each timestamped file is
        // then compared with the file after it in time order.
        var files = captureFiles.Select(p => (p, ts: CaptureFileTimestamp(p)))
            .OrderBy(f => f.ts ?? DateTime.MinValue).ToList();
        // Eine Datei reicht bis zum Beginn der folgenden Datei.
        var keep = new HashSet<int>();
        for (var i = 0; i < files.Count; i++)
        {
            var t = files[i].ts;
            if (t == null) { keep.Add(i); continue; }         // ohne Zeitstempel: mitnehmen, nie verlieren
            // A file is taken to run until the next file starts. The last file, or one followed by
            // a file without a timestamp, stays open-ended. Example: files at 10:00 and 10:15 with
            // a window of 10:05–10:06 keep the 10:00 file, because its end at 10:15 is not before
            // 10:05.
            var end = i + 1 < files.Count ? files[i + 1].ts ?? DateTime.MaxValue : DateTime.MaxValue;
            if (end < lo || t > hi) continue;
            keep.Add(i);
            // The file names only give start times, so the neighbours on both sides are kept. This
            // covers calls that cross a file boundary.
            if (i > 0) keep.Add(i - 1);   // Nachbarn an der Grenze mitnehmen
            if (i + 1 < files.Count) keep.Add(i + 1);
        }
        return keep.OrderBy(i => i).Select(i => files[i].p).ToList();
    }

    /// <summary>SIP-Pakete aus einer Datei.</summary>
    public static List<SipPacket> ExtractSip(string pcap) => Mitschnittleser.SipUndDns(pcap).Sip;

    /// <summary>SIP und DNS in einem Durchlauf.</summary>
    public static Siplesung ExtractSipUndDns(string pcap) => Mitschnittleser.SipUndDns(pcap);

    /// <summary>Call-ID ohne Domain-Anteil — "0F7C81E0...C5E8C@172.20.20.8" → "0F7C81E0...C5E8C".</summary>
    public static string CallIdShort(string callId)
    {
        if (string.IsNullOrEmpty(callId)) return "";
        var at = callId.IndexOf('@');
        // A Call-ID without '@' is returned unchanged.
        return at < 0 ? callId : callId[..at];
    }

    /// <summary>RTP-Ströme im Zeitraum markieren (überlappend) — ohne Neulesen der Mitschnitte.</summary>
    public static void MarkRelevant(IEnumerable<RtpStream> streams, DateTime? lo, DateTime? hi)
    {
        foreach (var s in streams)
            s.Relevant = lo != null && hi != null
                && s.Start != null && s.End != null
                && s.End >= lo && s.Start <= hi;
    }

    /// <summary>Dialoge (nach Call-ID gruppiert, Medienendpunkte aus SDP) aus SIP-Paketen ableiten.</summary>
    public static List<SipDialog> BuildDialogs(IEnumerable<SipPacket> packets)
    {
        var dialogsByKey = new Dictionary<string, SipDialog>();
        foreach (var pkt in packets)
        {
            if (string.IsNullOrEmpty(pkt.CallId)) continue;
            if (!dialogsByKey.TryGetValue(pkt.CallId, out var d)) dialogsByKey[pkt.CallId] = d = new SipDialog { CallId = pkt.CallId };
            d.Messages.Add(pkt);
            if (pkt.Source.Length > 0) d.Ips.Add(pkt.Source);
            if (pkt.Destination.Length > 0) d.Ips.Add(pkt.Destination);
            // Each endpoint is added only once per dialog. Port 0 or an empty address is ignored.
            if (pkt.SdpAddress.Length > 0 && pkt.SdpPort > 0 && !d.MediaEndpoints.Contains((pkt.SdpAddress, pkt.SdpPort)))
                d.MediaEndpoints.Add((pkt.SdpAddress, pkt.SdpPort));
            // Kandidaten aus dem SDP.
            foreach (var k in pkt.Kandidaten)
                if (!d.MediaEndpoints.Contains(k)) d.MediaEndpoints.Add(k);
        }
        return [.. dialogsByKey.Values];
    }

    /// <summary>RTP-Ströme (Quelle/Ziel, Port, Dauer, Paketverlust, SSRC, Codec, MOS je Strom) aus einer Datei.</summary>
    public static List<RtpStream> AnalyzeRtpStreams(string pcap) => Stromuebersicht.Messen(pcap);

    /// <summary>
    /// Teilströme mit gleichen Endpunkten und gleichem Medientyp zu Ketten verbinden, solange zwischen
    /// ihnen höchstens 30 Sekunden liegen.
    /// </summary>
    public static List<RtpStream> MergeStreams(IEnumerable<RtpStream> streams)
    {
        // Gruppieren nach Endpunkten + Medientyp; innerhalb der Gruppe zeitlich verbinden.
        var ketten = new List<List<RtpStream>>();
        foreach (var g in streams.GroupBy(s => (s.Source, s.SourcePort, s.Destination, s.DestinationPort, Video: s.Codec == "Video")))
        {
            List<RtpStream>? kette = null;
            foreach (var s in g.OrderBy(s => s.Start ?? DateTime.MinValue))
            {
                // This takes the latest End in the whole chain, not the End of the last element.
                // Overlapping fragments would otherwise open a gap that does not exist.
                var zuletzt = kette?.Max(x => x.End);
                // A fragment with no Start, or a chain with no End at all, is always joined. A gap
                // of exactly 30 s still joins.
                if (kette != null && (s.Start == null || zuletzt == null || (s.Start.Value - zuletzt.Value).TotalSeconds <= 30)) kette.Add(s);
                else ketten.Add(kette = [s]);
            }
        }
        // Merged streams without a Start come last; the others are ordered by time.
        return ketten.Select(Vereinen).OrderBy(s => s.Start == null).ThenBy(s => s.Start).ToList();
    }

    /// <summary>
    /// Ströme mit gleichen Endpunkten und gleicher Call-ID zu einem Strom vereinen; Ströme ohne Call-ID
    /// bleiben einzeln.
    /// </summary>
    public static List<RtpStream> NachAnrufVereinen(IReadOnlyList<RtpStream> streams)
    {
        var ergebnis = new List<RtpStream>();
        // The new Guid puts every stream without a Call-ID in its own group, so those streams are
        // never joined. The "#Video" suffix keeps the audio and video of one call apart.
        foreach (var g in streams.GroupBy(s => s.CallId.Length > 0
            ? (s.Source, s.SourcePort, s.Destination, s.DestinationPort, s.CallId + (s.Codec == "Video" ? "#Video" : ""))
            : (s.Source, s.SourcePort, s.Destination, s.DestinationPort, Guid.NewGuid().ToString())))
        {
            var teile = g.ToList();
            if (teile.Count == 1)
            {
                ergebnis.Add(teile[0]);
                continue;
            }
            var vereint = Vereinen(teile);
            // Vereinen does not carry over the call link, so it is copied from the first part. All
            // parts share the same Call-ID.
            vereint.CallId = teile[0].CallId;
            vereint.CallNumbers = teile[0].CallNumbers;
            ergebnis.Add(vereint);
        }
        return ergebnis;
    }

    /// <summary>Teilströme zu einem Strom zusammenfassen; Kennzahlen und MOS neu berechnen.</summary>
    private static RtpStream Vereinen(List<RtpStream> g)
    {
        var erster = g.First();
        // A fragment may already hold a comma-separated SSRC list from an earlier merge, so the
        // lists are split before Distinct.
        var ssrcs = g.SelectMany(x => x.Ssrc.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct();
        var pakete = g.Sum(x => x.Packets);
        var v = new RtpStream
        {
            Source = erster.Source,
            SourcePort = erster.SourcePort,
            Destination = erster.Destination,
            DestinationPort = erster.DestinationPort,
            Ssrc = string.Join(", ", ssrcs),
            Codec = erster.Codec,
            File = erster.File,
            Folder = erster.Folder,
            Webrtc = g.Select(x => x.Webrtc).FirstOrDefault(w => w.Length > 0) ?? "",
            Packets = pakete,
            Lost = g.Sum(x => x.Lost),
            ZuSpaet = g.Sum(x => x.ZuSpaet),
            NichtAufgezeichnet = g.Sum(x => x.NichtAufgezeichnet),
            MinJitterMs = g.Min(x => x.MinJitterMs),
            MeanJitterMs = pakete > 0 ? g.Sum(x => x.MeanJitterMs * x.Packets) / pakete : 0.0,
            MaxJitterMs = g.Max(x => x.MaxJitterMs),
            MaxDeltaMs = g.Max(x => x.MaxDeltaMs),
            Start = g.Min(x => x.Start),
            End = g.Max(x => x.End),
            Verlustsekunden = g.SelectMany(x => x.Verlustsekunden).ToList(),
            TaktdriftPpm = g.Where(x => x.TaktdriftPpm.HasValue).MaxBy(x => x.DurationSeconds)?.TaktdriftPpm,
        };
        // Lost packets count in the denominator. Example: 990 received and 10 lost give 1 %.
        var gesamt = v.Packets + v.Lost;
        v.LostPercent = gesamt > 0 ? 100.0 * v.Lost / gesamt : 0.0;
        if (v.Start != null && v.End != null)
            v.DurationSeconds = (v.End.Value - v.Start.Value).TotalSeconds;
        // Late packets count as lost for the MOS, but they are not included in LostPercent.
        v.Mos = EstimateMos(gesamt > 0 ? 100.0 * (v.Lost + v.ZuSpaet) / gesamt : 0.0, v.MeanJitterMs);
        v.Rating = RateMos(v.Mos);
        return v;
    }

    /// <summary>
    /// <paramref name="streams"/> mit SIP-Dialogen verknüpfen (SDP-IP:Port → Call-ID + Nummern).
    /// </summary>
    public static void LinkStreamsToCalls(IReadOnlyList<RtpStream> streams, IReadOnlyList<SipDialog> dialogs)
    {
        var byEp = new Dictionary<string, List<SipDialog>>();
        foreach (var d in dialogs)
            foreach (var (ip, port) in d.MediaEndpoints)
            {
                // The "ip:port" key must have the same form as SrcEndpoint and DstEndpoint for
                // lookups to match.
                var k = $"{ip}:{port}";
                if (!byEp.TryGetValue(k, out var l)) byEp[k] = l = [];
                l.Add(d);
            }

        foreach (var s in streams)
        {
            var cand = new List<SipDialog>();
            if (byEp.TryGetValue(s.SrcEndpoint, out var a)) cand.AddRange(a);
            // A dialog can match on either end of the stream. Distinct below drops a dialog that
            // matches both.
            if (byEp.TryGetValue(s.DstEndpoint, out var b)) cand.AddRange(b);
            // mehrdeutig → zeitlich (überlappend bevorzugt, sonst nächstgelegen)
            if (cand.Count == 0) continue;
            // A dialog that overlaps the stream in time wins. Otherwise the nearest dialog start
            // wins. A dialog with no Start is measured from DateTime.MaxValue, so it ranks last
            // among non-overlapping candidates.
            var dialog = cand.Distinct()
                .OrderByDescending(d => DialogOverlapsStream(d, s) ? 1 : 0)
                .ThenBy(d => Math.Abs(((d.Start ?? DateTime.MaxValue) - (s.Start ?? DateTime.MinValue)).TotalSeconds))
                .First();
            s.CallId = CallIdShort(dialog.CallId);
            s.CallNumbers = DeriveCallNumbers(dialog);
        }
    }

    /// <summary>Überlappen Dialog und Strom zeitlich? Ohne vollständige Zeiten: nein.</summary>
    private static bool DialogOverlapsStream(SipDialog d, RtpStream s)
        => d.Start != null && d.End != null && s.Start != null && s.End != null
           && d.End >= s.Start && d.Start <= s.End;

    /// <summary>
    /// Rufnummern eines Dialogs aus From/To aller Nachrichten, je Nummer einmal; Formen mit mehr Ziffern zuerst.
    /// </summary>
    private static List<CallNumberRef> DeriveCallNumbers(SipDialog d)
    {
        var here = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<(CallNumberRef, int)>();
        foreach (var m in d.Messages)
            foreach (var (name, role) in new (string, CallNumberRole)[]
                { (m.FromUser, CallNumberRole.Origination), (m.ToUser, CallNumberRole.Destination),
                  (m.FromAddr, CallNumberRole.Origination), (m.ToAddr, CallNumberRole.Destination) })
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                // This strips the domain and any scheme prefix such as "sip:" before the colon.
                var user = name.Split('@')[0];
                var gb = user.LastIndexOf(':');
                if (gb >= 0) user = user[(gb + 1)..];
                if (PhoneNumber.Variants(user).Count == 0) continue;   // Kennung, nicht Nummer
                var canon = PhoneNumber.Canonical(user);
                // Duplicates are removed by canonical form. The first occurrence keeps its role,
                // and From comes before To within each message.
                if (canon.Length == 0 || !here.Add(canon)) continue;
                ordered.Add((new CallNumberRef { Number = canon, Role = role },
                    user.Count(char.IsDigit)));                        // mehr Ziffern zuerst
            }
        // The ordering is stable, so numbers with equal digit counts keep their message order.
        return ordered.OrderByDescending(x => x.Item2).Select(x => x.Item1)
            .ToList();
    }

    /// <summary>Alle Mitschnitte der Ordner auswerten (ohne Doppelte).</summary>
    public static MediaScan AnalyzeAllStreams(IEnumerable<string> folders, ProgressReporter? progress = null)
        => AnalyzeFiles(CollectCaptureFiles(folders).Distinct().ToList(), progress);

    /// <summary>
    /// RTP-Ströme und SIP-Dialoge aus den Dateien lesen, Ströme verbinden, Anrufen zuordnen und nach MOS
    /// sortieren (schlechteste zuerst, ohne MOS zuletzt).
    /// </summary>
    public static MediaScan AnalyzeFiles(IReadOnlyList<string> captures, ProgressReporter? progress = null, CancellationToken abbruch = default)
    {
        // No files gives an empty scan without starting any parallel work.
        if (captures.Count == 0) return new MediaScan { CaptureCount = 0 };

        // pro Quelldatei einmal lesen (parallel, höchstens 4 gleichzeitig).
        var perFileRtp = new List<RtpStream>[captures.Count];
        var perFileSip = new List<SipPacket>[captures.Count];
        var done = 0;
        Parallel.For(0, captures.Count, new ParallelOptions
        { MaxDegreeOfParallelism = 4,
            CancellationToken = abbruch },
        i =>
        {
            // A file that cannot be read adds empty lists, and the scan carries on with the other
            // files.
            try { perFileRtp[i] = AnalyzeRtpStreams(captures[i]); }
            catch (Exception) { perFileRtp[i] = []; }
            try { perFileSip[i] = Anrufsuche.SipLesen(captures[i]); }
            catch { perFileSip[i] = []; }
            var d = Interlocked.Increment(ref done);
            // Progress counts finished files in any order. Example: 3 of 8 files gives 37 %.
            progress?.Invoke($"{d}/{captures.Count}: {Path.GetFileName(captures[i])}", (int)(d * 100.0 / captures.Count));
        });

        var allStreams = perFileRtp.SelectMany(x => x).ToList();
        var sipPackets = perFileSip.SelectMany(x => x).ToList();
        // The order matters. Linking uses the merged start and end times, and NachAnrufVereinen
        // groups by the CallId that linking has just set.
        var merged = MergeStreams(allStreams);
        LinkStreamsToCalls(merged, BuildDialogs(sipPackets));
        merged = NachAnrufVereinen(merged);
        // A Mos of 0 or less counts as unknown and sorts after every rated stream. The worst MOS
        // comes first.
        merged.Sort((a, b) => (a.Mos <= 0 ? double.MaxValue : a.Mos)
            .CompareTo(b.Mos <= 0 ? double.MaxValue : b.Mos));
        return new MediaScan { CaptureCount = captures.Count, Streams = merged };
    }

    /// <summary>MOS aus Paketverlust (%) und mittlerem Jitter (ms).</summary>
    public static double EstimateMos(double lossPercent, double meanJitterMs) => EstimateMos(lossPercent, meanJitterMs, 0);

    /// <summary>MOS aus Paketverlust (%), mittlerem Jitter (ms) und zusätzlicher Einweglatenz (ms).</summary>
    public static double EstimateMos(double lossPercent, double meanJitterMs, double einwegMs)
    {
        // E-Modell nach ITU-T G.107 (R-Faktor → MOS), vereinfacht.
        var einweg = meanJitterMs * 2.0 + 10.0 + Math.Max(0.0, einwegMs);
        // The two branches meet at 160 ms, where both give 89.2. Example: 20 ms jitter gives a
        // one-way delay of 50 ms and r = 91.95. With 1 % loss, r = 89.45 and the MOS is about
        // 4.33.
        double r = einweg < 160.0 ? 93.2 - einweg / 40.0 : 93.2 - (einweg - 120.0) / 10.0;
        r -= lossPercent * 2.5;
        r = Math.Clamp(r, 0, 100);
        // r is clamped to 0..100 first, so this cubic term stays within range. The final clamp
        // caps the MOS at 4.5.
        double mos = 1.0 + 0.035 * r + r * (r - 60.0) * (100.0 - r) * 7.0e-6;
        return Math.Clamp(mos, 1.0, 4.5);
    }

    /// <summary>Bewertung eines MOS-Werts; 0 oder weniger gilt als unbekannt.</summary>
    public static QualityRating RateMos(double mos)
    {
        // These bands follow the usual MOS classes: 4.0 and above is good, and below 3.1 is bad.
        if (mos <= 0) return QualityRating.Unknown;
        if (mos >= 4.0) return QualityRating.Good;
        if (mos >= 3.6) return QualityRating.Fair;
        if (mos >= 3.1) return QualityRating.Poor;
        return QualityRating.Bad;
    }

    /// <summary>SSRC-Schreibweisen (<c>0x...</c>, dezimal, hex) auf eine gemeinsame Hexform (8 Stellen) bringen.</summary>
    public static string NormSsrc(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return "";
        try
        {
            // A string made only of digits is read as decimal before hex, so "12345678" becomes
            // 00bc614e. A string that cannot be parsed is returned lowercased as it stands.
            uint v = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt32(s, 16)
                : (uint.TryParse(s, out var d) ? d : Convert.ToUInt32(s.TrimStart('0', 'x'), 16));
            return v.ToString("x8");
        }
        catch { return s.ToLowerInvariant(); }
    }

    /// <summary>Unix-Sekunden (Text) in einen Zeitpunkt; nicht lesbar → <c>null</c>.</summary>
    internal static DateTime? EpochToDate(string s)
        => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ep)
            ? Zeit.Aus(ep) : null;
}
