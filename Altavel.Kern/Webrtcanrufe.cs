/*
 * Builds calls from WebRTC streams that carry no Call-ID. Streams are grouped by unordered
 * endpoint pair and split into conversations by time gaps. Each conversation becomes a synthetic
 * call hit with a constructed Call-ID, the chosen server endpoint and its capture files. The
 * per-address stream counts and the file-name map are computed once and used for every pair.
 */
namespace Altavel.Kern;

/// <summary>
/// WebRTC-Anrufbildung für Ströme ohne SIP-Signalisierung: Ströme eines
/// Endpunktpaars, die höchstens 30 s auseinanderliegen, bilden ein Gespräch.
/// Als Server gilt der Endpunkt, dessen Adresse in mehr Strömen vorkommt,
/// bei Gleichstand der mit dem niedrigeren Port.
/// </summary>
public static class Webrtcanrufe
{
    public static List<(Anruftreffer Treffer, List<RtpStream> Mitglieder)> Bilden(
        IReadOnlyList<RtpStream> streams, IReadOnlyList<string> dateien)
    {
        var webrtc = streams.Where(s => s.Webrtc.Length > 0 && s.CallId.Length == 0).ToList();
        var geordnet = new List<(Anruftreffer Treffer, List<RtpStream> Mitglieder)>();
        if (webrtc.Count == 0)
            return geordnet;

        // Counts how often each address appears as source or destination across the WebRTC
        // streams, for choosing the server side.
        var zahl = webrtc.SelectMany(s => new[] { s.Source, s.Destination })
            .GroupBy(ip => ip, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // Nach dem Dateinamen, nicht nach dem Pfad: kamen die Mitschnitte zweimal,
        // ist der zweite nicht weniger da, weil der andere Pfad durch die Eingaben läuft.
        var dateiJeName = dateien.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key ?? "", g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Endpunktpaare, ungerichtet.
        foreach (var nachPaar in webrtc.GroupBy(s => string.CompareOrdinal(s.SrcEndpoint, s.DstEndpoint) < 0
                     ? (a: s.SrcEndpoint, b: s.DstEndpoint) : (a: s.DstEndpoint, b: s.SrcEndpoint)))
        {
            List<List<RtpStream>> gespraeche = [];
            // Streams are ordered by start, with a missing start first. A stream joins the last
            // conversation when it starts at most 30 s after that conversation's latest end, and
            // overlaps also join. A stream without a start always opens a new conversation. For
            // example, an end at 10:00:20 and a next start at 10:00:45 give a 25 s gap, so both
            // belong to one call.
            foreach (var s in nachPaar.OrderBy(s => s.Start ?? DateTime.MinValue))
            {
                var letztesGespraech = gespraeche.LastOrDefault();
                var letztesEnde = letztesGespraech?.Max(x => x.End ?? DateTime.MinValue);
                if (letztesGespraech is not null && s.Start is { } stBeginn
                    && letztesEnde is { } ltEnde && (stBeginn - ltEnde).TotalSeconds <= 30)
                    letztesGespraech.Add(s);
                else
                    gespraeche.Add([s]);
            }

            foreach (var mitglieder in gespraeche)
            {
                var (erster, zweiter) = nachPaar.Key;
                var ersterIp = Endpunkt.IpVon(erster);
                var zweiterIp = Endpunkt.IpVon(zweiter);
                var ersterZ = zahl.GetValueOrDefault(ersterIp);
                var zweiterZ = zahl.GetValueOrDefault(zweiterIp);
                var ersterIstServer = ersterZ != zweiterZ ? ersterZ > zweiterZ : Port(erster) < Port(zweiter);
                var server = ersterIstServer ? erster : zweiter;
                var gegenseite = ersterIstServer ? zweiter : erster;
                var beginn = mitglieder.Min(s => s.Start);
                var ende = mitglieder.Max(s => s.End);

                // The Call-ID has the form webrtc:<other side>~<server>@<start as yyyyMMddHHmmss>.
                // The server endpoint becomes the only media endpoint.
                var sip = new SipDialog { CallId = $"webrtc:{gegenseite}~{server}@{beginn:yyyyMMddHHmmss}" };
                sip.MediaEndpoints.Add((Endpunkt.IpVon(server), Port(server)));

                var t = new Anruftreffer
                {
                    Anfrage = new Anrufanfrage(null, "", ""),
                    Extern = sip,
                    Art = Anrufart.Webrtc,
                    Server = Endpunkt.IpVon(server),
                    NummerA = gegenseite,
                    NummerB = server,
                    Beginn = beginn,
                    Angenommen = beginn,
                    Ende = ende,
                };
                // A capture is linked only when the stream's File equals a file name key of the
                // map, compared case-insensitively.
                foreach (var datei in mitglieder.Select(s => s.File).Distinct())
                    if (dateiJeName.TryGetValue(datei, out var quelle))
                        t.Mitschnitte.Add(quelle);
                geordnet.Add((t, mitglieder));
            }
        }
        return geordnet;
    }

    private static int Port(string endpunkt)
    {
        var abschnitt = endpunkt[(endpunkt.LastIndexOf(':') + 1)..];
        return int.TryParse(abschnitt, out var zahl) ? zahl : 0;
    }
}
