/*
 * Turns browser WebRTC statistics dumps into a list of Webrtcverbindung objects, each with
 * summarised media tracks, per-second histories and, for rtcstats dumps, SIP-over-WebSocket
 * messages. Lesen loads the text, unpacking .gz, and sends it to AusRtcstats when IstRtcstats
 * matches, otherwise to AusText. Both readers build, per connection, a map from report id to
 * property to Reihe (values plus matching timestamps). Both then hand that map to Auswerten, which
 * picks codec, candidate pair and encryption and builds one track per inbound or outbound RTP
 * report via VerlaufBauen. IstAbzug is a separate cheap check that looks only at the first
 * megabyte.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Altavel.Kern;

/// Liest WebRTC-Statistikabzüge des Browsers in eine Auswertung je
/// Verbindung und Medienspur. Das sind entweder ein Export mit der Wurzel
/// {"PeerConnections":{…}} oder ein zeilenweiser rtcstats-Abzug.
///
/// tlsVersion steht als Hex-Zahl im Abzug (FEFD = DTLS 1.2).
public static class Webrtcstatistik
{
    /// Kennt diese Schicht einen Abzug? Geprüft werden .txt, .json, .gz
    /// und .teil. Erkannt wird am Inhalt: Der Anfang ist entweder ein
    /// Objekt mit "PeerConnections" oder ein rtcstats-Abzug.
    ///
    /// Ist die Datei nicht lesbar, ergibt das false. Niemals werfen.
    public static bool IstAbzug(string pfad)
    {
        // Lower-casing lets ".GZ" or ".Json" pass the extension check below.
        var endung = Path.GetExtension(pfad).ToLowerInvariant();
        if (endung is not (".txt" or ".json" or ".gz" or ".teil")) return false;
        // Gepackte Abzüge (.gz) tragen denselben Inhalt nur gepackt.
        try
        {
            // FileShare.ReadWrite allows opening a file that another process still holds open for
            // writing.
            using var quelle = new FileStream(pfad, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            // For .gz the decompressing stream wraps the file stream, so the buffer below receives
            // unpacked text.
            Stream strom = endung == ".gz" ? new GZipStream(quelle, CompressionMode.Decompress) : quelle;
            using (strom)
            {
                // Für die Erkennung genügt der Anfang (1 MB).
                var puffer = new byte[1024 * 1024];
                var genommen = 0;
                int n;
                // Read may return fewer bytes than requested, particularly from GZipStream, so the
                // loop keeps reading until the buffer is full or the stream ends; anything beyond
                // 1 MB is never read.
                while (genommen < puffer.Length &&
                    (n = strom.Read(puffer, genommen, puffer.Length - genommen)) > 0)
                    genommen += n;
                // The cut at 1 MB may split a multi-byte character at the end, which does not
                // matter for the prefix tests. In the return below && binds tighter than ||, so
                // the result is (object start and "PeerConnections" somewhere in the first
                // megabyte) or an rtcstats start.
                var anfang = Encoding.UTF8.GetString(puffer, 0, genommen).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
                // Wurzel (wie AusText: {"PeerConnections":{…}}) ODER rtcstats-Abzug.
                return anfang.StartsWith('{') && anfang.Contains("\"PeerConnections\"", StringComparison.Ordinal) ||
                       IstRtcstats(anfang);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A missing or locked file, denied access and data that is not valid gzip all end up
            // here as false.
            return false;
        }
    }

    /// <summary>
    /// Only the first line is searched for "fileFormat", so a later "fileFormat" in the dump does
    /// not count. A text starting with RTCStatsDump matches without any JSON.
    /// </summary>
    private static bool IstRtcstats(string anfang) =>
        anfang.StartsWith("RTCStatsDump", StringComparison.Ordinal) ||
        (anfang.StartsWith('{') &&
         anfang.Split('\n', 2)[0].Contains("\"fileFormat\"", StringComparison.Ordinal));

    /// <summary>
    /// Reads the whole file into memory. Errors while opening or parsing are not caught here and
    /// reach the caller.
    /// </summary>
    public static List<Webrtcverbindung> Lesen(string pfad)
    {
        // Gepackte Abzüge (*.gz) werden beim Lesen entpackt.
        string text;
        // Unlike IstAbzug, this compares the extension case-insensitively without lower-casing it
        // first.
        if (Path.GetExtension(pfad).Equals(".gz", StringComparison.OrdinalIgnoreCase))
        {
            using var quelle = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var entpackt = new GZipStream(quelle, CompressionMode.Decompress);
            using var leser = new StreamReader(entpackt, Encoding.UTF8);
            text = leser.ReadToEnd();
        }
        else
        {
            using var quelle = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var leser = new StreamReader(quelle, Encoding.UTF8);
            text = leser.ReadToEnd();
        }
        // The same leading characters as in IstAbzug are trimmed, so both make the same format
        // decision for the same content.
        text = text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        // Anything that is not rtcstats goes to AusText, including text that is not JSON, which
        // then throws there.
        return IstRtcstats(text) ? AusRtcstats(text) : AusText(text);
    }

    /// <summary>
    /// Reads the export format, in which each entry under "stats" holds one property of one report
    /// as a series with statsType, startTime, endTime and values. Connections without tracks are
    /// dropped, and the result is ordered by Beginn, with unknown starts last.
    /// </summary>
    public static List<Webrtcverbindung> AusText(string json)
    {
        var sammlung = new List<Webrtcverbindung>();
        // Trailing commas are tolerated; any other malformed JSON throws JsonException to the
        // caller.
        using var dok = JsonDocument.Parse(json,
            new JsonDocumentOptions { AllowTrailingCommas = true });
        // A root without a PeerConnections object yields an empty list rather than an error.
        if (!dok.RootElement.TryGetProperty("PeerConnections", out var verbindungen) ||
            verbindungen.ValueKind != JsonValueKind.Object)
            return sammlung;

        foreach (var verbindung in verbindungen.EnumerateObject())
        {
            // Kennung is the connection's key in PeerConnections; Url stays empty when the entry
            // is missing or not a string.
            var v = new Webrtcverbindung
            {
                Kennung = verbindung.Name,
                Url = verbindung.Value.TryGetProperty("url", out var u2) && u2.ValueKind == JsonValueKind.String
                    ? u2.GetString() ?? "" : "",
            };
            // A connection without a stats object is skipped entirely and never appears in the
            // result.
            if (!verbindung.Value.TryGetProperty("stats", out var statsNode) ||
                statsNode.ValueKind != JsonValueKind.Object)
                continue;

            // Zeitreihen je Bericht und Eigenschaft.
            var berichte = new Dictionary<string, Dictionary<string, Reihe>>(StringComparer.Ordinal);
            foreach (var eintrag in statsNode.EnumerateObject())
            {
                // Example: "RTCInboundRTP_9-packetsReceived" becomes report "RTCInboundRTP_9" with
                // property "packetsReceived".
                var (bericht, eigenschaft) = Zerlegen(eintrag.Name);
                // Names without a usable dash come back with an empty report and are skipped, as
                // are entries whose value is not an object.
                if (bericht.Length == 0 || eintrag.Value.ValueKind != JsonValueKind.Object)
                    continue;
                // Zeiten stays empty here; ZeitenSetzen fills it once all series of the connection
                // are known.
                var reihe = new Reihe
                {
                    Typ = eintrag.Value.TryGetProperty("statsType", out var typ) ? typ.GetString() ?? "" : "",
                    Von = Zeit(eintrag.Value, "startTime"),
                    Bis = Zeit(eintrag.Value, "endTime"),
                    Werte = Werte(eintrag.Value),
                };
                if (!berichte.TryGetValue(bericht, out var b))
                    berichte[bericht] = b = new Dictionary<string, Reihe>(StringComparer.Ordinal);
                // If the same report and property appear twice, the later entry replaces the
                // earlier one.
                b[eigenschaft] = reihe;
                // The connection span is the earliest Von and the latest Bis over all of its
                // series.
                if (reihe.Von is { } von2 && (v.Beginn is null || von2 < v.Beginn))
                    v.Beginn = von2;
                if (reihe.Bis is { } bis && (v.Ende is null || bis > v.Ende))
                    v.Ende = bis;
            }
            // Messzeitpunkte je Wert setzen, bevor ausgewertet wird.
            ZeitenSetzen(berichte);

            // Ereignisverlauf (updateLog).
            if (verbindung.Value.TryGetProperty("updateLog", out var log) && log.ValueKind == JsonValueKind.Array)
                foreach (var e in log.EnumerateArray())
                {
                    // Only connection-state and ICE-state changes are kept from the update log;
                    // other event types are ignored.
                    var typ = e.TryGetProperty("type", out var t1) ? t1.GetString() ?? "" : "";
                    if (typ is "connectionstatechange" or "iceconnectionstatechange")
                    {
                        // Non-string values are taken as raw JSON text, and surrounding quotes are
                        // stripped before storing. An event without a parsable "time" is dropped.
                        var wert = e.TryGetProperty("value", out var w1)
                            ? (w1.ValueKind == JsonValueKind.String ? w1.GetString() ?? "" : w1.GetRawText()) : "";
                        if (Zeit(e, "time") is { } z)
                            v.Zustaende.Add((z, wert.Trim('"')));
                    }
                }

            // Auswerten needs the Zeiten set by ZeitenSetzen above; without them every per-second
            // history would stay empty.
            Auswerten(v, berichte);
            if (v.Spuren.Count > 0)
                sammlung.Add(v);
        }
        // DateTime.MaxValue as the sort key places connections without a known start at the end.
        return sammlung.OrderBy(v => v.Beginn ?? DateTime.MaxValue).ToList();
    }

    /// Der zeilenweise rtcstats-Abzug: je Zeile ein JSON-Stück, entweder
    /// ein Kopf-Objekt (url, benutzer, rechner) oder ein Eintrag
    /// [art, kennung, wert, zeitMs], getrennt je Verbindung.
    public static List<Webrtcverbindung> AusRtcstats(string text)
    {
        // Current state per connection: report id to property to latest value. getstats entries
        // may repeat only part of a report, so values are merged into this state rather than
        // replacing it.
        var berichtJeVerbindung = new Dictionary<string, Dictionary<string,
            Dictionary<string, JsonElement>>>(StringComparer.Ordinal);
        // The time series per connection, built by appending the whole merged state after each
        // getstats query.
        var berichtRohJeVerbindung = new Dictionary<string, Dictionary<string,
            Dictionary<string, Reihe>>>(StringComparer.Ordinal);

        // Erste und letzte Zeit, ICE-Nutzernamen und Zustandswechsel je Verbindung.
        var zeiten = new Dictionary<string, (DateTime von, DateTime bis)>(StringComparer.Ordinal);
        // ICE usernames from the SDP of each connection, used later to match SIP calls.
        var ufragJeVerbindung = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var ereignisJeVerbindung = new Dictionary<string, List<(DateTime zeit, string was)>>(
            StringComparer.Ordinal);
        // SIP-Nachrichten über WebSocket: getrennt gesammelt, am Schluss
        // den Verbindungen zugeordnet.
        var sip = new List<Mitschnitt.Sipnachricht>();
        // Seite, Benutzer und Rechner aus dem Kopf-Objekt gelten für alle
        // Verbindungen des Abzugs.
        var url = "";
        // The last header object in the dump wins, and its values are copied to every connection.
        var benutzer = "";
        var rechner = "";

        // Splitting on '\n' alone is enough because Trim below also removes a trailing '\r'.
        foreach (var zeile in text.Split('\n'))
        {
            var z = zeile.Trim();
            if (z.Length == 0) continue;
            // Lines that cannot start JSON, such as a leading RTCStatsDump marker, are skipped
            // without parsing.
            if (z[0] is not ('[' or '{')) continue;
            JsonDocument dok;
            try
            {
                // Each line is parsed on its own, so one broken line costs only that entry.
                dok = JsonDocument.Parse(z);
            }
            catch (JsonException)
            {
                // Einzelzeile unlesbar – überspringen, der Rest zählt.
                continue;
            }
            // Elements of dok are invalid once it is disposed; that is why values kept beyond this
            // block are cloned.
            using (dok)
            {
                var root = dok.RootElement;
                // Every object line counts as a header: its known strings overwrite the current
                // ones and nothing else is read from it.
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("url", out var ku) &&
                        ku.ValueKind == JsonValueKind.String)
                        url = ku.GetString() ?? "";
                    if (root.TryGetProperty("benutzer", out var kb) &&
                        kb.ValueKind == JsonValueKind.String)
                        benutzer = kb.GetString() ?? "";
                    if (root.TryGetProperty("rechner", out var kr) &&
                        kr.ValueKind == JsonValueKind.String)
                        rechner = kr.GetString() ?? "";
                    continue;
                }
                // A data entry must be an array of exactly four elements: type, connection id,
                // value, time in ms.
                if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() != 4) continue;
                var typ = root[0].ValueKind == JsonValueKind.String ? root[0].GetString() ?? "" : "";
                var abruf = root[2];

                // Ohne Kopf-Objekt liefert der create-Eintrag die Seite.
                if (typ == "create" && abruf.ValueKind == JsonValueKind.Object &&
                    abruf.TryGetProperty("url", out var ab) &&
                    ab.ValueKind == JsonValueKind.String && url.Length == 0)
                    url = ab.GetString() ?? "";

                // Einträge ohne Verbindungskennung zählen nicht.
                if (root[1].ValueKind != JsonValueKind.String) continue;
                // The null-forgiving operator holds because the element was just checked to be a
                // string.
                var kennung = root[1].GetString()!;
                // Ms gives null for times out of range, so such entries still count but do not
                // move the span.
                DateTime? zeit = root[3].ValueKind == JsonValueKind.Number
                    ? Ms(root[3].GetDouble()) : null;

                // SIP entries are collected apart from the connections; their id and time do not
                // extend any connection span.
                if (typ == "sip")
                {
                    if (SipAus(abruf, root[3]) is { } nachricht) sip.Add(nachricht);
                    continue;
                }

                // Zeitspanne der Verbindung und Ereignisverlauf
                // (onconnectionstatechange, oniceconnectionstatechange).
                if (zeit is { } zeitpunkt)
                    zeiten[kennung] = zeiten.TryGetValue(kennung, out var bisher)
                        ? (zeitpunkt < bisher.von ? zeitpunkt : bisher.von, zeitpunkt > bisher.bis ? zeitpunkt : bisher.bis)
                        : (zeitpunkt, zeitpunkt);
                // The pattern "a or b" binds before &&, so the string and time checks apply to
                // both event types. The event time was already added to the connection span just
                // above.
                if (typ is "onconnectionstatechange" or "oniceconnectionstatechange" &&
                    abruf.ValueKind == JsonValueKind.String && zeit is { } gemeldet)
                {
                    if (!ereignisJeVerbindung.TryGetValue(kennung, out var liste))
                        ereignisJeVerbindung[kennung] = liste = [];
                    liste.Add((gemeldet, abruf.GetString() ?? ""));
                    continue;
                }
                // Both local and remote descriptions contribute, so the set holds the usernames of
                // both sides.
                if (typ is "setLocalDescription" or "setRemoteDescription" &&
                    abruf.ValueKind == JsonValueKind.Object &&
                    abruf.TryGetProperty("sdp", out var sdpEl) &&
                    sdpEl.ValueKind == JsonValueKind.String)
                {
                    if (!ufragJeVerbindung.TryGetValue(kennung, out var ufrags))
                        ufragJeVerbindung[kennung] = ufrags = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var f in IceUfrags(sdpEl.GetString() ?? ""))
                        ufrags.Add(f);
                    continue;
                }
                // Only getstats entries with an object value go on; other types such as create
                // have by now added their time to the span at most.
                if (!typ.Equals("getstats", StringComparison.OrdinalIgnoreCase) ||
                    abruf.ValueKind != JsonValueKind.Object)
                    continue;

                // Berichte dieser Abfrage in den Stand der Verbindung
                // übernehmen. Ein timestamp von 0 wird durch den
                // timestamp der Abfrage ersetzt.
                if (!berichtJeVerbindung.TryGetValue(kennung, out var verbindungsBerichte))
                    berichtJeVerbindung[kennung] = verbindungsBerichte =
                        new Dictionary<string, Dictionary<string, JsonElement>>(StringComparer.Ordinal);
                // The query's own timestamp, used only to replace zero report timestamps below.
                var rundenZeit = abruf.TryGetProperty("timestamp", out var rt) &&
                    rt.ValueKind == JsonValueKind.Number
                    ? (double?)rt.GetDouble() : null;
                // Each object-valued property other than "timestamp" is one report; its fields
                // overwrite those already held, and fields it leaves out keep earlier values.
                foreach (var bericht in abruf.EnumerateObject())
                {
                    if (bericht.Name == "timestamp") continue;
                    if (bericht.Value.ValueKind != JsonValueKind.Object) continue;
                    if (!verbindungsBerichte.TryGetValue(bericht.Name, out var b))
                        verbindungsBerichte[bericht.Name] = b = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                    foreach (var eigenschaft in bericht.Value.EnumerateObject())
                        b[eigenschaft.Name] = eigenschaft.Value.Clone();
                    // Example: a report timestamp of 0 in a query whose timestamp is 5000 is
                    // stored as 5000, so it later turns into a usable measurement time.
                    if (b.TryGetValue("timestamp", out var stempel) &&
                        stempel.ValueKind == JsonValueKind.Number && stempel.GetDouble() == 0 &&
                        rundenZeit is { } ms)
                        b["timestamp"] = JsonSerializer.SerializeToElement(ms);
                }
                // Je Abfrage den ganzen Stand als Messpunkt an die
                // Zeitreihen anhängen.
                if (!berichtRohJeVerbindung.TryGetValue(kennung, out var verbindungsRohBerichte))
                    berichtRohJeVerbindung[kennung] = verbindungsRohBerichte =
                        new Dictionary<string, Dictionary<string, Reihe>>(StringComparer.Ordinal);
                // Every report of the connection gets a point, including reports that this query
                // did not mention, so all series of one connection grow in step.
                foreach (var (bericht, werte) in verbindungsBerichte)
                {
                    if (!verbindungsRohBerichte.TryGetValue(bericht, out var reihen))
                        verbindungsRohBerichte[bericht] = reihen = new Dictionary<string, Reihe>(StringComparer.Ordinal);
                    var typBericht = werte.TryGetValue("type", out var typWert) && typWert.ValueKind == JsonValueKind.String
                        ? typWert.GetString() ?? "" : "";
                    foreach (var (eigenschaft, wert) in werte)
                    {
                        // Typ and Von are fixed when a property is first seen; Von is null if that
                        // query had no usable time.
                        if (!reihen.TryGetValue(eigenschaft, out var r))
                            reihen[eigenschaft] = r = new Reihe { Typ = typBericht, Von = zeit };
                        // Werte and Zeiten always receive one entry each here, which keeps them
                        // the same length as JeSekunde requires.
                        r.Werte.Add(wert);
                        r.Zeiten.Add(zeit);
                        // Bis follows the latest query and becomes null if that query had no time.
                        r.Bis = zeit;
                    }
                }
            }
        }

        // Je Verbindung aus den Berichten die auswertungsfertige Reihe.
        var sammlung = new List<Webrtcverbindung>();
        // Only connections with at least one getstats query appear; a connection known only from
        // events or SDP is not returned.
        foreach (var (kennung, berichte) in berichtRohJeVerbindung)
        {
            var v = new Webrtcverbindung { Kennung = kennung, Url = url, Benutzer = benutzer, Rechner = rechner };
            // Beginn and Ende come from every timed entry of the connection, not only from
            // getstats.
            if (zeiten.TryGetValue(kennung, out var spanne)) { v.Beginn = spanne.von; v.Ende = spanne.bis; }
            if (ufragJeVerbindung.TryGetValue(kennung, out var ufrags))
                v.Ufrags.UnionWith(ufrags);
            if (ereignisJeVerbindung.TryGetValue(kennung, out var er))
                v.Zustaende.AddRange(er);
            // Series here already carry their times, so ZeitenSetzen is not needed on this path.
            Auswerten(v, berichte);
            if (v.Spuren.Count > 0) sammlung.Add(v);
        }
        // Matching SIP runs only after all connections exist, because a call claimed by one
        // connection is excluded for the others.
        SipZuordnen(sammlung, sip);
        return sammlung.OrderBy(v => v.Beginn ?? DateTime.MaxValue).ToList();
    }

    /// a=ice-ufrag aus einem lokalen/entfernten SDP-Abzug.
    private static IEnumerable<string> IceUfrags(string sdp)
    {
        foreach (var zeile in sdp.Split('\n'))
        {
            var t = zeile.Trim();
            if (t.StartsWith("a=ice-ufrag:", StringComparison.Ordinal))
            {
                // Removes the 12-character prefix "a=ice-ufrag:"; an empty username is skipped.
                var f = t[12..];
                if (f.Length > 0) yield return f;
            }
        }
    }

    /// SIP-Nachricht aus einem ["sip", "-", {text, richtung, ws}, zeitMs]-
    /// Eintrag; null, wenn es keiner ist oder nichts Lesbares vorliegt.
    private static Mitschnitt.Sipnachricht? SipAus(JsonElement wert, JsonElement zeit)
    {
        // An entry without a string "text" is not SIP and gives null.
        if (wert.ValueKind != JsonValueKind.Object ||
            !wert.TryGetProperty("text", out var textEl) ||
            textEl.ValueKind != JsonValueKind.String)
            return null;
        // The direction counts as outgoing only for exactly "raus"; every other value is treated
        // as incoming.
        var raus = wert.TryGetProperty("richtung", out var richtung) && richtung.GetString() == "raus";
        var ws = wert.TryGetProperty("ws", out var wsEl) && wsEl.ValueKind == JsonValueKind.String
            ? wsEl.GetString() ?? "" : "";
        // The remote side is the host of the WebSocket URL, or the raw ws text when it is not a
        // valid URI, or empty when absent.
        var fern = ws;
        try { if (ws.Length > 0) fern = new Uri(ws).Host; } catch (UriFormatException) { }
        var bytes = Encoding.UTF8.GetBytes(textEl.GetString() ?? "");
        // The message is wrapped as a TCP packet between "Browser" and the remote host, with port
        // 443 on the server side and 0 on the browser side; the time is converted from ms to
        // seconds.
        var paket = new Mitschnitt.Transportpaket
        {
            Epoche = zeit.ValueKind == JsonValueKind.Number ? zeit.GetDouble() / 1000.0 : 0,
            Art = Mitschnitt.Transport.Tcp,
            Quelle = raus ? "Browser" : fern,
            Ziel = raus ? fern : "Browser",
            Quellport = raus ? 0 : 443,
            Zielport = raus ? 443 : 0,
            Daten = bytes,
            Anfang = 0,
            Laenge = bytes.Length,
        };
        // When the parser returns null, the entry is not kept.
        var nachricht = Mitschnitt.Sipleser.Zerlegen(bytes, paket);
        if (nachricht is null) return null;
        nachricht.Websocket = true;
        // Only a wss: URL marks the message as TLS; otherwise the field stays empty.
        nachricht.Verschluesselung = ws.StartsWith("wss:", StringComparison.OrdinalIgnoreCase) ? "TLS" : "";
        return nachricht;
    }

    /// Die SIP-Nachrichten über WebSocket den WebRTC-Verbindungen zuordnen –
    /// zuerst über die ICE-Nutzernamen in den SDP-Sätzen, sonst zeitlich.
    private static void SipZuordnen(List<Webrtcverbindung> liste, List<Mitschnitt.Sipnachricht> sip)
    {
        // Messages without a Call-ID are left out of the grouping below and are never assigned.
        if (sip.Count == 0) return;
        // Nachrichten je Call-ID gebündelt.
        var jeAufruf = sip.Where(n => n.CallId.Length > 0).GroupBy(n => n.CallId).ToList();
        // Call-IDs already handed to a connection; only the time-based matching below consults
        // this set.
        var vergeben = new HashSet<string>(StringComparer.Ordinal);
        // Connections are handled in list order, so an earlier connection claims a call first. A
        // ufrag match compares the text after the 10-character "ice-ufrag:" with the usernames
        // collected from the connection's SDP.
        foreach (var v in liste)
        {
            // 1. Ufrag-Übereinstimmung.
            var treffer = jeAufruf.FirstOrDefault(g => g.Any(n =>
                n.Sdp is { } s && s.Medienattribute.Concat(s.Sitzungsattribute).Any(a =>
                    a.StartsWith("ice-ufrag:", StringComparison.Ordinal) &&
                    v.Ufrags.Contains(a[10..].Trim()))));
            // 2. Sonst: genau ein noch freier Aufruf mit INVITE, der das
            // Zeitfenster der Verbindung (±5 s) berührt.
            if (treffer is null && v.Beginn is { } b && v.Ende is { } e)
            {
                // Example: a connection from 100 s to 160 s accepts a call whose first message is
                // at or before 165 s and whose last is at or after 95 s.
                var imFenster = jeAufruf.Where(x =>
                    !vergeben.Contains(x.Key) &&
                    x.Any(n => n.Methode == "INVITE") &&
                    x.Min(n => n.Epoche) <= Epoche(e) + 5 &&
                    x.Max(n => n.Epoche) >= Epoche(b) - 5).ToList();
                // Two or more candidate calls count as ambiguous, and the connection then gets
                // none.
                if (imFenster.Count == 1) treffer = imFenster[0];
            }
            if (treffer is null) continue;
            vergeben.Add(treffer.Key);
            // The call's messages are attached in time order.
            v.Sip.AddRange(treffer.OrderBy(n => n.Epoche));
        }
    }

    /// <summary>
    /// The times are local DateTime values from Ms or Zeit, so the local offset is used to get back
    /// to Unix seconds with millisecond precision.
    /// </summary>
    private static double Epoche(DateTime t) => new DateTimeOffset(t).ToUnixTimeMilliseconds() / 1000.0;

    /// Unixzeit in ms als Ortszeit; null, wenn außerhalb des Bereichs.
    private static DateTime? Ms(double ms)
    {
        // The cast drops any fractional milliseconds; a value outside the DateTimeOffset range
        // gives null instead of throwing.
        try
        {
            return DateTimeOffset.FromUnixTimeMilliseconds((long)ms).LocalDateTime;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// Eintragsname in Bericht und Eigenschaft: "bericht-[eigenschaft]"
    /// oder "bericht-eigenschaft".
    private static (string Bericht, string Eigenschaft) Zerlegen(string name)
    {
        // The bracket form is tried first; the property keeps its brackets, so "x-[y]" gives ("x",
        // "[y]").
        var klammer = name.IndexOf('[');
        if (klammer > 0)
            return (name[..klammer].TrimEnd('-'), name[klammer..]);
        // The last dash splits the name, so dashes inside the report id stay: "a-b-c" gives
        // ("a-b", "c").
        var strich = name.LastIndexOf('-');
        // No dash, or a dash only at the start, gives an empty pair, which callers skip.
        if (strich <= 0) return ("", "");
        return (name[..strich], name[(strich + 1)..]);
    }

    /// <summary>
    /// The values of one property of one report, with the report type and the span of the series.
    /// </summary>
    private sealed class Reihe
    {
        public DateTime? Von, Bis;
        public string Typ = "";
        // Die Messwerte der Eigenschaft in zeitlicher Folge.
        public List<JsonElement> Werte = [];
        // Gleichlang mit der Werteliste: der Messzeitpunkt des einzelnen Wertes.
        public List<DateTime?> Zeiten = [];
    }

    /// <summary>
    /// Used only by the export path; it gives every series a time per value so that JeSekunde can
    /// place them.
    /// </summary>
    private static void ZeitenSetzen(
        Dictionary<string, Dictionary<string, Reihe>> berichte)
    {
        foreach (var bericht in berichte.Values)
        {
            // Trägt der Bericht eine timestamp-Reihe gleicher Länge, gilt
            // sie für alle Eigenschaften; sonst eine Sekunde je Wert ab Von.
            var wertenZeiten = bericht.TryGetValue("timestamp", out var ze)
                ? ze.Werte.Select(w => w.ValueKind == JsonValueKind.Number
                    ? Ms(w.GetDouble()) : null).ToList()
                : null;
            foreach (var e in bericht.Values)
            {
                // The timestamp list is used only if its length matches; series of other lengths
                // fall back to the rule below.
                if (wertenZeiten is not null && wertenZeiten.Count == e.Werte.Count)
                {
                    e.Zeiten = wertenZeiten;
                    continue;
                }
                // Example: Von at 10:00:00 with three values gives 10:00:00, 10:00:01 and
                // 10:00:02. Without Von the list stays empty, and JeSekunde then returns nothing
                // for that series.
                e.Zeiten = e.Von is { } v ? e.Werte.Select((_, i) => (DateTime?)v.AddSeconds(i)).ToList() : [];
            }
        }
    }

    /// Je-Sekunde-Reihe: eine Eigenschaft im Zeitverlauf, je Wert auf
    /// seine Unix-Sekunde gelegt; der letzte Wert einer Sekunde gilt.
    /// Leer ohne passende Messzeitpunkte.
    private static SortedList<long, double> JeSekunde(
        Dictionary<string, Reihe>? b, string eig)
    {
        var s = new SortedList<long, double>();
        // Empty when the report or property is missing, or when times and values differ in length.
        if (b is null || !b.TryGetValue(eig, out var reihe) || reihe.Zeiten.Count != reihe.Werte.Count) return s;
        for (var i = 0; i < reihe.Werte.Count; i++)
        {
            // Values without a time, and values that are neither numbers nor numeric strings, are
            // skipped.
            if (reihe.Zeiten[i] is not { } zeitpunkt) continue;
            var w = reihe.Werte[i];
            double? zahl = w.ValueKind == JsonValueKind.Number ? w.GetDouble()
                : w.ValueKind == JsonValueKind.String &&
                  double.TryParse(w.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : null;
            // Keys are Unix seconds, so values at 12.2 s and 12.8 s share key 12 and the later one
            // stays.
            if (zahl is { } wert)
                s[new DateTimeOffset(zeitpunkt).ToUnixTimeSeconds()] = wert;
        }
        return s;
    }

    /// Wert zur Sekunde: letzte Messung bis einschließlich dieser Sekunde.
    private static double? Bei(SortedList<long, double> s, long sekunde) =>
        s.Count == 0 ? null
        : (s.Keys.ToList() is { } ks &&
           ks.FindLastIndex(k => k <= sekunde) is var j && j >= 0 ? s.Values[j] : null);

    /// <summary>
    /// Builds the track's history from cumulative counters: each point is the difference to the
    /// previous second that had a packet count.
    /// </summary>
    private static void VerlaufBauen(Webrtcspur s,
        Dictionary<string, Reihe> b,
        Dictionary<string, Reihe>? gegen,
        Dictionary<string, Reihe>? paar)
    {
        // Receiving tracks use the received counters and sending tracks the sent ones.
        var pakete = JeSekunde(b, s.Empfang ? "packetsReceived" : "packetsSent");
        var bytes = JeSekunde(b, s.Empfang ? "bytesReceived" : "bytesSent");
        // For sending tracks, loss, jitter and RTT come from the remote side's receiver report
        // (gegen); for receiving tracks, RTT comes from the candidate pair.
        var verlust = s.Empfang ? JeSekunde(b, "packetsLost") : JeSekunde(gegen, "packetsLost");
        var jitter = s.Empfang ? JeSekunde(b, "jitter") : JeSekunde(gegen, "jitter");
        var rtt = s.Empfang ? JeSekunde(paar, "currentRoundTripTime") : JeSekunde(gegen, "roundTripTime");
        var kaschiert = JeSekunde(b, "concealedSamples");
        var gesamt = JeSekunde(b, "totalSamplesReceived");
        var pegel = JeSekunde(b, "audioLevel");
        // Values at the previous packet point, used as the baseline for differences.
        double? vP = null, vB = null, vL = null, vK = null, vG = null;
        // Seconds come in ascending order; the first point only sets the baseline, so n packet
        // points give n-1 history entries.
        foreach (var (ze, pZeit) in pakete)
        {
            // Other series are read as their last value at or before this second, since their
            // measurement times need not match the packet counter's.
            var pBytes = Bei(bytes, ze);
            var pVerlust = Bei(verlust, ze);
            var pKaschiert = Bei(kaschiert, ze);
            var pGesamt = Bei(gesamt, ze);
            if (vP is { } altP)
            {
                // Share of new samples that were concealed. Example: concealed 100 to 130 while
                // total goes 48000 to 96000 gives 100*30/48000 = 0.0625.
                double? verdeckt = pKaschiert is { } k && pGesamt is { } g && vK is { } altK && vG is { } altG &&
                    g - altG > 0
                    ? 100 * Math.Max(0, k - altK) / (g - altG) : null;
                // Counter drops are clamped to 0. Jitter and RTT go from seconds to ms, and RTT
                // only when positive. Bytes become kilobits over the interval: 10000 to 14000
                // gives 4000*8/1000 = 32.
                s.Verlauf.Add(new Webrtcsekunde(
                    DateTimeOffset.FromUnixTimeSeconds(ze).LocalDateTime,
                    (long)Math.Max(0, pZeit - altP),
                    pVerlust is { } l && vL is { } altL
                        ? (long)Math.Max(0, l - altL) : 0,
                    Bei(jitter, ze) is { } jz ? jz * 1000 : null,
                    Bei(rtt, ze) is { } rz && rz > 0 ? rz * 1000 : null,
                    verdeckt,
                    Bei(pegel, ze),
                    pBytes is { } by && vB is { } altB
                        ? Math.Max(0, by - altB) * 8 / 1000 : null));
            }
            // Null values are stored too, so a missing reading breaks the baseline and the next
            // difference for it is 0 or null.
            vP = pZeit;
            vB = pBytes;
            vL = pVerlust;
            vK = pKaschiert;
            vG = pGesamt;
        }
        // The cumulative buffer delay in seconds divided by emitted samples gives a mean delay: 24
        // s over 1200 samples gives 20 ms.
        if (s.Empfang && Letzte(b, "jitterBufferEmittedCount") is { } anzahl && anzahl > 0 &&
            Letzte(b, "jitterBufferDelay") is { } verzoegerung)
            s.JitterpufferMs = 1000 * verzoegerung / anzahl;
    }

    /// <summary>
    /// Turns the reports of one connection into tracks and connection details. Codec reports map
    /// their id to the part after the last '/' of mimeType; the transport report's selected
    /// candidate pair is tried first.
    /// </summary>
    private static void Auswerten(Webrtcverbindung v, Dictionary<string, Dictionary<string, Reihe>> berichte)
    {
        // Codec-Name aus dem MIME-Typ (z. B. audio/opus → opus).
        var codec = berichte.Where(kv => Typ(kv.Value) == "codec")
            .ToDictionary(kv => kv.Key,
                kv => Text(kv.Value, "mimeType").Split('/').Last(),
                StringComparer.Ordinal);

        // Aktives Kandidatenpaar.
        var paar = berichte.Where(kv => Typ(kv.Value) == "transport")
            .Select(kv => Text(kv.Value, "selectedCandidatePairId")).FirstOrDefault(x => x.Length > 0) ?? "";
        // If no transport names a known pair, candidate pairs are ranked with nominated ones
        // first, then by most bytes received; without any pair, paar stays empty.
        if (!berichte.ContainsKey(paar))
            paar = berichte.Where(kv => Typ(kv.Value) == "candidate-pair")
                .OrderByDescending(kv => Text(kv.Value, "nominated") == "true")
                .ThenByDescending(kv => Letzte(kv.Value, "bytesReceived") ?? 0).Select(kv => kv.Key).FirstOrDefault() ?? "";
        double? rttMs = null;
        // An empty or unknown pair id simply leaves RTT and the candidate fields unset.
        if (berichte.TryGetValue(paar, out var p))
        {
            // Only positive RTT readings enter the mean, converted from seconds to ms.
            var rtts = Zahlen(p, "currentRoundTripTime").Where(x => x > 0).ToList();
            if (rtts.Count > 0) rttMs = rtts.Average() * 1000;
            // The local candidate sets address, candidate type and protocol.
            if (berichte.TryGetValue(Text(p, "localCandidateId"), out var lokal)) { v.Lokal = Kandidat(lokal); v.Kandidatenart = Text(lokal, "candidateType"); v.Protokoll = Text(lokal, "protocol"); }
            // A relay on the remote side overrides the local candidate type with "relay".
            if (berichte.TryGetValue(Text(p, "remoteCandidateId"), out var fern)) { v.Fern = Kandidat(fern); if (Text(fern, "candidateType") == "relay") v.Kandidatenart = "relay"; }
        }

        // With several transport reports, only the first one found is used for encryption.
        var transport = berichte.Values.FirstOrDefault(b => Typ(b) == "transport");
        if (transport is not null)
        {
            // tlsVersion als Hex-Zahl: FEFD = DTLS 1.2, FEFC = DTLS 1.3;
            // alles andere bleibt wörtlich.
            var alt = Text(transport, "tlsVersion");
            var protokoll = alt switch { "FEFD" => "DTLS 1.2", "FEFC" => "DTLS 1.3", _ => alt };
            // The protocol and the SRTP cipher are joined with " · ", and empty parts are left
            // out.
            v.Verschluesselung = string.Join(" · ",
                new[] { protokoll, Text(transport, "srtpCipher") }.Where(x => x.Length > 0));
        }

        // Empfängerberichte der Gegenseite je SSRC (RFC 3550).
        var remote = berichte.Values.Where(b => Typ(b) == "remote-inbound-rtp")
            .GroupBy(b => (uint)(Letzte(b, "ssrc") ?? 0))
            .ToDictionary(g => g.Key, g => g.First());

        // Receiver reports of the remote side are keyed by SSRC; a report without one counts as
        // SSRC 0, and only the first report per SSRC is kept. Only inbound and outbound RTP
        // reports become tracks.
        foreach (var (kennung, eintrag) in berichte)
        {
            var bericht = Typ(eintrag);
            if (bericht is not ("inbound-rtp" or "outbound-rtp")) continue;
            var art = Text(eintrag, "kind");
            // Some reports carry mediaType instead of kind.
            if (art.Length == 0) art = Text(eintrag, "mediaType");
            // An unknown or missing codecId leaves Codec empty.
            var spur = new Webrtcspur
            {
                Empfang = bericht == "inbound-rtp",
                Ssrc = (uint)(Letzte(eintrag, "ssrc") ?? 0),
                Art = art,
                Codec = codec.GetValueOrDefault(Text(eintrag, "codecId")) ?? "",
            };
            if (spur.Empfang)
            {
                // Packet and loss counters are cumulative, so the last value is the total;
                // negative loss is clamped to 0.
                spur.Pakete = (long)(Letzte(eintrag, "packetsReceived") ?? 0);
                spur.Verloren = Math.Max(0, (long)(Letzte(eintrag, "packetsLost") ?? 0));
                // Mean and maximum jitter over the whole series, converted from seconds to ms.
                var jz = Zahlen(eintrag, "jitter").ToList();
                if (jz.Count > 0) { spur.JitterMittelMs = jz.Average() * 1000; spur.JitterMaxMs = jz.Max() * 1000; }
                spur.RttMittelMs = rttMs;
                // The concealed share is only computed when samples were received.
                if (Letzte(eintrag, "totalSamplesReceived") is { } gesamt && gesamt > 0 &&
                    Letzte(eintrag, "concealedSamples") is { } kasch)
                    spur.VerdecktProzent = 100.0 * kasch / gesamt;
            }
            else
            {
                spur.Pakete = (long)(Letzte(eintrag, "packetsSent") ?? 0);
                // Without a matching receiver report, a sending track keeps no loss, jitter or
                // RTT.
                if (remote.TryGetValue(spur.Ssrc, out var gegen))
                {
                    spur.Verloren = Math.Max(0, (long)(Letzte(gegen, "packetsLost") ?? 0));
                    var jz = Zahlen(gegen, "jitter").ToList();
                    if (jz.Count > 0) { spur.JitterMittelMs = jz.Average() * 1000; spur.JitterMaxMs = jz.Max() * 1000; }
                    var rr = Zahlen(gegen, "roundTripTime").Where(x => x > 0).ToList();
                    // When the receiver report has no positive RTT, the candidate pair's mean is
                    // used.
                    spur.RttMittelMs = rr.Count > 0 ? rr.Average() * 1000 : rttMs;
                }
            }
            // Receiving tracks get no gegen report; the candidate pair is passed either way.
            VerlaufBauen(spur,
                eintrag,
                spur.Empfang ? null : remote.GetValueOrDefault(spur.Ssrc),
                berichte.GetValueOrDefault(paar));
            // MOS is estimated only for tracks where IstTon holds and that have packets and a
            // jitter mean; half the mean RTT, or 0 without one, goes in as the third argument.
            if (spur.IstTon && spur.Pakete > 0 && spur.JitterMittelMs is { } jittMit)
            {
                spur.Mos = TraceEngine.EstimateMos(spur.VerlustProzent, jittMit, (spur.RttMittelMs ?? 0) / 2);
                spur.Bewertung = TraceEngine.RateMos(spur.Mos);
            }
            // Tracks with no packets are dropped, so a connection can end with no tracks and then
            // be left out by the caller.
            if (spur.Pakete > 0) v.Spuren.Add(spur);
        }
        // Tracks where IstTon holds come before the others, and within each group receiving before
        // sending.
        v.Spuren.Sort((x, y) => (x.IstTon ? 0 : 1, x.Empfang ? 0 : 1).CompareTo(
            (y.IstTon ? 0 : 1, y.Empfang ? 0 : 1)));
    }

    /// <summary>
    /// A time without an offset is read as UTC, then converted to local time; unparsable text gives
    /// null.
    /// </summary>
    private static DateTime? Zeit(JsonElement e, string feld) =>
        e.TryGetProperty(feld, out var w) && w.ValueKind == JsonValueKind.String &&
        DateTime.TryParse(w.GetString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var z)
            ? z.ToLocalTime() : null;

    /// <summary>
    /// The values may be a JSON array or a string holding a JSON array; anything else, or
    /// unparsable text, gives an empty list.
    /// </summary>
    private static List<JsonElement> Werte(JsonElement e)
    {
        if (!e.TryGetProperty("values", out var w)) return [];
        if (w.ValueKind == JsonValueKind.Array) return w.EnumerateArray().Select(x => x.Clone()).ToList();
        if (w.ValueKind != JsonValueKind.String) return [];
        try
        {
            // Elements are cloned because d is disposed when the method returns.
            using var d = JsonDocument.Parse(w.GetString() ?? "[]");
            return d.RootElement.ValueKind == JsonValueKind.Array
                ? d.RootElement.EnumerateArray().Select(x => x.Clone()).ToList() : [];
        }
        catch (JsonException) { return []; }
    }

    /// Zahlenwerte einer Eigenschaft (numerisch oder als Text hinterlegt).
    private static IEnumerable<double> Zahlen(Dictionary<string, Reihe> b, string eig)
    {
        // Numbers and numeric strings are both returned; other values are skipped.
        if (!b.TryGetValue(eig, out var r)) yield break;
        foreach (var w in r.Werte)
        {
            if (w.ValueKind == JsonValueKind.Number) yield return w.GetDouble();
            else if (w.ValueKind == JsonValueKind.String &&
                     double.TryParse(w.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) yield return z;
        }
    }

    /// <summary>
    /// The last numeric value, or null when there is none.
    /// </summary>
    private static double? Letzte(Dictionary<string, Reihe> b, string eig) =>
        Zahlen(b, eig).Select(x => (double?)x).LastOrDefault();

    /// <summary>
    /// The last value as text: numbers keep their raw JSON form and booleans become "true" or
    /// "false", which the candidate pair ranking relies on.
    /// </summary>
    private static string Text(Dictionary<string, Reihe> b, string eig)
    {
        if (!b.TryGetValue(eig, out var r) || r.Werte.Count == 0) return "";
        var w = r.Werte[^1];
        return w.ValueKind switch
        {
            JsonValueKind.String => w.GetString() ?? "",
            JsonValueKind.Number => w.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };
    }

    /// <summary>
    /// The report type is the first non-empty Typ among the report's series.
    /// </summary>
    private static string Typ(Dictionary<string, Reihe> b) => b.Values.Select(r => r.Typ).FirstOrDefault(t => t.Length > 0) ?? "";

    /// Kandidat als Ziel "Adresse:Port".
    private static string Kandidat(Dictionary<string, Reihe> k)
    {
        // "ip" is used when "address" is empty.
        var adresse = Text(k, "address");
        if (adresse.Length == 0) adresse = Text(k, "ip");
        var port = Text(k, "port");
        // Without an address the result is empty, even if a port exists.
        if (adresse.Length == 0) return "";
        // IPv6 addresses get brackets: "::1" with port 5000 gives "[::1]:5000".
        return adresse.Contains(':') ? $"[{adresse}]:{port}" : $"{adresse}:{port}";
    }
}
